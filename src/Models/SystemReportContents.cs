using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Specifies the sections that a <see cref="SystemReport"/> includes.
    /// </summary>
    [Flags]
    public enum SystemReportContents
    {
        /// <summary>
        /// Nothing is included.
        /// </summary>
        None = 0,

        /// <summary>
        /// The log files of the server are included.
        /// </summary>
        Logs = 1,

        /// <summary>
        /// The status of the Windows and SystemLink services is included.
        /// </summary>
        ServiceStatus = 2,

        /// <summary>
        /// The contents a report starts with: logs and service status.
        /// </summary>
        Default = Logs | ServiceStatus
    }
}
