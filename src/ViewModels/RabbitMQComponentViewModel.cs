using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// IComponentViewModel implementation for RabbitMQ
    /// </summary>
    public sealed class RabbitMQComponentViewModel : WindowsServiceComponentViewModel, IRabbitMQComponentViewModel
    {
        /// <summary>
        /// Name of the RabbitMQ service
        /// </summary>
        public const string ServiceName = "RabbitMQ";
        /// <summary>
        /// Maximum time to wait after stopping/starting the RabbitMQ service
        /// </summary>
        private static readonly TimeSpan MaxWaitAfterRestart = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Time to wait while connecting
        /// </summary>
        private const int ConnectTimeout = 10000;
        /// <summary>
        /// Directory containing certificates.
        /// </summary>
        private static readonly string CertificatesDirectory = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "Certificates");
        /// <summary>
        /// File containing certificate configuration.
        /// </summary>
        private const string CertificateConfigurationFile = "tls_configuration.json";
        /// <summary>
        /// RabbitMQ configurer executable.
        /// </summary>
        private const string RabbitMQConfigExe = "rabbitmqconfig.exe";
        private const string VerifyCertificateArgument = "--verify-certificate";

        /// <summary>
        /// True if configuration has been loaded
        /// </summary>
        private bool _configurationLoaded;
        /// <summary>
        /// Issue indicating failure to connect to the MessageBus
        /// </summary>
        private IDescriptiveHandle _notConnectedIssue;
        /// <summary>
        /// Issue checking setting from before the not-connected issue was created
        /// </summary>
        private bool _checkingForIssues;
        /// <summary>
        /// Reference to RabbitMQ in config files
        /// </summary>
        private readonly RabbitMQConfig _config;
        /// <summary>
        /// MessageBus connection
        /// </summary>
        private readonly MessageBusConnection _connection;
        /// <summary>
        /// Application notifier
        /// </summary>
        private readonly IApplicationNotifier _notifier;
        /// <summary>
        /// Troubleshooting object
        /// </summary>
        private readonly ITroubleshootingComponentViewModel _troubleshooting;

        /// <summary>
        /// List of certificate names.
        /// </summary>
        public GrowableObservableCollection CertificateNames { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RabbitMQComponentViewModel(MessageBusConnection connection, IApplicationNotifier notifier, ITroubleshootingComponentViewModel troubleshooting)
            : base(ServiceName, new WindowsService(ServiceName), troubleshooting)
        {
            CertificateNames = new GrowableObservableCollection();
            // Both collection membership and edits to existing values must reach the host as
            // changes.
            CertificateNames.CollectionChanged += CertificateNamesChanged;
            CertificateNames.ItemValueChanged += CertificateNamesChanged;
            _config = new RabbitMQConfig(Path.Combine(SkylinePathConstants.ApplicationDirectory, RabbitMQConfigExe));

            _connection = connection;
            _notifier = notifier;
            _troubleshooting = troubleshooting;
        }

        /// <summary>
        /// Writes changes
        /// </summary>
        public override async Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            var config = new TlsConfiguration
            {
                SubjectAltNames = new List <string>(CertificateNames.Values().Where(v => !string.IsNullOrWhiteSpace(v))),
            };
            var configurationFile = Path.Combine(CertificatesDirectory, CertificateConfigurationFile);
            // The file must be written before verification, which runs against the saved names.
            await _config.WriteTlsConfigurationAsync(config, configurationFile);
            // Restarts are scheduled only if writing and verification complete without throwing.
            await VerifyCertificateAsync();
            // Restart everything
            restartScheduler.ScheduleAllServiceRestart();
        }

        /// <summary>
        /// Waits for RabbitMQ to be running and connects to MessageBus
        /// </summary>
        public async Task ConnectAsync(CancellationToken token)
        {
            // The connection is attempted only after the service reports running; connecting
            // itself has no time limit here.
            await WaitForRunningAsync(token);
            try
            {
                RunningStatus = LocalizedStrings.Connecting;
                await ConnectMessageBusAsync(Timeout.InfiniteTimeSpan, token);
            }
            catch
            {
                // Any failure, including cancellation, leaves the component shown as Bad before
                // the exception is passed on.
                RunningState = ComponentState.Bad;
                RunningStatus = LocalizedStrings.Error;
                throw;
            }
        }

        /// <summary>
        /// Keeps trying to connect to the MessageBus
        /// </summary>
        private async Task ConnectMessageBusAsync(TimeSpan maxWait, CancellationToken token)
        {
            var startTime = DateTime.UtcNow;
            var timeout = ConnectTimeout;
            while (!_connection.IsConnected)
            {
                try
                {
                    await _connection.ConnectAsync(timeout, token);
                }
                catch (SkylineException)
                {
                    // Infinite maxWait never gives up: it flags the failure on the first timeout
                    // and keeps retrying until connected or the token is cancelled.
                    var reportFailure = false;
                    var giveUp = false;
                    if (maxWait == Timeout.InfiniteTimeSpan)
                    {
                        reportFailure = true;
                    }
                    else if (DateTime.UtcNow - startTime > maxWait)
                    {
                        reportFailure = true;
                        giveUp = true;
                    }
                    if (reportFailure)
                    {
                        RunningState = ComponentState.Bad;
                        RunningStatus = LocalizedStrings.UnableToConnect;
                        // The issue is created once per outage, so repeated failed attempts do not
                        // stack duplicate troubleshooting issues.
                        if (_notConnectedIssue == null)
                        {
                            var msg = string.Format(LocalizedStrings.UnableToConnectToServiceError, DisplayName);
                            _notConnectedIssue = _troubleshooting.CreateDetectedIssue(this, msg);
                            // Issue checking is switched off while the issue is open; the value
                            // captured here is restored once connected, even by a later call.
                            _checkingForIssues = _troubleshooting.IsCheckingForIssues;
                            _troubleshooting.IsCheckingForIssues = false;
                        }
                    }
                    if (giveUp)
                    {
                        // Thrown only with a finite maxWait, after the elapsed time since
                        // startTime exceeds it; with MaxWaitAfterRestart that is 2 minutes.
                        throw new TimeoutException();
                    }
                    await Task.Delay(PollingDelay, token);
                    // Only the first attempt waits ConnectTimeout (10000 ms); later attempts pass
                    // 0 and rely on PollingDelay between tries.
                    timeout = 0;
                }
            }
            // Reached only after a successful connection, so the issue is cleared and the
            // component reported as Good.
            if (_notConnectedIssue != null)
            {
                _notConnectedIssue.Dispose();
                _notConnectedIssue = null;
                _troubleshooting.IsCheckingForIssues = _checkingForIssues;
            }
            RunningState = ComponentState.Good;
            RunningStatus = LocalizedStrings.Connected;
        }

        /// <summary>
        /// Stops/starts service
        /// </summary>
        public async Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            RunningState = ComponentState.None;
            RunningStatus = LocalizedStrings.Loading;
            using (_notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                // The current connection is closed before stopping or starting so it does not
                // outlive the service it points at.
                _connection.Disconnect(); // make sure the connection is closed
                // The message bus is reconnected only when the modes include Start; a stop-only
                // request leaves it disconnected.
                await ControlServiceAsync(modes, token);
                // Only connect to the message bus after it is back running
                if (modes.HasFlag(ServiceControlModes.Start))
                {
                    // Bounded by MaxWaitAfterRestart, so a service that does not come back raises
                    // TimeoutException instead of waiting forever.
                    await ConnectMessageBusAsync(MaxWaitAfterRestart, token);
                }
            }
        }

        /// <summary>
        /// Discards the loaded RabbitMQ configuration so it is read again
        /// </summary>
        public override void RevertChanges()
        {
            // Cleared before Clear so the removal events do not report a user change to the host.
            _configurationLoaded = false;
            CertificateNames.Clear();
        }

        /// <summary>
        /// Loads the certificate names from the certificate configuration file
        /// </summary>
        public override Task ShowComponentAsync(CancellationToken token)
        {
            // Names are loaded once; RevertChanges clears this flag so the next show reads the
            // file again.
            if (_configurationLoaded)
            {
                return Task.CompletedTask;
            }
            try
            {
                var configurationFile = Path.Combine(CertificatesDirectory, CertificateConfigurationFile);
                var config = _config.ReadTlsConfiguration(configurationFile);
                if (config?.SubjectAltNames != null)
                {
                    foreach (var value in config.SubjectAltNames)
                    {
                        CertificateNames.Add(value);
                    }
                }
            }
            catch (ArgumentException)
            {
                // path is empty, null, contains invalid characters, or is too long
            }
            catch (IOException)
            {
                // IO error occurred while opening the file
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // file contents are not valid JSON
            }
            catch (NotSupportedException)
            {
                // path is in invalid format
            }
            catch (SecurityException)
            {
                // caller does not have required permission
            }
            catch (UnauthorizedAccessException)
            {
                // caller does not have required permission
            }
            // Set even when reading failed, so a missing or unreadable file shows an empty list
            // instead of retrying on every show.
            _configurationLoaded = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Notifies host that a subcomponent has changed
        /// </summary>
        private void CertificateNamesChanged(object sender, EventArgs e)
        {
            // Loading the file raises these events too; without this check the initial load would
            // mark the component as changed.
            if (_configurationLoaded)
            {
                _notifier.NotifyComponentChanged(this);
            }
        }
        
        /// <summary>
        /// Verifies if the certificate has the correct name.
        /// </summary>
        private async Task VerifyCertificateAsync()
        {
            using (_notifier.BeginBusySession(LocalizedStrings.VerifyingCertificate))
            {
                // Not cancellable: verification runs to completion once applying has started.
                await _config.RunRabbitMQConfigAsync(VerifyCertificateArgument, CancellationToken.None);
            }
        }

        /// <summary>
        /// Releases owned objects
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // An open not-connected issue is owned by this object and is released with it.
                _notConnectedIssue?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
