/*
 * Keeps a live picture of the services run by the Service Manager and turns their states into
 * view-model lists, a running-status line and troubleshooting issues. Service data arrives two
 * ways. Full snapshots from RequestServiceSnapshotAsync are merged by UpdateServicesFromSnapshot
 * at load, while polling in ShowComponentAsync, after a restart and for reports. Single
 * ServiceStatusBroadcast messages are handled on the UI thread. Both paths pass changed services
 * through CheckServiceForIssuesAfterStateChange, which sorts failing services into per-service
 * issues, a generic set or a pending-investigation set. CreateOrUpdateStateIssue then folds both
 * sets into one shared issue. ControlAsync blocks status refreshes while it controls the service,
 * and the polling and retry paths wait for any running restart command.
 */
using AsyncCommand;
using GalaSoft.MvvmLight.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using Nito.AsyncEx;
using Nito.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents the configuration module the manages the Service Manager and all the running skyline services.
    /// </summary>
    public sealed class ServiceManagerComponentViewModel : WindowsServiceComponentViewModel, IServiceManagerComponentViewModel
    {
        /// <summary>
        /// Used both as this component's display name and as the Windows service that the base
        /// class manages.
        /// </summary>
        public const string ServiceName = "NI Skyline Service Manager";

        /// <summary>
        /// Milliseconds allowed for the first snapshot attempt when retries are permitted, so that
        /// an unreachable manager is noticed quickly before the longer RequestTimeout applies.
        /// </summary>
        private const int FastRequestTimeout = 5000;
        private const int RequestTimeout = 10000;
        /// <summary>
        /// Milliseconds between snapshot polls in ShowComponentAsync.
        /// </summary>
        private const int SnapshotPollingDelay = 5000;
        /// <summary>
        /// After a restart, up to 10 timed-out snapshot requests are retried, giving at most 11
        /// attempts before the timeout is rethrown.
        /// </summary>
        private const int NumRetriesAfterRestart = 10;

        private readonly MessageBusConnection _connection;
        /// <summary>
        /// The subset of Services whose view model reports HasDetails; LoadServicesAsync returns
        /// its Values.
        /// </summary>
        private readonly ObservableSortedList<string, ISkylineServiceComponentViewModel> _detailedServices;
        private readonly SkylineServiceViewModelFactory _factory;
        private readonly IApplicationNotifier _notifier;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;
        /// <summary>
        /// Per-service issue handles keyed by full service name; a service with an entry here is
        /// not counted in the generic issue.
        /// </summary>
        private readonly Dictionary<string, IDescriptiveHandle> _serviceIssues;
        /// <summary>
        /// Failing services whose issue can only be produced by talking to the service; they are
        /// counted in the generic issue and trigger one investigation request.
        /// </summary>
        private readonly HashSet<string> _servicesPendingInvestigation;
        /// <summary>
        /// Failing services for which no specific issue could be detected; they are only counted in
        /// the generic issue description.
        /// </summary>
        private readonly HashSet<string> _servicesWithGenericIssue;

        /// <summary>
        /// While true, UpdateServicesRunningStatus returns at once, so broadcasts that arrive while
        /// the service is being controlled do not rewrite the status or issues.
        /// </summary>
        private bool _blockServiceStatusUpdates;
        /// <summary>
        /// One shared issue summarising connection failure or the count of generically failing
        /// services; null when neither applies.
        /// </summary>
        private ITroubleshootingIssue _genericServiceIssue;
        /// <summary>
        /// Set once an investigation has been requested and cleared when InvestigateServiceIssues
        /// starts, so the request is made at most once per round.
        /// </summary>
        private bool _investigationRequested;
        private NotifyTask _snapshotPollTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceManagerComponentViewModel"/> class.
        /// </summary>
        public ServiceManagerComponentViewModel(
            MessageBusConnection connection,
            IApplicationNotifier notifier,
            ITroubleshootingComponentViewModel troubleshooting)
            : base(ServiceName, new WindowsService(ServiceName), troubleshooting)
        {
            _connection = connection;
            _detailedServices = new ObservableSortedList<string, ISkylineServiceComponentViewModel>();
            _factory = new SkylineServiceViewModelFactory(connection, notifier);
            _notifier = notifier;
            _serviceIssues = new Dictionary<string, IDescriptiveHandle>();
            _servicesPendingInvestigation = new HashSet<string>();
            _servicesWithGenericIssue = new HashSet<string>();
            // Starts completed so ShowComponentAsync can test IsNotCompleted before any load has
            // begun.
            _snapshotPollTask = NotifyTask.CompletedTask;
            _troubleshooting = troubleshooting;

            NotRunningServices = new ObservableSortedList<string, ISkylineServiceComponentViewModel>();
            Services = new ObservableSortedList<string, ISkylineServiceComponentViewModel>();

            // The command always reconnects, because skipConnect is false, so a mode that includes
            // Start reloads the snapshot afterwards; it can execute only while the notifier is not
            // busy.
            RestartAsyncCommand = new AsyncRelayCommand<ServiceControlModes>(
                modes => ControlAsync(modes, false, CancellationToken.None),
                modes => !_notifier.IsBusy);

            // Broadcasts are pushed by the connection for each service status change; Dispose
            // removes this callback.
            _connection.RegisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcast);
        }

        /// <summary>
        /// Gets a value indicating whether services are not running.
        /// </summary>
        /// <value><c>true</c> if any service is not running; otherwise, <c>false</c>.</value>
        public bool HasNotRunningServices => NotRunningServices.Count > 0;

        /// <summary>
        /// Gets an observable list of services controlled by the Service Manager that are not running.
        /// </summary>
        public ObservableSortedList<string, ISkylineServiceComponentViewModel> NotRunningServices { get; }

        /// <summary>
        /// Gets the async command for restarting the Service Manager.
        /// </summary>
        public IAsyncCommand RestartAsyncCommand { get; }

        /// <summary>
        /// Gets an observable list of services controlled by the Service Manager that are running.
        /// </summary>
        public ObservableSortedList<string, ISkylineServiceComponentViewModel> Services { get; }

        /// <inheritdoc />
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Returns a faulted task instead of throwing, so the exception reaches the caller only
            // when the task is awaited.
            return Task.FromException(new NotImplementedException());
        }

        /// <inheritdoc />
        public Task<IObservableList<ISkylineServiceComponentViewModel>> LoadServicesAsync(CancellationToken token)
        {
            // The same task is both returned and wrapped in _snapshotPollTask, so
            // ShowComponentAsync can wait for the first load before it starts polling.
            var task = WaitAndLoadServicesAsync(token);
            _snapshotPollTask = NotifyTask.Create(task);
            return task;
        }

        /// <inheritdoc />
        public override async Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            await base.PrepareReportAsync(report, token);

            // A single attempt with retries 0 uses the full RequestTimeout. On timeout,
            // RequestServiceSnapshotAsync still marks the component Bad and opens the connection
            // issue before the exception is swallowed below.
            if (report.Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                try
                {
                    var messageBus = await _connection.ConnectAsync(token);
                    // With no bus connection the snapshot is skipped, and services report whatever
                    // state they already hold.
                    if (messageBus != null)
                    {
                        var services = await RequestServiceSnapshotAsync(token, retries: 0);
                        UpdateServicesFromSnapshot(services);
                    }
                }
                catch (TimeoutException)
                {
                    // Unreachable service manager don't have to appear as status errors in the report
                }
                catch (SkylineException)
                {
                    // Unreachable service manager don't have to appear as status errors in the report
                }
            }

            // Runs whether or not the snapshot succeeded, so every known service, including stale
            // or NotInstalled ones, contributes to the report.
            foreach (var service in Services.Values)
            {
                // Resumes on the caller's thread, which owns the collection being enumerated.
                await service.PrepareReportAsync(report, token).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Restart the service manager and remember to reconnect to the message bus as necessary.
        /// </summary>
        /// <param name="modes">A <see cref="ServiceControlModes"/> value indicating what type of control will be performed on the service.</param>
        /// <param name="skipConnect">If true, don't reestablish a connection.</param>
        /// <param name="token">The cancellation token to monitor for restart cancellation requests.</param>
        /// <returns>The asynchronous task.</returns>
        public async Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token)
        {
            // The status shows Loading until UpdateServicesFromSnapshot or a later poll replaces
            // it.
            RunningState = ComponentState.None;
            RunningStatus = LocalizedStrings.Loading;
            _blockServiceStatusUpdates = true; // Disable messy event handling while we are replacing the entire list of services
            // The busy session covers both the service control and the reconnection that follows,
            // and ends when the using block is left, even on failure.
            using (_notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                try
                {
                    await ControlServiceAsync(modes, token).ConfigureAwait(true);
                }
                finally
                {
                    // Reset in finally so that a failed or cancelled control never leaves status
                    // refreshes blocked. It also runs before the snapshot below, so that
                    // snapshot's status is applied.
                    _blockServiceStatusUpdates = false;
                }

                // Stopping, then starting the service will make its service messages appear running immediately,
                // so connecting should work on the first try.
                if (!skipConnect && modes.HasFlag(ServiceControlModes.Start))
                {
                    // The first attempt uses FastRequestTimeout and later ones RequestTimeout.
                    // Because isRestart is true, timeouts during the retries only count down and
                    // change no status.
                    var services = await RequestServiceSnapshotAsync(token, NumRetriesAfterRestart, true).ConfigureAwait(true);
                    UpdateServicesFromSnapshot(services);
                }
            }
        }

        /// <inheritdoc />
        public override void RevertChanges()
        {
            throw new NotImplementedException(); // Not applicable, return to previous menu instead
        }

        /// <summary>
        /// Route the busy message to chosen busy indicator.
        /// </summary>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <returns>The asynchronous task that has been enqueued to execute.</returns>
        public override async Task ShowComponentAsync(CancellationToken token)
        {
            // WaitAsync lets cancellation stop this wait without cancelling the load itself.
            if (_snapshotPollTask.IsNotCompleted)
            {
                await _snapshotPollTask.TaskCompleted.WaitAsync(token).ConfigureAwait(true);
            }

            // Waits so that polling does not overwrite the state a restart is producing.
            if (RestartAsyncCommand.Execution.IsNotCompleted)
            {
                await RestartAsyncCommand.Execution.TaskCompleted.WaitAsync(token).ConfigureAwait(true);
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Snapshots are requested only while the Windows service reports Running;
                    // otherwise the loop just waits and checks again.
                    var state = RefreshState();

                    if (state == WindowsServiceStatus.Running)
                    {
                        // The default retries of -1 keeps retrying on timeout until the token is
                        // cancelled.
                        var services = await RequestServiceSnapshotAsync(token).ConfigureAwait(true);
                        // A restart may have started while the request was outstanding; its
                        // snapshot would then be stale, so it is dropped.
                        if (RestartAsyncCommand.Execution.IsCompleted)
                        {
                            UpdateServicesFromSnapshot(services);
                        }
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    if (RestartAsyncCommand.Execution.IsCompleted)
                    {
                        RunningState = ComponentState.Bad;
                        RunningStatus = LocalizedStrings.Error;
                    }
                }

                if (RestartAsyncCommand.Execution.IsNotCompleted)
                {
                    // Waits a second time for a restart that began during this iteration before
                    // delaying.
                    await RestartAsyncCommand.Execution.TaskCompleted.WaitAsync(token).ConfigureAwait(true);
                }

                // Task.Delay throws on cancellation, so the loop normally ends through that
                // exception rather than through the while condition.
                await Task.Delay(SnapshotPollingDelay, token).ConfigureAwait(true);
            }
        }

        private async Task<IObservableList<ISkylineServiceComponentViewModel>> WaitAndLoadServicesAsync(CancellationToken token)
        {
            // Captured before connecting, because connection failures inside
            // RequestServiceSnapshotAsync can switch IsCheckingForIssues off. It is restored once
            // a snapshot arrives.
            var checkingForIssues = _troubleshooting.IsCheckingForIssues;

            // The connection is attempted only after waiting for the running state.
            await WaitForRunningAsync(token).ConfigureAwait(true);

            try
            {
                RunningStatus = LocalizedStrings.Connecting;
                var messageBus = await _connection.ConnectAsync(token).ConfigureAwait(true);
                if (messageBus == null)
                {
                    // Thrown inside the try so that the catch below records the connection issue
                    // like any other failure.
                    throw new InvalidOperationException("Expected to be connected to the message bus");
                }

                var services = await RequestServiceSnapshotAsync(token).ConfigureAwait(true);
                _troubleshooting.IsCheckingForIssues = checkingForIssues;

                UpdateServicesFromSnapshot(services);
            }
            catch
            {
                CreateOrUpdateStateIssue(connected: false);
                RunningState = ComponentState.Bad;
                RunningStatus = LocalizedStrings.Error;
                throw;
            }

            // Returns the live collection, so services added later by broadcasts or snapshots
            // appear in it.
            return _detailedServices.Values;
        }

        /// <summary>
        /// Returns true when any issue bookkeeping changed. Good clears the service from all three
        /// collections. Bad re-detects only when the service has no issue or its issue is closed.
        /// Every other state changes nothing and returns false.
        /// </summary>
        private bool CheckServiceForIssuesAfterStateChange(ISkylineServiceComponentViewModel serviceVM)
        {
            var issueUpdated = false;
            // existingIssue is true even for a closed issue, which the Bad branch treats as
            // absent.
            var existingIssue = _serviceIssues.TryGetValue(serviceVM.FullName, out var issue);

            if (serviceVM.State == ComponentState.Good)
            {
                issueUpdated = _servicesWithGenericIssue.Remove(serviceVM.FullName);
                issueUpdated |= _servicesPendingInvestigation.Remove(serviceVM.FullName);
                if (existingIssue)
                {
                    issue.Dispose();
                    _serviceIssues.Remove(serviceVM.FullName);
                    issueUpdated = true;
                }
            }
            else if (serviceVM.State == ComponentState.Bad)
            {
                // An open issue is kept as it is, so repeated Bad updates do not produce duplicate
                // issues.
                if (!existingIssue || issue.IsClosed)
                {
                    // Three outcomes: an issue was found (own entry), detection succeeded without
                    // an issue (pending investigation), or detection failed (generic set).
                    var detectedIssue = serviceVM.TryDetectIssue(_troubleshooting, out issue);
                    if (detectedIssue && issue != null)
                    {
                        issueUpdated = true;
                        _serviceIssues[serviceVM.FullName] = issue;
                        _servicesWithGenericIssue.Remove(serviceVM.FullName);
                        _servicesPendingInvestigation.Remove(serviceVM.FullName);
                    }
                    else
                    {
                        if (detectedIssue)
                        {
                            // Requires time to investigate issue, one must communicate with the service to generate an error message.
                            issueUpdated = _servicesWithGenericIssue.Remove(serviceVM.FullName);
                            issueUpdated |= _servicesPendingInvestigation.Add(serviceVM.FullName);
                        }
                        else
                        {
                            issueUpdated = _servicesWithGenericIssue.Add(serviceVM.FullName);
                            issueUpdated |= _servicesPendingInvestigation.Remove(serviceVM.FullName);
                        }

                        // A closed issue's entry is dropped so the service is counted only through
                        // the generic sets.
                        if (existingIssue)
                        {
                            issueUpdated = true;
                            _serviceIssues.Remove(serviceVM.FullName);
                        }
                    }
                }
            }
            return issueUpdated;
        }

        /// <summary>
        /// Chooses the shared issue's text: a disconnect takes priority over any counts, failing
        /// services give a count, and otherwise the shared issue is removed.
        /// </summary>
        private void CreateOrUpdateStateIssue(bool connected)
        {
            string issueDescription = null;
            if (!connected)
            {
                issueDescription = string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizedStrings.UnableToConnectToServiceError,
                    DisplayName);
                // Issue checking is switched off while the manager is unreachable;
                // WaitAndLoadServicesAsync restores the earlier value after a successful snapshot.
                _troubleshooting.IsCheckingForIssues = false;
            }
            else if (_servicesWithGenericIssue.Count > 0 || _servicesPendingInvestigation.Count > 0)
            {
                // Considers services that needs more time to be investigated and are grouped in a generic issue
                int numErrors = _servicesWithGenericIssue.Count + _servicesPendingInvestigation.Count;
                // For example, 2 generic and 1 pending give numErrors 3 and the formatted plural
                // text; exactly 1 uses the single-service text.
                issueDescription = numErrors == 1
                    ? LocalizedStrings.DetectedSingleServiceError
                    : string.Format(CultureInfo.CurrentCulture, LocalizedStrings.DetectedServiceErrors, numErrors);
            }

            if (issueDescription != null)
            {
                // Investigation is requested only when pending services exist and no request is
                // outstanding. This can also happen when the text is the disconnect message.
                var requestInvestigation = !_investigationRequested && _servicesPendingInvestigation.Count > 0;
                _investigationRequested |= requestInvestigation;

                // The existing issue is updated in place rather than replaced, and gets the
                // investigation callback only when one is newly requested.
                if (_genericServiceIssue != null)
                {
                    _genericServiceIssue.Description = issueDescription;
                    if (requestInvestigation)
                    {
                        _genericServiceIssue.RequestInvestigation(InvestigateServiceIssues);
                    }
                }
                else
                {
                    // The cast gives the conditional a delegate type, so a null callback creates
                    // an issue that needs no investigation.
                    _genericServiceIssue = _troubleshooting.CreateDetectedIssue(
                        this,
                        issueDescription,
                        requestInvestigation ? InvestigateServiceIssues : (InvestigateTroubleshootingIssueAsyncCallback)null);
                }
            }
            else if (_genericServiceIssue != null)
            {
                // With nothing to report, the shared issue is disposed and cleared, so the next
                // problem creates a fresh one.
                _genericServiceIssue.Dispose();
                _genericServiceIssue = null;
            }
        }

        private void HandleServiceStatusBroadcast(GenericMessage message)
        {
            // The message is converted on the calling thread. All collection and state changes run
            // through CheckBeginInvokeOnUI, which runs them at once on the UI thread or queues
            // them there.
            var update = message.ToServiceStatusBroadcast();
            DispatcherHelper.CheckBeginInvokeOnUI(
            () =>
            {
                var fullName = SkylineServiceComponentViewModel.GetFullServiceName(
                    update.ServiceName,
                    update.ServiceGroupName);

                var exists = Services.TryGetValue(fullName, out var service);
                if (!exists)
                {
                    // A service never seen before gets a view model from the factory and joins
                    // Services, and also _detailedServices if it has details.
                    service = _factory.CreateViewModel(
                        new SkylineService(update.ServiceName, update.ServiceGroupName));
                    Services.Add(fullName, service);
                    if (service.HasDetails)
                    {
                        _detailedServices.Add(fullName, service);
                    }
                }

                // Refresh the display
                var issueUpdated = false;

                // Broadcasts always have the service state, but creating this service module may have reset the state.
                if (service.ServiceState != update.ServiceState)
                {
                    var wasRunning = service.IsRunning;
                    service.ServiceState = update.ServiceState;
                    // The issue result is kept, but the branch below can force a refresh even when
                    // no issue changed.
                    issueUpdated = CheckServiceForIssuesAfterStateChange(service);

                    // A new service, or one whose running flag flipped, is moved into or out of
                    // NotRunningServices.
                    if (service.IsRunning != wasRunning || !exists)
                    {
                        issueUpdated = true;
                        if (service.IsRunning)
                        {
                            NotRunningServices.Remove(fullName);
                        }
                        else
                        {
                            NotRunningServices.Add(fullName, service);
                        }
                    }
                }

                // The status is refreshed only when something visible changed. The refresh itself
                // does nothing while ControlAsync blocks updates.
                if (issueUpdated)
                {
                    UpdateServicesRunningStatus();
                }
            });
        }

        /// <summary>
        /// Investigation callback passed to the shared issue. All pending services move into the
        /// generic set first, so they stay counted while detection awaits. Each one leaves that set
        /// once it gets its own issue.
        /// </summary>
        private async Task InvestigateServiceIssues(ITroubleshootingComponentViewModel troubleshooting, IDescriptiveHandle issue)
        {
            // The service list is taken before the pending set is cleared below.
            var services = _servicesPendingInvestigation.Select(name => Services[name]).ToList();

            // Cleared first so that a service becoming pending during the awaits can request a new
            // investigation.
            _investigationRequested = false;
            _servicesWithGenericIssue.UnionWith(_servicesPendingInvestigation);
            _servicesPendingInvestigation.Clear();

            foreach (var service in services)
            {
                // A service that already has an open issue is skipped and no longer counted
                // generically.
                if (_serviceIssues.TryGetValue(service.FullName, out var serviceIssue) && !serviceIssue.IsClosed)
                {
                    _servicesWithGenericIssue.Remove(service.FullName);
                    continue; // Don't generate duplicate issues for the same service
                }

                // Services are investigated one after another. A null result leaves the service in
                // the generic set.
                var newIssue = await service.DetectIssueAsync(troubleshooting).ConfigureAwait(true);
                if (newIssue != null)
                {
                    _serviceIssues[service.FullName] = newIssue;
                    _servicesWithGenericIssue.Remove(service.FullName);
                }
            }

            // The shared issue is refreshed here only if no service became pending during the
            // awaits.
            if (_servicesPendingInvestigation.Count == 0)
            {
                CreateOrUpdateStateIssue(connected: true);
            }
        }

        /// <summary>
        /// retries of -1 means unlimited, 0 means a single attempt, and a positive value is the
        /// number of extra attempts. Timeouts are caught and retried after PollingDelay; any other
        /// exception propagates to the caller.
        /// </summary>
        private async Task<List<ServiceInstanceBase>> RequestServiceSnapshotAsync(
            CancellationToken token,
            int retries = -1,
            bool isRestart = false)
        {
            // With retries 0 the only attempt gets the full RequestTimeout; otherwise the first
            // attempt is short and every later one uses RequestTimeout.
            var shortFirstRequest = retries != 0;
            var requestTimeout = shortFirstRequest ? FastRequestTimeout : RequestTimeout;

            while (true)
            {
                try
                {
                    var snapshotMessage = new SvcMgrGetServiceInfoSnapshotRequest();
                    return (await _connection.PublishSynchronousMessageAsync(
                            snapshotMessage,
                            r => r.ToSvcMgrGetServiceInfoSnapshotResponse(),
                            requestTimeout,
                            token).ConfigureAwait(true)).Services;
                }
                catch (TimeoutException)
                {
                    // Reached on a single-attempt call or when a finite count is used up, for
                    // example after the tenth retry following a restart.
                    if (retries == 0)
                    {
                        RunningState = ComponentState.Bad;
                        RunningStatus = LocalizedStrings.UnableToConnect;
                        CreateOrUpdateStateIssue(connected: false);

                        throw;
                    }
                    else if (retries != -1)
                    {
                        // Finite retries count down silently, without touching status or issues.
                        --retries;
                    }
                    else if (!isRestart)
                    {
                        // Status changes only when no restart is running; during a restart the
                        // loop waits for it and then retries.
                        if (RestartAsyncCommand.Execution.IsCompleted)
                        {
                            RunningState = ComponentState.Bad;
                            RunningStatus = LocalizedStrings.UnableToConnect;

                            // Don't open issues if the fast retry logic is being used.
                            if (!shortFirstRequest)
                            {
                                CreateOrUpdateStateIssue(connected: false);
                            }
                        }
                        else
                        {
                            await RestartAsyncCommand.Execution.TaskCompleted.WaitAsync(token).ConfigureAwait(true);
                        }
                    }

                    // Waits between attempts; cancellation during the wait ends the loop with an
                    // exception.
                    await Task.Delay(PollingDelay, token).ConfigureAwait(true);

                    // Only the first attempt may be short.
                    shortFirstRequest = false;
                    requestTimeout = RequestTimeout;
                }
            }
        }

        /// <summary>
        /// Merges a full snapshot into the lists. Services missing from the snapshot are not
        /// removed; they are marked NotInstalled and listed as not running.
        /// </summary>
        private void UpdateServicesFromSnapshot(List<ServiceInstanceBase> services)
        {
            var servicesToRemove = new HashSet<string>(Services.Keys);
            // Keyed by full name, so duplicate entries in the snapshot collapse to the last one.
            var snapshot = new Dictionary<string, ServiceInstanceBase>(services.Count);
            foreach (var service in services)
            {
                var fullName = SkylineServiceComponentViewModel.GetFullServiceName(
                    service.Name,
                    service.ServiceGroupName);
                snapshot[fullName] = service;
            }

            foreach (var serviceSnapshot in snapshot)
            {
                var serviceModel = serviceSnapshot.Value;

                // Whatever remains in servicesToRemove after this loop is absent from the
                // snapshot.
                servicesToRemove.Remove(serviceSnapshot.Key);
                var exists = Services.TryGetValue(serviceSnapshot.Key, out var serviceVM);
                if (!exists)
                {
                    // Version is set on the model before the factory builds the view model from
                    // it.
                    var service = new SkylineService(serviceModel.Name, serviceModel.ServiceGroupName)
                    {
                        Version = serviceModel.Version
                    };

                    serviceVM = _factory.CreateViewModel(service);
                    Services.Add(serviceSnapshot.Key, serviceVM);

                    if (serviceVM.HasDetails)
                    {
                        _detailedServices.Add(serviceSnapshot.Key, serviceVM);
                    }
                }

                // Issues are recomputed only on a state change. The result is ignored because
                // UpdateServicesRunningStatus below always refreshes the shared issue.
                if (serviceVM.ServiceState != serviceModel.ServiceState)
                {
                    serviceVM.ServiceState = serviceModel.ServiceState;
                    CheckServiceForIssuesAfterStateChange(serviceVM);
                }

                // Launch time and version are refreshed from every snapshot, whether or not the
                // state changed.
                serviceVM.LaunchTime = serviceModel.LaunchTime;
                serviceVM.Version = serviceModel.Version;

                if (serviceVM.IsRunning)
                {
                    NotRunningServices.Remove(serviceSnapshot.Key);
                }
                else if (!NotRunningServices.ContainsKey(serviceSnapshot.Key))
                {
                    NotRunningServices.Add(serviceSnapshot.Key, serviceVM);
                }
            }

            foreach (var remaining in servicesToRemove)
            {
                var serviceVM = Services[remaining];
                // Absent services are set to NotInstalled directly, without running issue
                // detection.
                serviceVM.ServiceState = ServiceState.NotInstalled;
                if (!NotRunningServices.ContainsKey(remaining))
                {
                    NotRunningServices.Add(remaining, serviceVM);
                }
            }

            // One refresh after all changes, skipped while ControlAsync blocks updates.
            UpdateServicesRunningStatus();
        }

        /// <summary>
        /// For example, with 8 services and 2 not running, the state becomes Bad and the status
        /// text is formatted with 6 and 8. The shared issue is then recomputed as connected.
        /// </summary>
        private void UpdateServicesRunningStatus()
        {
            if (_blockServiceStatusUpdates)
            {
                return;
            }

            // HasNotRunningServices is computed from NotRunningServices, so its change is
            // announced by hand.
            OnPropertyChanged(nameof(HasNotRunningServices));
            RunningState = NotRunningServices.Count == 0 ? ComponentState.Good : ComponentState.Bad;
            RunningStatus = string.Format(
                CultureInfo.CurrentCulture,
                LocalizedStrings.RunningServiceCount,
                Services.Count - NotRunningServices.Count,
                Services.Count);

            CreateOrUpdateStateIssue(connected: true);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only service view models that implement IDisposable are disposed.
                foreach (var service in Services.Values)
                {
                    (service as IDisposable)?.Dispose();
                }

                _genericServiceIssue?.Dispose();
                // Unregistered so that later broadcasts no longer reach this disposed instance.
                _connection.UnregisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcast);
            }

            base.Dispose(disposing);
        }
    }
}
