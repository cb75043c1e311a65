using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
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

        /// <inheritdoc/>
        public void Terminate()
        {
            using (var controller = new ServiceController(Name))
            {
                if (!QueryServiceStatusEx(controller.ServiceHandle, ScStatusProcessInfo, out var status,
                    Marshal.SizeOf(typeof(ServiceStatusProcess)), out _))
                {
                    throw new Win32Exception();
                }

                // A stopped service has no process.
                if (status.ProcessId != 0)
                {
                    using (var process = Process.GetProcessById(status.ProcessId))
                    {
                        process.Kill();
                    }
                }
            }
        }

        private const int ScStatusProcessInfo = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatusProcess
        {
            public int ServiceType;
            public int CurrentState;
            public int ControlsAccepted;
            public int Win32ExitCode;
            public int ServiceSpecificExitCode;
            public int CheckPoint;
            public int WaitHint;
            public int ProcessId;
            public int ServiceFlags;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(SafeHandle service, int infoLevel,
            out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);
    }
}
