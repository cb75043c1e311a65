using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// This abstract class implements the generic SkylineServiceComponentViewModel.
    /// It should contain all of the functionality common across all SkylineServiceComponentViewModels
    /// to reduce code duplication and improve intelisense.
    /// 
    /// Any concrete implementation of SkylineServiceComponentViewModel should inherit from this class.
    /// </summary>
    public abstract class SkylineServiceComponentViewModel : ComponentViewModel, ISkylineServiceComponentViewModel, ISystemReportSource
    {
        /// <summary>
        /// ServiceComponentViewModel constructor for an invalid or unmet service.
        /// </summary>
        /// <param name="service"> The Skyline service this service component represents.</param>
        protected SkylineServiceComponentViewModel(SkylineService service) : base(service.Name, false)
        {
            _service = service;
            // A null, empty or default group counts as default, so only a named non-default group
            // sets this flag; this matches the rule in GetFullServiceName.
            HasNonDefaultServiceGroup = !string.IsNullOrEmpty(service.ServiceGroup) && (service.ServiceGroup != SkylineEnvironmentConstants.DefaultServiceGroupName);
            // The same service name in two groups gets distinct full names, for example
            // "Smtp.Backup" beside plain "Smtp" for the default group.
            FullName = GetFullServiceName(service.Name, service.ServiceGroup);
        }

        /// <summary>
        /// The full name of the service which includes <see cref="ComponentViewModel.Name"/> and <see cref="ServiceGroup"/>.
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// Flag to determine if the service group is anything but default
        /// </summary>
        public bool HasNonDefaultServiceGroup { get; }

        /// <summary>
        /// Returns whether or not the service is in a valid runtime service state
        /// </summary>
        public bool IsRunning => State == ComponentState.Good;

        /// <summary>
        /// The time the service was last launched or (<see cref="DateTime.MinValue"/>) if not applicable
        /// </summary>
        public DateTime LaunchTime
        {
            get => _service.LaunchTime;
            set
            {
                // The change notification and the string rebuild run only on a real change, so
                // setting the same time again raises nothing.
                if (_service.LaunchTime != value)
                {
                    _service.LaunchTime = value;
                    // LaunchTimeString is refreshed after the LaunchTime notification, so
                    // listeners for the string see it change in its own event.
                    OnPropertyChanged("LaunchTime");
                    // A default (zero) time shows as not applicable rather than as the minimum
                    // date; other times are converted to local time and formatted with the UI
                    // culture.
                    LaunchTimeString = value != default
                        ? value.ToLocalTime().ToString(CultureInfo.CurrentUICulture)
                        : LocalizedStrings.NotApplicable;
                }
            }
        }

        /// <summary>
        /// A string representation of the service launch time or "n/a" if not applicable
        /// </summary>
        public string LaunchTimeString
        {
            get => _launchTimeString;
            private set
            {
                if (_launchTimeString != value)
                {
                    _launchTimeString = value;
                    OnPropertyChanged("LaunchTimeString");
                }
            }
        }

        /// <summary>
        /// The service group the service is currently running under. If the service is not running, the group is empty.
        /// </summary>
        public string ServiceGroup => _service.ServiceGroup;

        /// <summary>
        /// The current state of the underlying Skyline Service indicating its state of running, stopped, disabled, shutting down, etc.
        /// </summary>
        public ServiceState ServiceState
        {
            get => _service.State;
            set
            {
                // State, Status and the notifications are only touched on a real change, so
                // repeating the current state is a no-op.
                if (_service.State != value)
                {
                    switch (value)
                    {
                        // Waiting, manual, starting and unknown states map to a neutral component
                        // state because the service is neither healthy nor failed yet.
                        case ServiceState.AwaitingDependencies:
                            State = ComponentState.None;
                            Status = LocalizedStrings.AwaitingDependencies;
                            break;
                        case ServiceState.Manual:
                            State = ComponentState.None;
                            Status = LocalizedStrings.Manual;
                            break;
                        case ServiceState.Starting:
                            State = ComponentState.None;
                            Status = LocalizedStrings.Starting;
                            break;
                        case ServiceState.Unknown:
                            State = ComponentState.None;
                            Status = LocalizedStrings.Unknown;
                            break;
                        // Every stopped, failing or winding-down state maps to Bad, so IsRunning
                        // is false for all of them.
                        case ServiceState.Dead:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.Dead;
                            break;
                        case ServiceState.Disabled:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.Disabled;
                            break;
                        case ServiceState.Error:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.Error;
                            break;
                        case ServiceState.ShuttingDown:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.ShuttingDown;
                            break;
                        case ServiceState.Stopped:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.Stopped;
                            break;
                        case ServiceState.Unresponsive:
                            State = ComponentState.Bad;
                            Status = LocalizedStrings.Unresponsive;
                            break;
                        // Only Live and Registered count as Good, which is what IsRunning reports
                        // as running.
                        case ServiceState.Live:
                            State = ComponentState.Good;
                            Status = LocalizedStrings.Live;
                            break;
                        case ServiceState.Registered:
                            State = ComponentState.Good;
                            Status = LocalizedStrings.Registered;
                            break;
                        default:
                            // An unrecognised value is stored as Unknown, so ServiceState never
                            // holds a value outside the handled set.
                            value = ServiceState.Unknown;
                            State = ComponentState.None;
                            Status = LocalizedStrings.Unknown;
                            break;
                    }

                    _service.State = value;
                    OnPropertyChanged("ServiceState");
                    // IsRunning is derived from State, so it must be raised here for bindings to
                    // refresh.
                    OnPropertyChanged("IsRunning");
                }
            }
        }

        public abstract bool HasDetails { get; }

        public string Version
        {
            get => _service.Version;
            set
            {
                if (_service.Version != value)
                {
                    _service.Version = value;
                    OnPropertyChanged("Version");
                }
            }
        }

        /// <summary>
        /// Static helper function to generate a full service name given the service name and service group.
        /// </summary>
        public static string GetFullServiceName(string serviceName, string serviceGroup)
        {
            // The default group and an empty or null group both yield the bare name, so a service
            // only gains a suffix for a named non-default group.
            if (!string.IsNullOrEmpty(serviceGroup) && serviceGroup != SkylineEnvironmentConstants.DefaultServiceGroupName)
            {
                return serviceName + "." + serviceGroup;
            }

            return serviceName;
        }

        public virtual Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting)
        {
            // The base service has no issue to detect, so the result is a null handle.
            return Task.FromResult<IDescriptiveHandle>(default);
        }

        public virtual Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            // Status is only written when the report asks for service status; other report
            // contents are left to derived classes.
            if (report.Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                report.AddServiceStatus(_service);
            }

            return Task.CompletedTask;
        }

        public virtual bool TryDetectIssue(ITroubleshootingComponentViewModel troubleshooting, out IDescriptiveHandle issue)
        {
            // The base class never reports an issue; derived classes override this to inspect
            // their configuration.
            issue = default;
            return false;
        }

        private readonly SkylineService _service;
        private string _launchTimeString;
    }
}
