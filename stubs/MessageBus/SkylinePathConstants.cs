// Replaces SkylinePathConstants of the message-bus client library (NationalInstruments.Skyline.MessageBus).
using System;
using System.IO;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The folders the installed services use. When the environment variable SKYLINE_ROOT is set,
    /// all of them lie under that folder instead: Data, Application and Application/ServiceDescriptors.
    /// </summary>
    public static class SkylinePathConstants
    {
        private const string RootVariable = "SKYLINE_ROOT";

        /// <summary>
        /// Gets the folder that holds the services' data and settings.
        /// </summary>
        public static string ApplicationDataDirectory =>
            FromRoot("Data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "National Instruments", "Skyline");

        /// <summary>
        /// Gets the folder that holds the services' programs and tools.
        /// </summary>
        public static string ApplicationDirectory =>
            FromRoot("Application") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "National Instruments", "Shared", "Skyline");

        /// <summary>
        /// Gets the folder that holds the installed service descriptors.
        /// </summary>
        public static string ServiceDescriptorInstallationDirectory => Path.Combine(ApplicationDirectory, "ServiceDescriptors");

        private static string FromRoot(string folder)
        {
            var root = Environment.GetEnvironmentVariable(RootVariable);
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, folder);
        }
    }
}
