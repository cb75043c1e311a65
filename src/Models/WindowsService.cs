using System.ServiceProcess;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A Windows service reached through <see cref="ServiceController"/>. Nothing is opened at
    /// construction; each call opens the service anew, so the status read is always current.
    /// </summary>
    public sealed class WindowsService : IWindowsService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsService"/> class.
        /// </summary>
        /// <param name="name">The name of the service.</param>
        public WindowsService(string name)
        {
            Name = name;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public WindowsServiceStatus GetStatus()
        {
            using (var controller = new ServiceController(Name))
            {
                // Status is read first, so an uninstalled service throws InvalidOperationException.
                var status = (WindowsServiceStatus)controller.Status;
                return controller.StartType == ServiceStartMode.Disabled ? WindowsServiceStatus.Disabled : status;
            }
        }

        /// <inheritdoc/>
        public void Start()
        {
            using (var controller = new ServiceController(Name))
            {
                controller.Start();
            }
        }

        /// <inheritdoc/>
        public void Stop()
        {
            using (var controller = new ServiceController(Name))
            {
                controller.Stop();
            }
        }
    }
}
