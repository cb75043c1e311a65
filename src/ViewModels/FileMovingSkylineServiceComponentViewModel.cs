/*
 * Presents the file moving service's destinations and the account it runs under, and tracks
 * whether any destination path is missing or on the network. Loading rebuilds the destination list
 * from the store's configurations. Each new path view model's property changes are wired back to
 * this component to keep the two flags current. Saving starts every destination save and the
 * account save together and completes when all finish; destinations with no edits return at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public sealed class FileMovingSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, IFileMovingSkylineServiceComponentViewModel
    {
        public static readonly string ServiceDescriptorFileName = "FileMoving.json";

        /// <summary>
        /// Each flag is true when at least one destination path has that state; the setters raise a
        /// change only when the value actually flips.
        /// </summary>
        private bool _hasMissingPath;
        private bool _hasNetworkPath;
        private readonly ObservableCollection<FileMovingDestinationViewModel> _destinations;
        private readonly FileMovingDestinationStore _store;
        private readonly UserAccountViewModel _userAccount;

        public FileMovingSkylineServiceComponentViewModel(SkylineService service, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _destinations = new ObservableCollection<FileMovingDestinationViewModel>();
            Destinations = _destinations;

            _store = new FileMovingDestinationStore();

            InvalidConfigurationIssueDescription = string.Format(LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            NetworkPathWarning = string.Format(LocalizedStrings.NetworkPathWarning, Name);
            _userAccount = new UserAccountViewModel(Name, ServiceDescriptorFileName);
            MonitorDataProvider(_userAccount);
        }

        public bool HasMissingPath
        {
            get { return _hasMissingPath; }
            private set
            {
                if (_hasMissingPath != value)
                {
                    _hasMissingPath = value;
                    OnPropertyChanged(@"HasMissingPath");
                }
            }
        }

        public bool HasNetworkPath
        {
            get { return _hasNetworkPath; }
            private set
            {
                if (_hasNetworkPath != value)
                {
                    _hasNetworkPath = value;
                    OnPropertyChanged(@"HasNetworkPath");
                }
            }
        }

        public string NetworkPathWarning { get; }

        public IReadOnlyList<IFileMovingDestinationViewModel> Destinations { get; }

        public override bool HasDetails => true;

        public IUserAccountViewModel UserAccount => _userAccount;

        protected override string InvalidConfigurationIssueDescription { get; }

        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);
        }

        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // ensure the account is saved
            _userAccount.ApplyChanges();
            return base.ApplyChangesAsync(restartScheduler);
        }

        protected override async System.Threading.Tasks.Task LoadConfigurationAsync(CancellationToken token)
        {
            // determine path status
            var hasMissing = false;
            var hasNetwork = false;

            // The list is emptied before loading, so a failed load leaves no destinations rather
            // than stale ones. A failed read fails the load, which the view shows and retries.
            _destinations.Clear();

            try
            {
                await _store.LoadAsync(token);
                await _userAccount.LoadConfigurationAsync(token);
            }
            catch (System.IO.IOException)
            {
                throw;
            }
            catch (System.Security.SecurityException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }

            foreach (var pair in _store.Configurations)
            {
                // Each destination is named by its key and given the configuration value from the
                // store's Configurations, which its path edits then write into.
                var vm = new FileMovingDestinationViewModel(pair.Key, pair.Value);
                // Subscribed before the flags are read, so later changes to missing or network
                // state update the component flags.
                vm.Path.PropertyChanged += PathPropertyChanged;
                MonitorDataProvider(vm.Path);
                _destinations.Add(vm);

                hasMissing |= vm.Path.IsMissing;
                hasNetwork |= vm.Path.IsNetworkPath;
            }

            HasMissingPath = hasMissing;
            HasNetworkPath = hasNetwork;
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            var destinationTasks = new List<Task>();
            // AddRange enumerates the Select at once, so every destination save has started before
            // the account save begins; none waits on another.
            destinationTasks.AddRange(_destinations.Select(vm => vm.SaveAsync(_store)));
            destinationTasks.Add(_userAccount.SaveConfigurationAsync(restartScheduler));
            // The returned task faults if any save fails, carrying every failure.
            return Task.WhenAll(destinationTasks);
        }

        private void PathPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from anything that is not a directory path view model are ignored.
            var pathViewModel = sender as IDirectoryPathViewModel;
            if (pathViewModel == null)
            {
                return;
            }

            if (e.PropertyName == @"IsMissing")
            {
                // Rechecks all destinations instead of trusting the sender, so the flag clears
                // only once none is missing; with two missing paths, fixing one leaves it true.
                HasMissingPath = pathViewModel.IsMissing || _destinations.Any(vm => vm.Path.IsMissing);
            }
            else if (e.PropertyName == @"IsNetworkPath")
            {
                // Same rescan, for network paths.
                HasNetworkPath = pathViewModel.IsNetworkPath || _destinations.Any(vm => vm.Path.IsNetworkPath);
            }
        }
    }
}
