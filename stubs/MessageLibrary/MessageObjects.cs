// Replaces the service objects of the message library (NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects).
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// The state of a service run by the service manager.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ServiceState
    {
        /// <summary>The state is not known.</summary>
        Unknown,
        /// <summary>The service is not installed.</summary>
        NotInstalled,
        /// <summary>The service waits for the services it depends on.</summary>
        AwaitingDependencies,
        /// <summary>The service is started by hand only.</summary>
        Manual,
        /// <summary>The service is starting.</summary>
        Starting,
        /// <summary>The service is running.</summary>
        Running,
        /// <summary>The service is running and registered on the bus.</summary>
        Registered,
        /// <summary>The service is running and answers.</summary>
        Live,
        /// <summary>The service does not answer.</summary>
        Unresponsive,
        /// <summary>The service is shutting down.</summary>
        ShuttingDown,
        /// <summary>The service is stopped.</summary>
        Stopped,
        /// <summary>The service is disabled.</summary>
        Disabled,
        /// <summary>The service failed.</summary>
        Error,
        /// <summary>The service's process ended unexpectedly.</summary>
        Dead
    }

    /// <summary>
    /// A service as the service manager describes it.
    /// </summary>
    public class ServiceInstanceBase
    {
        /// <summary>Gets or sets the service's name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the name of the service's group.</summary>
        public string ServiceGroupName { get; set; }

        /// <summary>Gets or sets the service's state.</summary>
        public ServiceState ServiceState { get; set; }

        /// <summary>Gets or sets when the service was started.</summary>
        public DateTime LaunchTime { get; set; }

        /// <summary>Gets or sets the service's version.</summary>
        public string Version { get; set; }
    }
}
