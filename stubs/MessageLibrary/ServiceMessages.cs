// Replaces the service messages of the message library (NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages).
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages
{
    /// <summary>
    /// Tells every listener the state of one service.
    /// </summary>
    public sealed class ServiceStatusBroadcast
    {
        /// <summary>Gets or sets the service's name.</summary>
        public string ServiceName { get; set; }

        /// <summary>Gets or sets the name of the service's group.</summary>
        public string ServiceGroupName { get; set; }

        /// <summary>Gets or sets the service's state.</summary>
        public ServiceState ServiceState { get; set; }
    }

    /// <summary>
    /// Conversions of received messages to service messages.
    /// </summary>
    public static class ServiceMessageExtensions
    {
        /// <summary>
        /// Converts the message to a <see cref="ServiceStatusBroadcast"/>.
        /// </summary>
        public static ServiceStatusBroadcast ToServiceStatusBroadcast(this GenericMessage message) => message.ToMessage<ServiceStatusBroadcast>();
    }
}
