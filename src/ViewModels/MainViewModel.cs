/*
 * Coordinates the configurator's main window: the component list, the detail pane, the busy and
 * apply-issue status, and applying or reverting changes. The constructor builds the
 * troubleshooting, message bus, service manager and web server components. It then starts
 * LoadAsync, which appends components to a CompositeCollection step by step and can resume from
 * the step it stopped at. Busy sessions and apply issues are handles on two stacks: the newest
 * open handle supplies the shown text, and disposing the top handle also pops any closed handles
 * beneath it. Changing DetailComponent cancels the previous component's ShowComponentAsync and
 * waits for it before starting the new one. Applying pauses that display and the load, performs
 * restarts, and then resumes both.
 */
using AsyncCommand;
using GalaSoft.MvvmLight.CommandWpf;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Nito.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public sealed class MainViewModel : ViewModel, IApplicationNotifier, IMainViewModel, IDisposable
    {
        public IAsyncCommand ApplyChangesAsyncCommand { get; }

        /// <summary>
        /// The top handle is always open, because closing the top handle pops it, so this is the
        /// newest unresolved issue.
        /// </summary>
        public string ApplyIssue => _issues.Count > 0 ? _issues.Peek().Description : null;

        public string BusyText => _busyHandles.Count > 0 ? _busyHandles.Peek().Description : null;

        public INotifyCollectionChanged Components => _componentCollection;

        /// <summary>
        /// Each real change recomputes the detected-issues message and clears the resolved notice.
        /// It then starts showing the new component, unless a switch is already waiting for the old
        /// display to cancel; that pending switch shows whatever DetailComponent is when it
        /// resumes.
        /// </summary>
        public IComponentViewModel DetailComponent
        {
            get { return _detailComponent; }
            set
            {
                // Deselecting the list's entry sets null; the current detail stays.
                if (_detailComponent != value && value != null)
                {
                    var oldDetailComponent = _detailComponent;
                    _detailComponent = value;
                    OnPropertyChanged("DetailComponent");
                    // ShowDetectedIssues depends on whether the troubleshooter is displayed, so it
                    // only changes when entering or leaving it.
                    if (oldDetailComponent == _troubleshooting || value == _troubleshooting)
                    {
                        OnPropertyChanged("ShowDetectedIssues");
                    }

                    HasResolvedIssues = false;
                    // Example: with 3 detected issues the message is formatted with the count 3. A
                    // single issue uses its own message with no count, and zero clears the
                    // message.
                    switch (_troubleshooting.DetectedIssues.Count)
                    {
                        case 0:
                            DetectedIssuesString = null;
                            HasDetectedIssues = false;
                            break;

                        case 1:
                            DetectedIssuesString = new LinkString(LocalizedStrings.TroubleshootSingleIssueMessage);
                            HasDetectedIssues = true;
                            break;

                        default:
                            DetectedIssuesString = LinkString.Format(
                                LocalizedStrings.TroubleshootDetectedIssuesMessage,
                                _troubleshooting.DetectedIssues.Count);
                            HasDetectedIssues = true;
                            break;
                    }

                    if (!_switchingComponent)
                    {
                        SwitchDetailComponentAsync();
                    }
                }
            }
        }

        public bool HasApplyIssues => _issues.Count > 0;

        public bool HasChangesToApply => _modifiedComponents.Count > 0;

        public bool HasDetectedIssues
        {
            get { return _hasDetectedIssues; }
            private set
            {
                if (_hasDetectedIssues != value)
                {
                    _hasDetectedIssues = value;
                    OnPropertyChanged("HasDetectedIssues");
                    // While the troubleshooter is displayed, ShowDetectedIssues is false whatever
                    // this flag is, so no notification is needed.
                    if (_detailComponent != _troubleshooting)
                    {
                        OnPropertyChanged("ShowDetectedIssues");
                    }
                }
            }
        }

        public bool HasResolvedIssues
        {
            get { return _hasResolvedIssues; }
            private set
            {
                if (_hasResolvedIssues != value)
                {
                    _hasResolvedIssues = value;
                    OnPropertyChanged("HasResolvedIssues");
                    if (_detailComponent != _troubleshooting)
                    {
                        OnPropertyChanged("ShowDetectedIssues");
                    }
                }
            }
        }

        public bool IsBusy => _busyHandles.Count > 0;

        public ICommand RevertChangesCommand { get; }

        public ICommand ShowOwnerForApplyIssueCommand { get; }

        public bool ShowStatus
        {
            get { return _showStatus; }
            private set
            {
                if (_showStatus != value)
                {
                    _showStatus = value;
                    OnPropertyChanged("ShowStatus");
                }
            }
        }

        public bool ShowDetectedIssues
        {
            get
            {
                return (_hasDetectedIssues || _hasResolvedIssues) && _detailComponent != _troubleshooting;
            }
        }

        public LinkString DetectedIssuesString
        {
            get { return _detectedIssuesDescription; }
            private set
            {
                if (_detectedIssuesDescription != value)
                {
                    _detectedIssuesDescription = value;
                    OnPropertyChanged("DetectedIssuesString");
                }
            }
        }

        public ICommand ShowDetectedIssuesCommand { get; }

        /// <summary>
        /// The caller must dispose the returned handle to end the session. The newest description
        /// is the one shown, and only the first open session raises IsBusy and shows the status.
        /// </summary>
        public IDescriptiveHandle BeginBusySession(string description)
        {
            var result = new BusyHandle(this, description);
            _busyHandles.Push(result);
            OnPropertyChanged("BusyText");
            if (_busyHandles.Count == 1)
            {
                OnPropertyChanged("IsBusy");
                ShowStatus = true;
            }

            return result;
        }

        /// <summary>
        /// The owner is also marked as modified, so it takes part in the next apply or revert.
        /// </summary>
        public IDescriptiveHandle CreateApplyIssue(IComponentViewModel owner, string description)
        {
            var result = new ApplyIssueHandle(this, owner, description);
            _issues.Push(result);
            NotifyComponentChanged(owner);
            OnPropertyChanged("ApplyIssue");
            if (_issues.Count == 1)
            {
                OnPropertyChanged("HasApplyIssues");
            }

            return result;
        }

        /// <summary>
        /// The short text wraps the same issue handle, so disposing the wrapper's handle still
        /// resolves the issue.
        /// </summary>
        public DescriptiveHandleWithShortText CreateApplyIssueWithShortText(IComponentViewModel owner, string description, string shortText)
        {
            return new DescriptiveHandleWithShortText(CreateApplyIssue(owner, description), shortText);
        }

        public void NotifyComponentChanged(IComponentViewModel component)
        {
            // HashSet.Add returns false for a duplicate, so the notifications fire only when the
            // set goes from empty to one component.
            if (_modifiedComponents.Add(component) && _modifiedComponents.Count == 1)
            {
                OnPropertyChanged("HasChangesToApply");
                ShowStatus = true;
            }
        }

        public void RequestAttention(IComponentViewModel component)
        {
            DetailComponent = component;
        }

        public MainViewModel(IViewServices view)
        {
            // The troubleshooter is built first because the other components take it as a
            // constructor argument.
            var troubleshootComponent = new TroubleshootingComponentViewModel(this, view.Troubleshooting);
            troubleshootComponent.PropertyChanged += TroubleshootingPropertyChanged;
            _troubleshooting = troubleshootComponent;

            _busyHandles = new Stack<BusyHandle>();
            _connection = new MessageBusConnection();
            // The list starts with only the troubleshooter; LoadAsync appends the rest.
            _componentCollection = new CompositeCollection { _troubleshooting };
            // A completed task lets the first SwitchDetailComponentAsync start at once without
            // waiting.
            _detailComponentTask = NotifyTask.CompletedTask;
            _issues = new Stack<ApplyIssueHandle>();
            _modifiedComponents = new HashSet<IComponentViewModel>();
            _registryLogs = new RegistryLogSource();
            _rabbitComponent = new RabbitMQComponentViewModel(_connection, this, _troubleshooting);
            _serviceManager = new ServiceManagerComponentViewModel(_connection, this, _troubleshooting);
            _webServer = new WebServerComponentViewModel(this, view);
            _restartManager = new RestartManager(_rabbitComponent, _serviceManager, _webServer);

            // Apply is allowed only when no apply issue is open and no busy session is running.
            // Revert needs only the second of these.
            ApplyChangesAsyncCommand = new AsyncRelayCommand(ApplyChangesAsync, () => !HasApplyIssues && !IsBusy);
            RevertChangesCommand = new RelayCommand(RevertChanges, () => !IsBusy);
            ShowDetectedIssuesCommand = new RelayCommand(ShowTroubleshooter);
            ShowOwnerForApplyIssueCommand = new RelayCommand(ShowOwnerForApplyIssue);

            _troubleshooting.AddReportSource(_registryLogs);
            _troubleshooting.AddReportSource(_rabbitComponent);
            _troubleshooting.AddReportSource(_webServer);
            _troubleshooting.AddReportSource(_serviceManager);
            // This runs after the troubleshooter and the commands exist, because the setter reads
            // the troubleshooter and SwitchDetailComponentAsync reads the apply command.
            DetailComponent = _troubleshooting;

            _loadCancellationSource = new CancellationTokenSource();
            // Loading starts last, once every component and report source is in place.
            _loadTask = NotifyTask.Create(LoadAsync());
        }

        /// <summary>
        /// Shared logic for handles that live on a stack of their own type. The type parameter lets
        /// Dispose compare the stack's top with this handle.
        /// </summary>
        private abstract class DescriptiveHandle<T> : IDescriptiveHandle where T : DescriptiveHandle<T>
        {
            public string Description
            {
                get { return _description; }
                set
                {
                    if (_description != value)
                    {
                        _description = value;
                        OnTextChanged();
                    }
                }
            }

            public bool IsClosed { get; private set; }

            /// <summary>
            /// Closing a handle that is not on top only marks it; it is popped later, when every
            /// handle above it has closed. Example: with A, B, C on the stack and C on top,
            /// disposing B pops nothing; then disposing C pops C and B and leaves A on top.
            /// </summary>
            public void Dispose()
            {
                if (IsClosed)
                {
                    return;
                }

                IsClosed = true;
                // RevertChanges can clear the issue stack, so a handle may no longer be on it, and
                // the count check keeps Peek off an empty stack.
                if (_stack.Count > 0 && _stack.Peek() == this)
                {
                    do
                    {
                        _stack.Pop();
                    } while (_stack.Count > 0 && _stack.Peek().IsClosed);

                    // The text notification comes after popping, so bindings read the new top's
                    // description, or null.
                    OnTextChanged();
                    if (_stack.Count == 0)
                    {
                        OnStackEmpty();
                    }
                }
            }

            protected DescriptiveHandle(Stack<T> stack, string description)
            {
                _stack = stack;
                _description = description;
            }

            protected abstract void OnStackEmpty();

            protected abstract void OnTextChanged();

            private string _description;
            private readonly Stack<T> _stack;
        }

        private class ApplyIssueHandle : DescriptiveHandle<ApplyIssueHandle>
        {
            public IComponentViewModel Owner { get; }

            /// <summary>
            /// The owner is kept so ShowOwnerForApplyIssue can navigate to the component that
            /// raised the issue.
            /// </summary>
            public ApplyIssueHandle(MainViewModel vm, IComponentViewModel owner, string description) : base(vm._issues, description)
            {
                _vm = vm;
                Owner = owner;
            }

            protected override void OnStackEmpty()
            {
                _vm.OnPropertyChanged("HasApplyIssues");
                _vm.ShowOrHideStatusAsNeeded();
            }

            protected override void OnTextChanged()
            {
                _vm.OnPropertyChanged("ApplyIssue");
            }

            private readonly MainViewModel _vm;
        }

        private class BusyHandle : DescriptiveHandle<BusyHandle>
        {
            public BusyHandle(MainViewModel vm, string description) : base(vm._busyHandles, description)
            {
                _vm = vm;
            }

            protected override void OnStackEmpty()
            {
                _vm.OnPropertyChanged("IsBusy");
                _vm.ShowOrHideStatusAsNeeded();
            }

            protected override void OnTextChanged()
            {
                _vm.OnPropertyChanged("BusyText");
            }

            private readonly MainViewModel _vm;
        }

        /// <summary>
        /// The whole apply runs in one busy session, which disables both commands until it ends.
        /// </summary>
        private async Task ApplyChangesAsync()
        {
            using (var busyHandle = BeginBusySession(LocalizedStrings.ApplyBusyText))
            {
                // The reset happens before the components apply, because each component schedules
                // its restarts on this same manager during its apply.
                _restartManager.ResetScheduledRestarts();
                // Modified components apply concurrently. If one throws, the rethrown exception
                // ends the busy session, skips the restarts and leaves the modified set unchanged.
                await Task.WhenAll(_modifiedComponents.Select(c => c.ApplyChangesAsync(_restartManager)));
                // A running detail display is cancelled and awaited. The switch does not start a
                // new display here because the apply command is still executing.
                if (_detailComponentTask.IsNotCompleted)
                {
                    if (!_switchingComponent)
                    {
                        SwitchDetailComponentAsync();
                    }

                    await _detailComponentTask.TaskCompleted;
                }

                // A running load is cancelled before the restarts. Its step counter advanced only
                // for finished steps, so the reload below resumes at the interrupted step.
                var stillLoading = _loadTask.IsNotCompleted;
                if (stillLoading)
                {
                    _loadCancellationSource.Cancel();
                    await _loadTask.TaskCompleted;
                }

                // Changing the description raises BusyText through the handle, so the status text
                // moves to the restart phase.
                busyHandle.Description = LocalizedStrings.RestartBusyText;
                try
                {
                    await _restartManager.PerformScheduledRestartsAsync();
                }
                catch (TimeoutException)
                {
                    stillLoading = true;
                    _loadStep = 0;
                    _componentCollection.Clear();
                    _componentCollection.Add(_troubleshooting);
                    DetailComponent = _troubleshooting;
                }

                // The modified set is cleared whether or not the restarts timed out.
                _modifiedComponents.Clear();
                OnPropertyChanged("HasChangesToApply");
                if (stillLoading)
                {
                    _loadTask = NotifyTask.Create(LoadAsync());
                }
            }

            // This is forced because the apply command's execution has not finished yet, which
            // would otherwise stop the new display from starting.
            SwitchDetailComponentAsync(true);
        }

        /// <summary>
        /// Each loop pass runs the step named by _loadStep and then advances it. A cancelled or
        /// failed step leaves the counter in place, so a later call repeats only that step and the
        /// ones after it.
        /// </summary>
        private async Task LoadAsync()
        {
            // A cancelled source cannot be reset, so it is replaced to give the resumed load
            // tokens that are not already cancelled.
            if (_loadCancellationSource.IsCancellationRequested)
            {
                _loadCancellationSource.Dispose();
                _loadCancellationSource = new CancellationTokenSource();
            }
            try
            {
                _troubleshooting.IsCheckingForIssues = true;
                while (true)
                {
                    switch (_loadStep)
                    {
                        case 0:
                            _componentCollection.Add(_rabbitComponent);
                            if (_webServer.IsInstalled)
                            {
                                _componentCollection.Add(_webServer);
                            }

                            break;

                        case 1:
                            // The connection and the web server check run concurrently. The
                            // service manager is added only after both have finished.
                            var connectTask = _rabbitComponent.ConnectAsync(_loadCancellationSource.Token);
                            await (_webServer.IsInstalled
                                ? Task.WhenAll(
                                    connectTask,
                                    _webServer.CheckStatusAsync(_loadCancellationSource.Token))
                                : connectTask);
                            _componentCollection.Add(_serviceManager);
                            break;

                        case 2:
                            var services = await _serviceManager.LoadServicesAsync(_loadCancellationSource.Token);
                            // Wrapping the services in a CollectionContainer makes the
                            // CompositeCollection list each service as its own entry.
                            _componentCollection.Add(new CollectionContainer { Collection = services });
                            break;

                        // Once all steps are done, _loadStep stays past the last step.
                        default:
                            return;
                    }

                    ++_loadStep;
                }
            }
            finally
            {
                // The flag is cleared even when the load is cancelled or throws.
                _troubleshooting.IsCheckingForIssues = false;
            }
        }

        private void RevertChanges()
        {
            foreach (var component in _modifiedComponents)
            {
                component.RevertChanges();
            }

            // The issue stack is emptied without disposing the handles. Their later Dispose calls
            // find them off the top and do nothing to the stack.
            _issues.Clear();
            OnPropertyChanged("HasApplyIssues");
            _modifiedComponents.Clear();
            OnPropertyChanged("HasChangesToApply");
            // The status hides unless a busy session is still open.
            ShowOrHideStatusAsNeeded();
            if (!_switchingComponent)
            {
                // The current detail component's display is restarted after its values have been
                // reverted.
                SwitchDetailComponentAsync();
            }
        }

        private void ShowTroubleshooter()
        {
            DetailComponent = _troubleshooting;
        }

        private void ShowOrHideStatusAsNeeded()
        {
            ShowStatus = IsBusy || HasChangesToApply || HasApplyIssues;
        }

        private void ShowOwnerForApplyIssue()
        {
            // With no open issue there is no owner to show.
            if (_issues.Count == 0)
            {
                return;
            }

            DetailComponent = _issues.Peek().Owner;
        }

        /// <summary>
        /// The flag tells other callers that a switch is already waiting, so they do not start a
        /// second one. After the wait, the component in DetailComponent at that moment is shown,
        /// unless an apply is running and the switch is not forced.
        /// </summary>
        private async void SwitchDetailComponentAsync(bool forceSwitch = false)
        {
            if (_detailComponentTask.IsNotCompleted)
            {
                _detailComponentCancellationSource.Cancel();
                _switchingComponent = true;
                await _detailComponentTask.TaskCompleted;
                _switchingComponent = false;
            }

            if (forceSwitch || !ApplyChangesAsyncCommand.Execution.IsNotCompleted)
            {
                // The source is created on first use, and a cancelled one is replaced because
                // cancellation cannot be undone.
                if (_detailComponentCancellationSource == null)
                {
                    _detailComponentCancellationSource = new CancellationTokenSource();
                }
                else if (_detailComponentCancellationSource.IsCancellationRequested)
                {
                    _detailComponentCancellationSource.Dispose();
                    _detailComponentCancellationSource = new CancellationTokenSource();
                }

                _detailComponentTask = NotifyTask.Create(_detailComponent.ShowComponentAsync(_detailComponentCancellationSource.Token));
            }
        }

        private void TroubleshootingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the troubleshooter reports that its issues are gone while they are still shown
            // here, the notice turns from detected to resolved. Setting resolved first keeps
            // ShowDetectedIssues from briefly turning false.
            if (e.PropertyName == "HasDetectedIssues" && !_troubleshooting.HasDetectedIssues && _hasDetectedIssues)
            {
                HasResolvedIssues = true;
                HasDetectedIssues = false;
            }
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _loadCancellationSource.Dispose();
                    _rabbitComponent.Dispose();
                    _serviceManager.Dispose();
                    _webServer.Dispose();
                    // Any list entry that implements IDisposable is disposed here, including any
                    // disposable items the load added.
                    foreach (var c in _componentCollection)
                    {
                        (c as IDisposable)?.Dispose();
                    }
                    // The connection is disposed after the components built on it.
                    _connection.Dispose();
                    _detailComponentCancellationSource?.Dispose();
                    _registryLogs.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private readonly Stack<BusyHandle> _busyHandles;
        private readonly MessageBusConnection _connection;
        private readonly CompositeCollection _componentCollection;
        private IComponentViewModel _detailComponent;
        private CancellationTokenSource _detailComponentCancellationSource;
        private NotifyTask _detailComponentTask;
        private LinkString _detectedIssuesDescription;
        private bool _disposed;
        private readonly Stack<ApplyIssueHandle> _issues;
        private readonly HashSet<IComponentViewModel> _modifiedComponents;
        private readonly RegistryLogSource _registryLogs;
        private readonly RabbitMQComponentViewModel _rabbitComponent;
        private readonly ServiceManagerComponentViewModel _serviceManager;
        private readonly RestartManager _restartManager;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;
        private readonly WebServerComponentViewModel _webServer;
        private bool _hasDetectedIssues;
        private bool _hasResolvedIssues;
        private CancellationTokenSource _loadCancellationSource;
        /// <summary>
        /// Index of the next load step. Steps 0 to 2 add components, and 3 or more means loading is
        /// done.
        /// </summary>
        private int _loadStep;
        private NotifyTask _loadTask;
        private bool _showStatus;
        /// <summary>
        /// Set while SwitchDetailComponentAsync waits for a cancelled display to finish.
        /// </summary>
        private bool _switchingComponent;
    }
}
