using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Nito.Mvvm;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AsyncCommand;
using GalaSoft.MvvmLight.Command;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Collects issues reported by other components, runs their resolution searches one at a time,
    /// and offers to write a diagnostic report when no resolution remains.
    /// </summary>
    public sealed class TroubleshootingComponentViewModel : ComponentViewModel, ITroubleshootingComponentViewModel
    {
        private bool _checkingForIssues;
        private bool _findingResolutions;
        private readonly ObservableCollection<TroubleshootingIssue> _issues;
        private string _generatedReport;
        private LinkString _generatedReportMessage;
        private readonly IApplicationNotifier _notifier;
        private NotifyTask _investigationTask;
        private bool _noResolutions;
        private bool _showGenerateReport;
        /// <summary>
        /// FIFO of issues waiting for investigation; it is drained by a single
        /// InvestigateIssuesAsync loop at a time.
        /// </summary>
        private readonly Queue<KeyValuePair<TroubleshootingIssue, InvestigateTroubleshootingIssueAsyncCallback>>
            _pendingInvestigations;
        private readonly HashSet<ISystemReportSource> _reportSources;
        private SystemReportContents _reportContents;
        private readonly ITroubleshootingView _view;

        public IReadOnlyList<ITroubleshootingIssue> DetectedIssues { get; }

        public string GeneratedReportPath
        {
            get
            {
                return _generatedReport;
            }
            private set
            {
                if (_generatedReport != value)
                {
                    _generatedReport = value;
                    OnPropertyChanged(nameof(GeneratedReportPath));
                }
            }
        }

        public IAsyncCommand GenerateReportAsyncCommand { get; }

        public bool HasDetectedIssues
        {
            get { return _issues.Count > 0; }
        }

        public bool HasNoResolution
        {
            // Suppressed while the issue check is still running, so "no resolution" is not shown
            // before every issue has been reported.
            get { return _noResolutions && !_checkingForIssues; }
            private set
            {
                if (_noResolutions != value)
                {
                    _noResolutions = value;
                    OnPropertyChanged(nameof(HasNoResolution));

                    // Since we have no resolution and nothing to investigate,
                    // show the UI for generating a report.
                    if (HasNoResolution)
                    {
                        IsShowingGenerateReport = true;
                    }
                }
            }
        }
        public bool HasGeneratedReport
        {
            get { return _generatedReport != null; }
        }

        public bool IsFindingResolutions
        {
            get { return _findingResolutions; }
            private set
            {
                if (_findingResolutions != value)
                {
                    _findingResolutions = value;
                    OnPropertyChanged(nameof(IsFindingResolutions));
                }
            }
        }

        public bool IsCheckingForIssues
        {
            get { return _checkingForIssues; }
            set
            {
                if (_checkingForIssues != value)
                {
                    _checkingForIssues = value;
                    OnPropertyChanged(nameof(IsCheckingForIssues));
                    UpdateIssueStatus();

                    // We've completed looking for issues. Check if the list
                    // of issues is still empty and report that we encountered
                    // no issues if such is the case.
                    if (!_checkingForIssues && _noResolutions)
                    {
                        OnPropertyChanged(nameof(HasNoResolution));

                        // Since we have no resolution and nothing to investigate,
                        // show the UI for generating a report.
                        IsShowingGenerateReport = true;
                    }
                }
            }
        }

        public bool IsShowingGenerateReport
        {
            get { return _showGenerateReport; }
            set
            {
                if (_showGenerateReport != value)
                {
                    _showGenerateReport = value;
                    OnPropertyChanged(nameof(IsShowingGenerateReport));
                }
            }
        }

        public LinkString ReportGeneratedMessage
        {
            get { return _generatedReportMessage; }
            private set
            {
                if (_generatedReportMessage != value)
                {
                    _generatedReportMessage = value;
                    OnPropertyChanged(nameof(ReportGeneratedMessage));
                }
            }
        }

        public bool ShouldIncludeLogs
        {
            get { return _reportContents.HasFlag(SystemReportContents.Logs); }
            set
            {
                if (AddOrRemoveReportContents(value, SystemReportContents.Logs))
                {
                    OnPropertyChanged(nameof(ShouldIncludeLogs));
                }
            }
        }
        public bool ShouldIncludeStatus
        {
            get { return _reportContents.HasFlag(SystemReportContents.ServiceStatus); }
            set
            {
                if (AddOrRemoveReportContents(value, SystemReportContents.ServiceStatus))
                {
                    OnPropertyChanged(nameof(ShouldIncludeStatus));
                }
            }
        }

        public TroubleshootingComponentViewModel(IApplicationNotifier notifier,
            ITroubleshootingView view)
            : base(LocalizedStrings.Troubleshooting, true)
        {
            // Starts in the checking state, so State stays None until issues are reported or the
            // check ends.
            _checkingForIssues = true;
            _notifier = notifier;
            _investigationTask = NotifyTask.CompletedTask;
            _pendingInvestigations = new Queue<KeyValuePair<TroubleshootingIssue,
                InvestigateTroubleshootingIssueAsyncCallback>>();
            _reportContents = SystemReportContents.Default;
            _reportSources = new HashSet<ISystemReportSource>();
            _view = view;

            _issues = new ObservableCollection<TroubleshootingIssue>();
            DetectedIssues = new ReadOnlyObservableCollection<TroubleshootingIssue>(_issues);

            Status = LocalizedStrings.CheckingForIssues;

            GenerateReportAsyncCommand = new AsyncRelayCommand(GenerateReportAsync,
                () => !_notifier.IsBusy && _reportContents != SystemReportContents.None);
        }

        /// <summary>
        /// Adds/removes the specified content type from the report depending on the current state.
        /// </summary>
        /// <param name="add">Whether the content should be added rather than removed.</param>
        /// <param name="content">The content type to add or remove.</param>
        /// <returns>Whether report contents have been changed</returns>
        private bool AddOrRemoveReportContents(bool add, SystemReportContents content)
        {
            // Sets or clears only the given flag; for example, Logs|ServiceStatus minus Logs
            // leaves ServiceStatus.
            var newContents = add ? _reportContents | content : _reportContents & ~content;
            if (_reportContents != newContents)
            {
                _reportContents = newContents;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets this component as contributing to the diagnostic report
        /// associated with this troubleshooting component.
        /// </summary>
        /// <param name="source">The component that will contribute to the report.</param>
        /// <returns>Whether the component is a new report source.</returns>
        public bool AddReportSource(ISystemReportSource source)
        {
            return _reportSources.Add(source);
        }

        /// <summary>
        /// Applies any changes made to this object's configurable properties
        /// upon reconfiguring or reenabling its service.
        /// </summary>
        /// <remarks>
        /// This method is not valid for use with this type of component.
        /// </remarks>
        /// <param name="restartScheduler">
        /// Unused.
        /// </param>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Returned as a faulted task rather than thrown, so the failure surfaces only when the
            // task is awaited.
            return Task.FromException(new NotImplementedException());
        }

        /// <summary>
        /// Creates a new troubleshooting issue.
        /// </summary>
        /// <param name="owner">
        /// The component view model that is affected by this issue.
        /// </param>
        /// <param name="description">
        /// The human-readable description of what is wrong.
        /// </param>
        public ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description)
        {
            return CreateDetectedIssue(owner, description, null);
        }

        /// <summary>
        /// Creates a new troubleshooting issue.
        /// </summary>
        /// <param name="owner">
        /// The component view model that is affected by this issue.
        /// </param>
        /// <param name="description">
        /// The human-readable description of what is wrong.
        /// </param>
        /// <param name="investigation">
        /// A handler to search for resolutions to the issue.
        /// </param>
        public ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description,
            InvestigateTroubleshootingIssueAsyncCallback investigation)
        {
            var entry = new TroubleshootingIssue(this, owner, description);
            _issues.Add(entry);
            UpdateIssueStatus();

            // Rather than attempting to find a resolution manually, add the
            // issue to a list of pending-investigations for display in the UI.
            if (investigation != null)
            {
                RequestInvestigation(entry, investigation);
            }
            else
            {
                // An issue with no investigation handler immediately counts as having no
                // resolution.
                HasNoResolution = true;
            }

            // For UI responsiveness, raise this event once we've successfully
            // added an item. That will trigger the UI-visible state changes.
            if (_issues.Count == 1)
            {
                OnPropertyChanged(nameof(HasDetectedIssues));
            }

            return entry;
        }

        public override void RevertChanges()
        {
            throw new NotImplementedException();
        }

        private async Task GenerateReportAsync()
        {
            // Prompt the user for where they want to save the report.
            var path = _view.ShowGenerateReportPrompt();
            // A null path means the save prompt was cancelled, so nothing changes.
            if (path == null)
            {
                return;
            }

            // Clears the previous report state first, so a failure part-way through does not leave
            // an old link visible.
            GeneratedReportPath = null;
            OnPropertyChanged(nameof(HasGeneratedReport));

            // Generate the report. The status bar will update automatically to
            // show what we're doing.
            var report = new SystemReport(_reportContents);
            using (var busyHandle = _notifier.BeginBusySession(LocalizedStrings.GatheringReportInformation))
            {
                // Sources run one after another against the same report object, with no
                // cancellation.
                foreach (var source in _reportSources)
                {                    
                    await source.PrepareReportAsync(report, CancellationToken.None);
                }
                busyHandle.Description = LocalizedStrings.WritingReport;
                await report.GenerateReportAsync(path, CancellationToken.None);
            }

            // All done generating a report, so update the status and provide
            // further information to the user.
            GeneratedReportPath = path;
            ReportGeneratedMessage = LinkString.Format(LocalizedStrings.ReportGenerated, Path.GetFileName(path));
            OnPropertyChanged(nameof(HasGeneratedReport));
        }

        private async Task InvestigateIssuesAsync()
        {
            IsFindingResolutions = true;
            // Yields so that RequestInvestigation can return and store this task before the loop
            // starts running callbacks.
            await Task.Yield();

            // Remain busy investigating the detected issues until we run out.
            while (_pendingInvestigations.Count > 0)
            {
                var pending = _pendingInvestigations.Dequeue();
                // Issues that were disposed while they were queued are skipped.
                if (!pending.Key.IsClosed)
                {
                    await pending.Value(this, pending.Key);
                }
            }

            IsFindingResolutions = false;
            HasNoResolution = _issues.Count > 0;
        }

        private void RemoveDetectedIssue(TroubleshootingIssue issue)
        {
            if (_issues.Remove(issue))
            {
                UpdateIssueStatus();

                // For UI responsiveness, raise this event once we've
                // successfully removed all items. That will trigger a UI
                // state change that hides the items from the UI.
                if (_issues.Count == 0)
                {
                    OnPropertyChanged(nameof(HasDetectedIssues));
                    // With no issues left, the no-resolution state is reset so that a later issue
                    // can show it again.
                    HasNoResolution = false;
                }
            }
        }

        private void RequestInvestigation(TroubleshootingIssue issue,
            InvestigateTroubleshootingIssueAsyncCallback callback)
        {
            _pendingInvestigations.Enqueue(new KeyValuePair<TroubleshootingIssue,
                InvestigateTroubleshootingIssueAsyncCallback>(issue, callback));

            // Starts a new drain loop only when none is running; otherwise the running loop
            // handles the newly enqueued item.
            if (_investigationTask.IsCompleted)
            {
                _investigationTask = NotifyTask.Create(InvestigateIssuesAsync);
            }
        }

        /// <summary>
        /// State priority: any issue gives Bad, otherwise None while still checking, otherwise
        /// Good.
        /// </summary>
        private void UpdateIssueStatus()
        {
            if (_issues.Count > 0)
            {
                State = ComponentState.Bad;
            }
            else if (_checkingForIssues)
            {
                State = ComponentState.None;
            }
            else
            {
                State = ComponentState.Good;
            }

            if (_checkingForIssues)
            {
                Status = string.Format(LocalizedStrings.CheckingForIssuesDetected, _issues.Count);
            }
            else
            {
                Status = _issues.Count == 1
                    ? LocalizedStrings.DetectedSingleIssue
                    : string.Format(LocalizedStrings.DetectedIssueCount, _issues.Count);
            }
        }

        /// <summary>
        /// Provides the data corresponding to a specific troubleshooting
        /// issue within a <see cref="ITroubleshootingComponentViewModel"/>.
        /// </summary>
        private class TroubleshootingIssue : ViewModel, ITroubleshootingIssue
        {
            private string _description;
            private readonly IComponentViewModel _owner;
            private readonly TroubleshootingComponentViewModel _vm;

            public TroubleshootingIssue(TroubleshootingComponentViewModel vm, IComponentViewModel owner,
                string description)
            {
                _description = description;
                _owner = owner;
                _vm = vm;

                ShowComponentCommand = new RelayCommand(() => { _vm._notifier.RequestAttention(_owner); });
            }

            public string Description
            {
                get { return _description; }
                set
                {
                    if (_description != value)
                    {
                        _description = value;
                        OnPropertyChanged(nameof(Description));
                    }
                }
            }

            public ICommand ShowComponentCommand { get; }

            public bool IsClosed { get; private set; }

            /// <summary>
            /// Releases the resources consumed by this object.
            /// </summary>
            /// <remarks>
            /// Disposing this object effectively removes the issue from its
            /// parent component, and all troubleshooting operations associated
            /// with this issue will be forfeit.
            /// </remarks>
            public void Dispose()
            {
                // Makes Dispose idempotent, so a second call does not remove the issue or update
                // the status again.
                if (IsClosed)
                {
                    return;
                }

                _vm.RemoveDetectedIssue(this);
                IsClosed = true;
            }

            public void RequestInvestigation(InvestigateTroubleshootingIssueAsyncCallback callback)
            {
                _vm.RequestInvestigation(this, callback);
            }
        }
    }
}
