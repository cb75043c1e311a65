using System;
using Microsoft.Win32;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    internal static class RegistryKeyExtensions
    {
        /// <summary>
        /// Reads a string value; null when absent. A value of another type is an
        /// InvalidCastException.
        /// </summary>
        /// <param name="key">The key holding the value.</param>
        /// <param name="name">The value's name; null reads the key's default value.</param>
        public static string GetStringValue(this RegistryKey key, string name)
        {
            return (string)key.GetValue(name);
        }

        /// <summary>
        /// Reads a logical value; null when absent. A DWORD is true when non-zero; a string is
        /// parsed as true or false, and any other text is a FormatException. A value of another
        /// type is an InvalidCastException.
        /// </summary>
        /// <param name="key">The key holding the value.</param>
        /// <param name="name">The value's name.</param>
        public static bool? GetBoolValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            switch (value)
            {
                case null:
                    return null;

                case string text:
                    return bool.Parse(text);

                default:
                    return (int)value != 0;
            }
        }
    }
}
