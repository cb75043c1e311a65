using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A Windows service reached through <see cref="ServiceController"/>. Nothing is opened at
    /// construction; each call opens the service anew, so the status read is always current.
    /// </summary>
    public sealed class WindowsService : IWindowsService
    {
        // The Win32 error of a service that does not exist (ERROR_SERVICE_DOES_NOT_EXIST).
        private const int ServiceDoesNotExist = 1060;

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
            var status = WindowsServiceStatus.Stopped;
            Use(controller =>
            {
                // Status is read first, so an uninstalled service throws InvalidOperationException.
                status = (WindowsServiceStatus)controller.Status;
                if (status == WindowsServiceStatus.Stopped && controller.StartType == ServiceStartMode.Disabled)
                {
                    status = WindowsServiceStatus.Disabled;
                }
            });
            return status;
        }

        /// <inheritdoc/>
        public void Start()
        {
            Use(controller => controller.Start());
        }

        /// <inheritdoc/>
        public void Stop()
        {
            Use(controller => controller.Stop());
        }

        /// <summary>
        /// Opens the service for <paramref name="action"/>. <see cref="ServiceController"/> wraps
        /// each failure in an <see cref="InvalidOperationException"/>; all but a missing service's
        /// are thrown as the <see cref="Win32Exception"/> inside.
        /// </summary>
        private void Use(Action<ServiceController> action)
        {
            using (var controller = new ServiceController(Name))
            {
                try
                {
                    action(controller);
                }
                catch (InvalidOperationException e) when (e.InnerException is Win32Exception inner && inner.NativeErrorCode != ServiceDoesNotExist)
                {
                    throw inner;
                }
            }
        }
    }
}
