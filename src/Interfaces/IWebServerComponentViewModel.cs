using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the optional web server.
    /// </summary>
    public interface IWebServerComponentViewModel : IComponentViewModel
    {
        /// <summary>
        /// Gets whether the web server is installed.
        /// </summary>
        bool IsInstalled { get; }

        /// <summary>
        /// Stops and/or starts the web server.
        /// </summary>
        Task ControlAsync(ServiceControlModes modes, CancellationToken token);
    }
}
