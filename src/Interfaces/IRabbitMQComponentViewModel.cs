using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the RabbitMQ message broker.
    /// </summary>
    public interface IRabbitMQComponentViewModel : IComponentViewModel
    {
        /// <summary>
        /// Stops and/or starts the broker, reconnecting to the message bus after a start.
        /// </summary>
        Task ControlAsync(ServiceControlModes modes, CancellationToken token);
    }
}
