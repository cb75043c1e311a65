/*
 * Wraps one file moving destination in a directory path view model seeded from the destination's
 * configuration. Edits to the path are copied back into that same configuration object and flagged
 * as unsaved. SaveAsync asks the store to save the destination by its name only when something
 * changed.
 */
using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public sealed class FileMovingDestinationViewModel : ViewModel, IFileMovingDestinationViewModel
    {
        private bool _changed;
        private readonly string _name;
        private readonly DirectoryPathViewModel _path;
        private readonly FileMovingRootDestinationPathConfiguration _config;

        public FileMovingDestinationViewModel(string name, FileMovingRootDestinationPathConfiguration config)
        {
            _name = name;
            _config = config;
            // An empty or null configured display name falls back to the destination key.
            DisplayName = string.IsNullOrEmpty(_config.DisplayName) ? name : _config.DisplayName;
            var description = string.Format(LocalizedStrings.RootPathForDestination, DisplayName);
            _path = new DirectoryPathViewModel("FileMoving", description, LocalizedStrings.FileMovingRootDestinationPathBrowseTitle, false);
            _path.LoadPath(_config.Path, false);
            _path.ValueChanged += PathChanged;
        }

        public string DisplayName { get; }

        public IDirectoryPathViewModel Path => _path;

        public async Task SaveAsync(FileMovingDestinationStore store)
        {
            if (!_changed)
            {
                return;
            }

            try
            {
                await store.SaveAsync(_name);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.FileMovingUnableToSavePathError, _name, e.Message), e);
            }

            // Reached only after a successful store save, so a failed save keeps the flag set and
            // the next save tries again.
            _changed = false;
        }

        private void PathChanged(object sender, EventArgs e)
        {
            // Writes straight into the configuration object given to the constructor, before any
            // save.
            _config.Path = _path.Value;
            _changed = true;
        }
    }
}
