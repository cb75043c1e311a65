// Replaces the service-manager messages of the message library (NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages).
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Asks the service manager for every service it runs.
    /// </summary>
    public sealed class SvcMgrGetServiceInfoSnapshotRequest : RequestMessage
    {
    }

    /// <summary>
    /// The services the service manager runs.
    /// </summary>
    public sealed class SvcMgrGetServiceInfoSnapshotResponse : ResponseMessage
    {
        /// <summary>
        /// Gets or sets the services.
        /// </summary>
        public List<ServiceInstanceBase> Services { get; set; }
    }

    /// <summary>
    /// Conversions of received messages to service-manager messages.
    /// </summary>
    public static class ServiceManagerMessageExtensions
    {
        /// <summary>
        /// Converts the message to a <see cref="SvcMgrGetServiceInfoSnapshotResponse"/>.
        /// </summary>
        public static SvcMgrGetServiceInfoSnapshotResponse ToSvcMgrGetServiceInfoSnapshotResponse(this GenericMessage message) => message.ToMessage<SvcMgrGetServiceInfoSnapshotResponse>();
    }
}
