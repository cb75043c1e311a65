using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the service manager and the services it runs.
    /// </summary>
    public interface IServiceManagerComponentViewModel : IComponentViewModel
    {
        /// <summary>
        /// Stops and/or starts the service manager, reloading its services after a start unless
        /// <paramref name="skipConnect"/> is set.
        /// </summary>
        Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token);
    }
}
