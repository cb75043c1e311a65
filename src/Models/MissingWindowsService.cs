using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Placeholder for a service that is not installed: every query or control throws
    /// <see cref="InvalidOperationException"/>, as it does for an uninstalled service.
    /// </summary>
    public sealed class MissingWindowsService : IWindowsService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MissingWindowsService"/> class.
        /// </summary>
        /// <param name="name">The name of the service.</param>
        public MissingWindowsService(string name)
        {
            Name = name;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public WindowsServiceStatus GetStatus() => throw NotInstalled();

        /// <inheritdoc/>
        public void Start() => throw NotInstalled();

        /// <inheritdoc/>
        public void Stop() => throw NotInstalled();

        private InvalidOperationException NotInstalled()
        {
            return new InvalidOperationException("Service " + Name + " is not installed.");
        }
    }
}
