namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Collects the restarts that applied changes need; they are performed after every change is
    /// saved.
    /// </summary>
    public interface IRestartScheduler
    {
        /// <summary>
        /// Schedules a restart of every service.
        /// </summary>
        void ScheduleAllServiceRestart();

        /// <summary>
        /// Schedules a restart of the named Skyline service.
        /// </summary>
        /// <param name="serviceName">The name of the service to restart.</param>
        void ScheduleSkylineServiceRestart(string serviceName);
    }
}
