// Plain stand-in for the host's service manager on the message bus, which can't be had here.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;

namespace Stubs.Hosts
{
    /// <summary>
    /// Answers service-snapshot requests from a JSON list of services (Name, ServiceGroupName,
    /// ServiceState, Version, LaunchTime), read again for each request. On every request it first
    /// broadcasts each listed service's status, then answers.
    /// </summary>
    public sealed class ServiceManagerStandIn : StandInService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceManagerStandIn"/> class.
        /// </summary>
        /// <param name="filePath">The JSON list of services; a missing file lists none.</param>
        public ServiceManagerStandIn(string filePath)
            : base(filePath)
        {
        }

        /// <inheritdoc />
        protected override void RegisterHandlers()
        {
            Answer<SvcMgrGetServiceInfoSnapshotRequest, SvcMgrGetServiceInfoSnapshotResponse>(request =>
            {
                var services = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<List<ServiceInstanceBase>>(File.ReadAllText(FilePath)) ?? new List<ServiceInstanceBase>()
                    : new List<ServiceInstanceBase>();
                foreach (var service in services)
                {
                    MessageService.PublishBroadcast(new ServiceStatusBroadcast
                    {
                        ServiceName = service.Name,
                        ServiceGroupName = service.ServiceGroupName,
                        ServiceState = service.ServiceState
                    });
                }

                return new SvcMgrGetServiceInfoSnapshotResponse { Services = services };
            });
        }
    }
}
