using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// This wraps the optional web server. When it is not installed, a placeholder service stands
    /// in, so the base class always has a service to query.
    /// </summary>
    public sealed class WebServerComponentViewModel : WindowsServiceComponentViewModel, IWebServerComponentViewModel
    {
        // The 'Name' property is required from the IServiceComponentViewModel interface, and its value
        // is set to the underlying service name.  If the Web Server is not installed, this means the
        // Service Name would be null, however the 'Name' property cannot be null.  To get around this,
        // if the Web Server is not installed the 'Name' property will be set to 'NIWebServer'. 
        private const string FallbackServiceName = "NIWebServer";

        // The number of milliseconds to wait in between refreshing the "Running" state of the Web Server.
        private const int StatusPollingDelay = 10000; // 10 seconds

        // Remembers whether we have successfully read the server's config
        private bool _configRefreshed;

        // A reference to the underlying model.
        private readonly WebServerConfiguration _config;

        // A reference to the application notifier.
        private readonly IApplicationNotifier _notifier;

        // A reference to the view services
        private readonly IViewServices _view;

        /// <summary>
        /// Initializes a new instance of the WebServerComponentViewModel class for the specified configuration utility.
        /// </summary>
        public WebServerComponentViewModel(IApplicationNotifier notifier, IViewServices view)
            : this(new WebServerConfiguration(), notifier, view)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WebServerComponentViewModel class for the specified configuration utility.
        /// </summary>
        private WebServerComponentViewModel(WebServerConfiguration config, IApplicationNotifier notifier, IViewServices view)
            : base(config.ServiceName ?? FallbackServiceName,
                   CreateWindowsService(config),
                   null)
        {
            _config = config;
            _notifier = notifier;
            _view = view;

            // force status to re-read from model (in case it has changed since being created)
            if (_config.IsInstalled)
            {
                // A failed initial refresh leaves IsInstalled false on InvalidOperationException.
                // On Win32Exception the service still exists but cannot be opened, so it counts as
                // installed.
                try
                {
                    RefreshState();
                    IsInstalled = true;
                    RunningStatus = LocalizedStrings.Connecting;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                    IsInstalled = true;
                }
            }

            // attach command
            LaunchConfigurationCommand = new RelayCommand(LaunchConfiguration);
        }

        /// <summary>
        /// Creates the Windows service wrapper for the Web Server, or a placeholder service
        /// when the Web Server is not installed.
        /// </summary>
        private static IWindowsService CreateWindowsService(WebServerConfiguration config)
        {
            if (config.IsInstalled)
            {
                return new WindowsService(config.ServiceName);
            }
            return new MissingWindowsService(FallbackServiceName);
        }

        /// <summary>
        /// Gets whether or not the Web Server is installed.
        /// </summary>
        public bool IsInstalled { get; }

        /// <summary>
        /// Gets the command used to launch the Web Server configuration utility.
        /// </summary>
        public ICommand LaunchConfigurationCommand { get; }

        /// <summary>
        /// Controls the Web Server with a different state model then the base class. This will expose
        /// some language specific to the Web Server state model, but allow us to keep the user notes
        /// displayed on the UI.
        /// </summary>
        public async Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            using (_notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                // The state is polled while the control operation runs, so the UI shows
                // intermediate states. A final refresh after awaiting catches the end state and
                // rethrows any fault.
                var controlTask = _config.ControlAsync(modes, true, token);
                while (!controlTask.IsCompleted)
                {
                    RefreshState();
                    await
                        Task.WhenAny(
                            controlTask,
                            Task.Delay(PollingDelay, token));
                }
                await controlTask;
                RefreshState();
            }
        }

        /// <summary>
        /// Reports asynchronously on the state of the Web Server. 
        /// </summary>
        public async Task CheckStatusAsync(CancellationToken token)
        {
            if (!_config.IsInstalled)
            {
                return;
            }

            var serviceStatus = WindowsServiceStatus.Disabled;

            // Running is assumed by default. Only a Disabled service status goes on to ask the
            // server for its configuration state.
            RunningState = ComponentState.Good;
            RunningStatus = LocalizedStrings.Running;

            //Refresh the services state
            try
            {
                serviceStatus = RefreshState();
            }
            catch (Win32Exception)
            {
                //Cannot open the handle to the service, but is still considered installed.
            }

            // A service that is disabled or could not be queried is reported from the server's
            // configured state. Until that state has been read once, a neutral "checking" status
            // is shown.
            if (serviceStatus == WindowsServiceStatus.Disabled)
            {
                if (!_configRefreshed)
                {
                    State = ComponentState.None;
                    Status = LocalizedStrings.CheckingConfiguration;
                }
                else if (!_config.IsConfigured)
                {
                    State = ComponentState.None;
                    Status = LocalizedStrings.NotConfigured;
                }

                //Refresh the server config state
                try
                {
                    await _config.RefreshServerStateAsync(token);
                    _configRefreshed = true;

                    if (_config.IsConfigured)
                    {
                        State = ComponentState.Bad;
                        Status = LocalizedStrings.Disabled;
                    }
                    else
                    {
                        State = ComponentState.None;
                        Status = LocalizedStrings.NotConfigured;
                    }
                }
                catch (InvalidOperationException)
                {
                    State = ComponentState.Bad;
                    Status =
                        LocalizedStrings.Error;
                }
            }
            else
            {
                // Any other status resets the flag, so the next time the service is disabled its
                // configuration is checked again.
                _configRefreshed = false;
            }
        }

        protected override async Task<string> ReportServiceStatusAsync(WindowsServiceStatus status, CancellationToken token)
        {
            if (status == WindowsServiceStatus.Disabled)
            {
                string suffix;
                try
                {
                    await _config.RefreshServerStateAsync(token);
                    suffix = string.Empty;
                }
                catch (InvalidOperationException)
                {
                    // When the refresh fails, the last known configured flag is reported along
                    // with a note that it may be out of date.
                    suffix = "error getting configured status, last seen as ";
                }

                return "Disabled - " + suffix + (_config.IsConfigured ? "configured" : "not configured");
            }
            else
            {
                return await base.ReportServiceStatusAsync(status, token);
            }
        }

        /// <summary>
        /// Start watching for the component getting displayed and keep checking the installation status.
        /// </summary>
        /// <returns>No return type.</returns>
        public override async Task ShowComponentAsync(CancellationToken token)
        {
            if (_config.IsInstalled)
            {
                // This loops until the token is cancelled. Task.Delay then throws
                // OperationCanceledException, which ends the loop.
                while (true)
                {
                    await CheckStatusAsync(token);

                    await Task.Delay(StatusPollingDelay, token);
                }
            }
        }

        /// <summary>
        /// Called when the command to launch the configuration is executed.
        /// </summary>
        private void LaunchConfiguration()
        {
            string error;

            try
            {
                _config.LaunchConfigurationUtility();
                return;
            }
            catch (FileNotFoundException e)
            {
                error = e.Message;
            }
            catch (InvalidOperationException e)
            {
                error = e.Message;
            }
            catch (Win32Exception e)
            {
                error = e.Message;
            }

            // Only the three expected launch failures are shown to the user. Any other exception
            // propagates out of the command.
            _view.ShowError(LocalizedStrings.LaunchWebServerConfiguration,
                string.Format(LocalizedStrings.UnableToLaunchWebServerConfigurationError, error));
        }

        /// <summary>
        /// Applying new changes to the installation is not supported by the Web Server.
        /// </summary>
        /// <returns>A faulted task.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            return Task.FromException(new NotSupportedException());
        }

        /// <summary>
        /// Reverting new changes to the installation is not supported by the Web Server.
        /// </summary>
        public override void RevertChanges()
        {
            throw new NotSupportedException();
        }
    }
}
