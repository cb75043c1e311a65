using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Unmanaged memory holding an array of pointers to Unicode strings, freed with the strings
    /// when the handle is disposed. Marshalled as a pointer to the first string pointer.
    /// </summary>
    public sealed class SafeStringArrayHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private int _count;

        public SafeStringArrayHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Copies the strings into newly allocated memory owned by the returned handle.
        /// </summary>
        public static SafeStringArrayHandle AllocateHandle(string[] values)
        {
            var result = new SafeStringArrayHandle();
            result.SetHandle(Marshal.AllocHGlobal(IntPtr.Size * values.Length));
            foreach (var value in values)
            {
                Marshal.WriteIntPtr(result.handle, result._count * IntPtr.Size, Marshal.StringToHGlobalUni(value));
                ++result._count;
            }

            return result;
        }

        protected override bool ReleaseHandle()
        {
            for (var index = 0; index < _count; ++index)
            {
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(handle, index * IntPtr.Size));
            }

            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
