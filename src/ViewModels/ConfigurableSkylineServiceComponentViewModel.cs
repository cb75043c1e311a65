/*
 * A view-model base that loads a service component's configuration on demand and retries failed
 * loads. It tracks per-property validation errors and errors reported by monitored data providers,
 * and turns them into a detected issue while the service is in the Error state. ShowComponentAsync
 * and DetectIssueAsync both run the derived LoadConfigurationAsync through
 * _loadingConfigurationTask, so a second caller waits for a running load instead of starting
 * another. RevertChanges disposes every error handle and marks the configuration unloaded so the
 * next show reloads it. ApplyChangesAsync saves through the derived SaveConfigurationAsync, then
 * releases the invalid-configuration issue.
 */
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using Nito.AsyncEx;
using Nito.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// This abstract class implements the generic
    /// <see cref="IConfigurableSkylineServiceComponentViewModel"/> interface.
    /// It should contain all of the functionality common across all
    /// <see cref="IConfigurableSkylineServiceComponentViewModel"/>s.
    ///
    /// Any concrete implementation of SkylineServiceComponentViewModel that
    /// wishes to show its configuration should derive from this class.
    /// </summary>
    public abstract class ConfigurableSkylineServiceComponentViewModel : SkylineServiceComponentViewModel, INotifyDataErrorInfo, IConfigurableSkylineServiceComponentViewModel
    {
        /// <summary>
        /// Raised through OnErrorsChanged with the property name whenever a per-property error is
        /// added, changed or removed; errors from monitored data providers never raise it.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Whether or not the configuration has been loaded.
        /// </summary>
        public bool IsConfigurationLoaded
        {
            get => _configurationLoaded;
            private set
            {
                if (_configurationLoaded != value)
                {
                    _configurationLoaded = value;
                    OnPropertyChanged(nameof(IsConfigurationLoaded));
                    // IsShowingConfiguration is computed from _configurationLoaded, so it must be
                    // re-announced whenever the loaded flag flips.
                    OnPropertyChanged(nameof(IsShowingConfiguration));
                }
            }
        }

        /// <summary>
        /// Whether or not the configuration is being loaded.
        /// </summary>
        public bool IsLoadingConfiguration
        {
            get => _loadingConfiguration;
            private set
            {
                if (_loadingConfiguration != value)
                {
                    _loadingConfiguration = value;
                    OnPropertyChanged(nameof(IsLoadingConfiguration));
                }
            }
        }

        /// <summary>
        /// Whether or not to show the configuration. Only true once the configuration data is loaded.
        /// </summary>
        public bool IsShowingConfiguration
        {
            // The request to show is stored separately and masked until loading succeeds, so the
            // view stays hidden while loading or after RevertChanges even though
            // _showConfiguration starts as true.
            get => _configurationLoaded && _showConfiguration;
            set
            {
                if (_showConfiguration != value)
                {
                    _showConfiguration = value;
                    OnPropertyChanged(nameof(IsShowingConfiguration));
                }
            }
        }

        /// <summary>
        /// The task representing the loading of the data to be shown in the
        /// configuration.  If the configuration fails to load, this task will fail.
        /// </summary>
        public NotifyTask LoadConfigurationTask
        {
            get => _configurationLoadedTask;
            private set
            {
                // ShowComponentAsync assigns the same task before and after its first attempt; the
                // reference check turns the second assignment into a no-op instead of a duplicate
                // notification.
                if (!ReferenceEquals(_configurationLoadedTask, value))
                {
                    _configurationLoadedTask = value;
                    OnPropertyChanged(nameof(LoadConfigurationTask));
                }
            }
        }

        /// <summary>
        /// Counts only per-property errors; monitored provider errors are checked separately by the
        /// issue-detection methods.
        /// </summary>
        public bool HasErrors => _propertyValidationErrors.Count > 0;

        protected ConfigurableSkylineServiceComponentViewModel(SkylineService service, IApplicationNotifier notifier) : base(service)
        {
            _notifier = notifier;
            _showConfiguration = true;
        }

        public override async Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // If saving throws, the two lines below do not run and the invalid-configuration issue
            // stays alive.
            await SaveConfigurationAsync(restartScheduler);

            _invalidConfigurationErrorIssue?.Dispose();
            _invalidConfigurationErrorIssue = null;
        }

        /// <summary>
        /// Iterator method, so the lookup happens when the caller enumerates; it yields zero or one
        /// short text, and a null property name yields nothing.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            DescriptiveHandleWithShortText validationError = GetValidationError(propertyName);
            if (validationError is object)
            {
                yield return validationError.ShortText;
            }
        }

        public override void RevertChanges()
        {
            if (_propertyValidationErrors.Count > 0)
            {
                // The errors are copied and the dictionary cleared before any handle is disposed
                // or event raised, so handlers that call GetErrors already see no errors.
                var oldError = _propertyValidationErrors.ToArray();
                _propertyValidationErrors.Clear();
                OnPropertyChanged(nameof(HasErrors));

                foreach (var error in oldError)
                {
                    error.Value.Dispose();
                    OnErrorsChanged(error.Key);
                }
            }

            // Monitored provider errors are released silently because they are not part of the
            // INotifyDataErrorInfo surface.
            foreach (var error in _monitoredValidationErrors.Values)
            {
                error.Dispose();
            }

            _monitoredValidationErrors.Clear();

            // Marking the configuration unloaded hides it and forces the next ShowComponentAsync
            // to run LoadConfigurationAsync again.
            IsConfigurationLoaded = false;
        }

        public override async Task ShowComponentAsync(CancellationToken token)
        {
            // If already loading, then just wait for the load to complete.
            if (_loadingConfigurationTask.IsNotCompleted)
            {
                // WaitAsync(token) lets this caller stop waiting on cancellation without
                // cancelling the load another caller started.
                await _loadingConfigurationTask.TaskCompleted.WaitAsync(token);
            }

            // A load started elsewhere may have finished successfully while we waited, in which
            // case there is nothing to do.
            if (_configurationLoaded)
            {
                return;
            }

            IsLoadingConfiguration = true;
            bool first = true;
            // Retries until a load succeeds; a cancelled token makes Task.Delay or WaitAsync
            // throw, which is the only other way out of the loop.
            while (!_configurationLoaded)
            {
                // Wrapping in NotifyTask captures a failure instead of throwing it, so awaiting
                // TaskCompleted below returns normally even when the load faults.
                var task = NotifyTask.Create(LoadConfigurationAsync(token));
                _loadingConfigurationTask = task;
                if (first)
                {
                    first = false;
                    // Only the first attempt is published while it is still running; later
                    // attempts are published only after they finish, so during retries the UI
                    // keeps showing the last failed result.
                    LoadConfigurationTask = task;
                }

                await task.TaskCompleted;
                LoadConfigurationTask = task;

                // Cleared after the first attempt and not raised again on retries.
                IsLoadingConfiguration = false;
                if (task.IsSuccessfullyCompleted)
                {
                    IsConfigurationLoaded = true;
                }
                else
                {
                    // A failed load waits PollingDelay, which is 5000 ms, before trying again.
                    await Task.Delay(PollingDelay, token);
                    // DetectIssueAsync may have started its own load during the delay; waiting for
                    // it lets the loop see its success through _configurationLoaded and stop
                    // without a redundant load.
                    if (_loadingConfigurationTask.IsNotCompleted)
                    {
                        await _loadingConfigurationTask.TaskCompleted.WaitAsync(token);
                    }
                }
            }
        }

        /// <summary>
        /// Override this ConfigurableSkylineServiceComponentViewModel to check
        /// for configuration errors.
        /// </summary>
        /// <param name="issue">
        /// Set the the issue created for this component if one was found.
        /// </param>
        /// <returns>True if an issue was found and a detected issue was created.</returns>
        public override bool TryDetectIssue(ITroubleshootingComponentViewModel troubleshooting, out IDescriptiveHandle issue)
        {
            // If the service hasn't failed, we're not going to look to see if
            // the configuration is somehow causing it to fail.
            issue = default;
            // Only a service in the Error state is examined for configuration problems.
            if (ServiceState != ServiceState.Error)
            {
                return false;
            }

            if (!_configurationLoaded)
            {
                // With no configuration loaded the result is true while issue is still null.
                return true;
            }

            // Both per-property and monitored provider errors count as invalid configuration.
            if (HasErrors || _monitoredValidationErrors.Count > 0)
            {
                // The issue is created once and reused by later calls until ApplyChangesAsync or
                // Dispose releases it.
                if (_invalidConfigurationErrorIssue is null)
                {
                    _invalidConfigurationErrorIssue = troubleshooting.CreateDetectedIssue(this, InvalidConfigurationIssueDescription);
                }

                issue = _invalidConfigurationErrorIssue;
                return true;
            }

            return false;
        }

        public override async Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting)
        {
            if (ServiceState != ServiceState.Error)
            {
                return default;
            }

            if (_loadingConfigurationTask.IsNotCompleted)
            {
                // Waiting for a running load keeps this method from starting a second one in
                // parallel.
                await _loadingConfigurationTask.TaskCompleted;
            }

            if (!_configurationLoaded)
            {
                // This load uses no cancellation token and is tried once; unlike
                // ShowComponentAsync it does not touch IsLoadingConfiguration or
                // LoadConfigurationTask, and on failure the method falls through and returns null.
                _loadingConfigurationTask = NotifyTask.Create(LoadConfigurationAsync(default));
                await _loadingConfigurationTask.TaskCompleted;
                if (_loadingConfigurationTask.IsSuccessfullyCompleted)
                {
                    IsConfigurationLoaded = true;
                }
            }

            if (_configurationLoaded)
            {
                if (HasErrors || _monitoredValidationErrors.Count > 0)
                {
                    if (_invalidConfigurationErrorIssue is null)
                    {
                        _invalidConfigurationErrorIssue = troubleshooting.CreateDetectedIssue(this, InvalidConfigurationIssueDescription);
                    }

                    return _invalidConfigurationErrorIssue;
                }
            }

            return default;
        }

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Required for CallerMemberName")]
        protected void ClearPropertyValidation([CallerMemberName] string propertyName = null)
        {
            // Nothing happens when the property has no error, so callers may clear
            // unconditionally.
            if (_propertyValidationErrors.TryGetValue(propertyName, out DescriptiveHandleWithShortText originalError))
            {
                originalError.Dispose();
                _propertyValidationErrors.Remove(propertyName);
                OnErrorsChanged(propertyName);
                // HasErrors is announced only on the transition to zero errors.
                if (_propertyValidationErrors.Count == 0)
                {
                    OnPropertyChanged(nameof(HasErrors));
                }
            }
        }

        protected abstract string GenerateValidationIssueDescription(string error);

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Required for CallerMemberName")]
        protected void SetPropertyValidation(string error, [CallerMemberName] string propertyName = null)
        {
            // Re-reporting the same text for a property is ignored, so no handle is recreated and
            // no event is raised.
            if (_propertyValidationErrors.TryGetValue(propertyName, out DescriptiveHandleWithShortText originalError) && originalError.ShortText == error)
            {
                return;
            }

            var description = GenerateValidationIssueDescription(error);
            // TryGetValue leaves originalError null when the property has no entry, which selects
            // the create path.
            if (originalError is null)
            {
                _propertyValidationErrors[propertyName] = _notifier.CreateApplyIssueWithShortText(this, description, error);
                // HasErrors is announced only on the transition from zero to one error.
                if (_propertyValidationErrors.Count == 1)
                {
                    OnPropertyChanged(nameof(HasErrors));
                }

                OnErrorsChanged(propertyName);
            }
            else
            {
                // An existing error handle is updated in place rather than replaced, so the same
                // issue stays registered with the notifier.
                originalError.Description = description;
                originalError.ShortText = error;
                OnErrorsChanged(propertyName);
            }
        }

        protected abstract string InvalidConfigurationIssueDescription { get; }

        /// <summary>
        /// Starts the load of a monitored validation error that also triggers
        /// invalid configuration detection.
        ///
        /// This must be called by derived classes whose configuration fails to
        /// instantiate.
        /// </summary>
        protected void MonitorDataProvider(IConfigurationDataProvider provider)
        {
            // Provider value changes are routed through OnConfigurationChanged, so they mark the
            // component changed only after loading has succeeded.
            provider.ErrorsChanged += ConfigurationDataProviderErrorsChanged;
            provider.ValueChanged += (s, e) => OnConfigurationChanged();
        }

        protected void OnConfigurationChanged()
        {
            // Changes raised before the configuration is loaded, such as while
            // LoadConfigurationAsync fills properties, do not report the component as changed.
            if (_configurationLoaded)
            {
                _notifier.NotifyComponentChanged(this);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Required for CallerMemberName")]
        protected void OnConfigurationPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(propertyName);
            OnConfigurationChanged();
        }

        protected abstract Task LoadConfigurationAsync(CancellationToken token);

        protected DescriptiveHandleWithShortText GetValidationError(string propertyName)
        {
            // Returns null both for a null property name and for a property without an error.
            if (propertyName is null || !_propertyValidationErrors.TryGetValue(propertyName, out var validationError))
            {
                validationError = default;
            }

            return validationError;
        }

        protected abstract Task SaveConfigurationAsync(IRestartScheduler restartScheduler);

        /// <summary>
        /// Milliseconds ShowComponentAsync waits between failed load attempts.
        /// </summary>
        private const int PollingDelay = 5000;

        private void ConfigurationDataProviderErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Events from senders that are not configuration data providers are ignored.
            if (!(sender is IConfigurationDataProvider configurationDataProvider))
            {
                return;
            }

            string error = configurationDataProvider.ValidationError;

            _monitoredValidationErrors.TryGetValue(configurationDataProvider, out var monitoredError);

            // A null ValidationError means the provider is valid again, so its tracked error is
            // disposed and removed.
            if (error is null)
            {
                if (monitoredError is object)
                {
                    // A reload is triggered, so no need to do invalid configuration detection.
                    monitoredError.Dispose();
                    _monitoredValidationErrors.Remove(configurationDataProvider);
                }
            }
            else if (monitoredError?.ShortText != error)
            {
                var description = GenerateValidationIssueDescription(error);
                if (monitoredError is null)
                {
                    // Entries are keyed by provider instance, so each monitored provider
                    // contributes at most one error.
                    _monitoredValidationErrors[configurationDataProvider] = _notifier.CreateApplyIssueWithShortText(this, description, error);
                }
                else
                {
                    monitoredError.Description = description;
                    monitoredError.ShortText = error;
                }
            }
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the invalid-configuration issue is released here; per-property and
                // monitored error handles are released by RevertChanges.
                _invalidConfigurationErrorIssue?.Dispose();
            }

            base.Dispose(disposing);
        }
        private bool _configurationLoaded;
        /// <summary>
        /// Starting with an already completed task makes the IsNotCompleted checks false before any
        /// load has run.
        /// </summary>
        private NotifyTask _configurationLoadedTask = NotifyTask.CompletedTask;
        private IDescriptiveHandle _invalidConfigurationErrorIssue;
        private bool _loadingConfiguration;
        private NotifyTask _loadingConfigurationTask = NotifyTask.CompletedTask;
        private bool _showConfiguration;
        private readonly IApplicationNotifier _notifier;
        private readonly Dictionary<IConfigurationDataProvider, DescriptiveHandleWithShortText> _monitoredValidationErrors = new Dictionary<IConfigurationDataProvider, DescriptiveHandleWithShortText>();
        private readonly Dictionary<string, DescriptiveHandleWithShortText> _propertyValidationErrors = new Dictionary<string, DescriptiveHandleWithShortText>();
    }
}
