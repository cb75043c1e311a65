namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A Windows service that can be queried and controlled. A service that is not installed
    /// throws <see cref="System.InvalidOperationException"/>, and one that cannot be opened
    /// <see cref="System.ComponentModel.Win32Exception"/>.
    /// </summary>
    public interface IWindowsService
    {
        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Reads the current status of the service.
        /// </summary>
        WindowsServiceStatus GetStatus();

        /// <summary>
        /// Asks the service to start, without waiting for it.
        /// </summary>
        void Start();

        /// <summary>
        /// Asks the service to stop, without waiting for it.
        /// </summary>
        void Stop();
    }
}
