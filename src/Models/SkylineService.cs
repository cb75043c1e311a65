using System;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Represents a Skyline service.
    /// </summary>
    public sealed class SkylineService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineService"/> class.
        /// </summary>
        /// <param name="name">The name of the Skyline service.</param>
        /// <param name="serviceGroup">The service group name of the Skyline service.</param>
        public SkylineService(string name, string serviceGroup)
        {
            Name = name;
            ServiceGroup = serviceGroup;
        }

        /// <summary>
        /// Gets the launch time of the Skyline service.
        /// </summary>
        public DateTime LaunchTime
        {
            // Stays default(DateTime) when unknown. The system report leaves out a launch time
            // with that value.
            get; set;
        }

        /// <summary>
        /// Gets the name of the Skyline service.
        /// </summary>
        public string Name
        {
            get;
        }

        /// <summary>
        /// Gets the service group name of the Skyline service.
        /// </summary>
        public string ServiceGroup
        {
            get;
        }

        /// <summary>
        /// Gets the state of the Skyline service.
        /// </summary>
        public ServiceState State
        {
            get; set;
        }

        /// <summary>
        /// Gets the version of the Skyline service.
        /// </summary>
        public string Version
        {
            // A null or empty version is left out of the status line in the system report.
            get; set;
        }
    }
}
