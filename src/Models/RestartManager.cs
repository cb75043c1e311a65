using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Collects the restarts that applied changes need and performs them afterwards. Skyline
    /// services run under the service manager, so restarting it restarts them.
    /// </summary>
    public sealed class RestartManager : IRestartScheduler
    {
        private readonly IRabbitMQComponentViewModel _rabbitMQ;
        private readonly IServiceManagerComponentViewModel _serviceManager;
        private readonly IWebServerComponentViewModel _webServer;

        /// <summary>
        /// Names of the Skyline services whose restart is scheduled.
        /// </summary>
        private readonly HashSet<string> _services = new HashSet<string>();

        /// <summary>
        /// True if every service is to be restarted.
        /// </summary>
        private bool _restartAll;

        /// <summary>
        /// Initializes a new instance of the <see cref="RestartManager"/> class.
        /// </summary>
        public RestartManager(IRabbitMQComponentViewModel rabbitMQ, IServiceManagerComponentViewModel serviceManager, IWebServerComponentViewModel webServer)
        {
            _rabbitMQ = rabbitMQ;
            _serviceManager = serviceManager;
            _webServer = webServer;
        }

        /// <summary>
        /// Forgets every scheduled restart.
        /// </summary>
        public void ResetScheduledRestarts()
        {
            _restartAll = false;
            _services.Clear();
        }

        /// <inheritdoc/>
        public void ScheduleAllServiceRestart()
        {
            _restartAll = true;
        }

        /// <inheritdoc/>
        public void ScheduleSkylineServiceRestart(string serviceName)
        {
            _services.Add(serviceName);
        }

        /// <summary>
        /// Performs the scheduled restarts. Restarting everything stops the service manager,
        /// restarts RabbitMQ, starts the service manager again and restarts the web server when it
        /// is installed; otherwise, scheduled services are restarted through the service manager.
        /// </summary>
        /// <exception cref="System.TimeoutException">The message bus did not come back after RabbitMQ restarted.</exception>
        public async Task PerformScheduledRestartsAsync()
        {
            const ServiceControlModes restart = ServiceControlModes.Stop | ServiceControlModes.Start;
            if (_restartAll)
            {
                // The service manager loses its connection while RabbitMQ restarts, so it is
                // stopped first and only started once the message bus is back.
                await _serviceManager.ControlAsync(ServiceControlModes.Stop, true, CancellationToken.None);
                await _rabbitMQ.ControlAsync(restart, CancellationToken.None);
                await _serviceManager.ControlAsync(ServiceControlModes.Start, false, CancellationToken.None);
                if (_webServer.IsInstalled)
                {
                    await _webServer.ControlAsync(restart, CancellationToken.None);
                }
            }
            else if (_services.Count > 0)
            {
                await _serviceManager.ControlAsync(restart, false, CancellationToken.None);
            }
        }
    }
}
