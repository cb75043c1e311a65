using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// A top-level component backed by a Windows service. While the service runs, the component
    /// shows <see cref="RunningState"/> and <see cref="RunningStatus"/>, which subclasses set to
    /// what they know about the running service; otherwise it shows the service's status.
    /// </summary>
    public abstract class WindowsServiceComponentViewModel : ComponentViewModel, ISystemReportSource
    {
        /// <summary>
        /// The service behind this component.
        /// </summary>
        private readonly IWindowsService _service;

        /// <summary>
        /// Troubleshooter for the not-running issue; null if this component reports no issues.
        /// </summary>
        private readonly ITroubleshootingComponentViewModel _troubleshooting;

        /// <summary>
        /// True if the service was running when its status was last read.
        /// </summary>
        private bool _isRunning;

        private ComponentState _runningState = ComponentState.Good;
        private string _runningStatus = LocalizedStrings.Running;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="name">The name of the component.</param>
        /// <param name="service">The service behind the component.</param>
        /// <param name="troubleshooting">The troubleshooter, or null to report no issues.</param>
        protected WindowsServiceComponentViewModel(string name, IWindowsService service, ITroubleshootingComponentViewModel troubleshooting)
            : base(name, true)
        {
            _service = service;
            _troubleshooting = troubleshooting;
        }

        /// <summary>
        /// Gets or sets the time in milliseconds between two reads of the service's status.
        /// </summary>
        protected int PollingDelay { get; set; } = 1000;

        /// <summary>
        /// Gets or sets the state shown while the service runs.
        /// </summary>
        protected ComponentState RunningState
        {
            get { return _runningState; }
            set
            {
                _runningState = value;
                if (_isRunning)
                {
                    State = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the status shown while the service runs.
        /// </summary>
        protected string RunningStatus
        {
            get { return _runningStatus; }
            set
            {
                _runningStatus = value;
                if (_isRunning)
                {
                    Status = value;
                }
            }
        }

        /// <summary>
        /// Adds the status of the service to the report when the report includes statuses. A
        /// service that is not installed or cannot be read is reported as such.
        /// </summary>
        public virtual async Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            if (!report.Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                return;
            }

            string text;
            try
            {
                text = await ReportServiceStatusAsync(_service.GetStatus(), token);
            }
            catch (InvalidOperationException)
            {
                text = "Not installed";
            }
            catch (Win32Exception e)
            {
                text = "Unknown - " + e.Message;
            }

            report.AddServiceStatus(_service, text);
        }

        /// <summary>
        /// Reads the service's status and shows it: the running state and status while it runs,
        /// the status text otherwise.
        /// </summary>
        /// <returns>The status of the service.</returns>
        protected WindowsServiceStatus RefreshState()
        {
            var status = _service.GetStatus();
            _isRunning = status == WindowsServiceStatus.Running;
            if (_isRunning)
            {
                State = _runningState;
                Status = _runningStatus;
            }
            else
            {
                State = status == WindowsServiceStatus.Stopped || status == WindowsServiceStatus.Disabled
                    ? ComponentState.Bad
                    : ComponentState.None;
                Status = FormatStatusText(status);
            }

            return status;
        }

        /// <summary>
        /// Returns the text the report gives for a status.
        /// </summary>
        protected virtual Task<string> ReportServiceStatusAsync(WindowsServiceStatus status, CancellationToken token)
        {
            return Task.FromResult(status.ToString());
        }

        /// <summary>
        /// Waits until the service runs. While it does not, one troubleshooting issue stays open
        /// and the check for issues is switched off; both are undone when the wait ends.
        /// </summary>
        protected async Task WaitForRunningAsync(CancellationToken token)
        {
            ITroubleshootingIssue notRunningIssue = null;
            var checkingForIssues = false;
            try
            {
                while (RefreshState() != WindowsServiceStatus.Running)
                {
                    if (notRunningIssue == null && _troubleshooting != null)
                    {
                        var description = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ServiceNotRunningError, DisplayName);
                        notRunningIssue = _troubleshooting.CreateDetectedIssue(this, description);
                        checkingForIssues = _troubleshooting.IsCheckingForIssues;
                        _troubleshooting.IsCheckingForIssues = false;
                    }

                    await Task.Delay(PollingDelay, token);
                }
            }
            finally
            {
                if (notRunningIssue != null)
                {
                    notRunningIssue.Dispose();
                    _troubleshooting.IsCheckingForIssues = checkingForIssues;
                }
            }
        }

        /// <summary>
        /// Stops and/or starts the service, waiting for each step to complete; Terminate has no
        /// step of its own and stops the service. A service that is already in the asked state
        /// is left alone.
        /// </summary>
        protected async Task ControlServiceAsync(ServiceControlModes modes, CancellationToken token)
        {
            if (modes.HasFlag(ServiceControlModes.Stop) || modes.HasFlag(ServiceControlModes.Terminate))
            {
                var status = RefreshState();
                // A disabled service is not started, so there is nothing to stop.
                if (status != WindowsServiceStatus.Stopped && status != WindowsServiceStatus.Disabled)
                {
                    if (status != WindowsServiceStatus.StopPending)
                    {
                        _service.Stop();
                    }

                    await WaitForStatusAsync(WindowsServiceStatus.Stopped, token);
                }
            }

            if (modes.HasFlag(ServiceControlModes.Start))
            {
                var status = RefreshState();
                if (status != WindowsServiceStatus.Running && status != WindowsServiceStatus.StartPending)
                {
                    _service.Start();
                }

                await WaitForStatusAsync(WindowsServiceStatus.Running, token);
            }
        }

        /// <summary>
        /// Returns the busy text for controlling the service: starting, stopping or restarting.
        /// </summary>
        protected string FormatControlServiceBusyText(ServiceControlModes modes)
        {
            var stop = modes.HasFlag(ServiceControlModes.Stop) || modes.HasFlag(ServiceControlModes.Terminate);
            string format;
            if (modes.HasFlag(ServiceControlModes.Start))
            {
                format = stop ? LocalizedStrings.RestartingService : LocalizedStrings.StartingService;
            }
            else
            {
                format = LocalizedStrings.StoppingService;
            }

            return string.Format(CultureInfo.CurrentCulture, format, DisplayName);
        }

        /// <summary>
        /// Polls the service until it has the given status.
        /// </summary>
        private async Task WaitForStatusAsync(WindowsServiceStatus status, CancellationToken token)
        {
            while (RefreshState() != status)
            {
                await Task.Delay(PollingDelay, token);
            }
        }

        /// <summary>
        /// Returns the text shown for a service that is not running.
        /// </summary>
        private static string FormatStatusText(WindowsServiceStatus status)
        {
            switch (status)
            {
                case WindowsServiceStatus.Stopped:
                    return LocalizedStrings.Stopped;
                case WindowsServiceStatus.StartPending:
                    return LocalizedStrings.Starting;
                case WindowsServiceStatus.StopPending:
                    return LocalizedStrings.Stopping;
                case WindowsServiceStatus.ContinuePending:
                    return LocalizedStrings.Resuming;
                case WindowsServiceStatus.PausePending:
                    return LocalizedStrings.Pausing;
                case WindowsServiceStatus.Paused:
                    return LocalizedStrings.Paused;
                case WindowsServiceStatus.Disabled:
                    return LocalizedStrings.Disabled;
                default:
                    return LocalizedStrings.Unknown;
            }
        }
    }
}
