using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Unmanaged memory holding an array of structures, freed with the structures' own
    /// allocations when the handle is disposed. Marshalled as a pointer to the first structure.
    /// </summary>
    /// <typeparam name="T">The structure type.</typeparam>
    public class SafeStructArrayHandle<T> : SafeHandleZeroOrMinusOneIsInvalid where T : struct
    {
        private int _count;

        public SafeStructArrayHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Copies the structures into newly allocated memory owned by this handle.
        /// </summary>
        public void Allocate(ICollection<T> items)
        {
            var size = Marshal.SizeOf<T>();
            SetHandle(Marshal.AllocHGlobal(size * items.Count));
            foreach (var item in items)
            {
                Marshal.StructureToPtr(item, handle + (_count * size), false);
                ++_count;
            }
        }

        protected override bool ReleaseHandle()
        {
            var size = Marshal.SizeOf<T>();
            for (var index = 0; index < _count; ++index)
            {
                Marshal.DestroyStructure<T>(handle + (index * size));
            }

            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
