using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// What to do with a service. Stop (or Terminate) combined with Start is a restart.
    /// </summary>
    [Flags]
    public enum ServiceControlModes
    {
        /// <summary>
        /// Nothing is done.
        /// </summary>
        None = 0,

        /// <summary>
        /// The service is started.
        /// </summary>
        Start = 1,

        /// <summary>
        /// The service is asked to stop.
        /// </summary>
        Stop = 2,

        /// <summary>
        /// The service is stopped; handled as <see cref="Stop"/>.
        /// </summary>
        Terminate = 4
    }
}
