using System.ServiceProcess;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// The status of a Windows service. The values match <see cref="ServiceControllerStatus"/>;
    /// <see cref="Disabled"/> stands for a stopped service whose start type is disabled.
    /// </summary>
    public enum WindowsServiceStatus
    {
        /// <summary>
        /// The service is not running.
        /// </summary>
        Stopped = ServiceControllerStatus.Stopped,

        /// <summary>
        /// The service is starting.
        /// </summary>
        StartPending = ServiceControllerStatus.StartPending,

        /// <summary>
        /// The service is stopping.
        /// </summary>
        StopPending = ServiceControllerStatus.StopPending,

        /// <summary>
        /// The service is running.
        /// </summary>
        Running = ServiceControllerStatus.Running,

        /// <summary>
        /// The service is resuming after a pause.
        /// </summary>
        ContinuePending = ServiceControllerStatus.ContinuePending,

        /// <summary>
        /// The service is pausing.
        /// </summary>
        PausePending = ServiceControllerStatus.PausePending,

        /// <summary>
        /// The service is paused.
        /// </summary>
        Paused = ServiceControllerStatus.Paused,

        /// <summary>
        /// The service is stopped and disabled, so it cannot be started.
        /// </summary>
        Disabled
    }
}
