using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using System.IO;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Provides a mechanism for handling directory paths within the
    /// configurator.
    /// </summary>
    public sealed class DirectoryPathViewModel : ViewModel, IConfigurationDataProvider, IDirectoryPathViewModel
    {
        private string _error;
        private string _path;
        private bool _pathIsMissing;
        private bool _pathIsNetworkPath;
        private readonly string _pathName;
        private readonly string _serviceName;

        public DirectoryPathViewModel(string serviceName, string pathName, string browseTitle,
            bool supportsDefault)
        {
            _pathName = pathName;
            _serviceName = serviceName;

            BrowseTitle = browseTitle;
            SupportsDefault = supportsDefault;
            if (supportsDefault)
            {
                // The command exists only when a default is supported and is disabled while the
                // default is already in use.
                UseDefaultCommand = new RelayCommand(UseDefault, () => !IsDefault);
            }
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        
        public event EventHandler ValueChanged;

        public string BrowseTitle { get; }

        public bool HasErrors
        {
            get { return _error != null; }
        }

        public bool IsDefault { get; private set; }

        public bool IsMissing
        {
            get { return _pathIsMissing; }
            private set
            {
                if (_pathIsMissing != value)
                {
                    _pathIsMissing = value;
                    OnPropertyChanged(nameof(IsMissing));
                }
            }
        }

        public bool IsNetworkPath
        {
            get { return _pathIsNetworkPath; }
            private set
            {
                if (_pathIsNetworkPath != value)
                {
                    _pathIsNetworkPath = value;
                    OnPropertyChanged(nameof(IsNetworkPath));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the the default server installation
        /// path may be used.
        /// </summary>
        public bool SupportsDefault { get; }

        /// <summary>
        /// Gets a command object that will reset this instance to its default
        /// value.
        /// </summary>
        /// <remarks>
        /// This is a valid command only when <see cref="SupportsDefault"/> is
        /// <see langword="true"/>. Otherwise, the value of this property is
        /// <see langword="null"/>.
        /// </remarks>
        public ICommand UseDefaultCommand { get; }

        public string Value
        {
            get { return _path; }
            set
            {
                if (_path != value)
                {
                    // The network check is skipped during validation, so a network path does not
                    // produce an error here.
                    ValidationError = ValidatePath(value, false);
                    // Evaluated before _path is updated, because CheckIfNetworkPath compares
                    // against the old root to reuse the cached result. It runs only when the path
                    // is valid, because it throws for unrooted paths.
                    IsNetworkPath = !HasErrors && CheckIfNetworkPath(value);
                    _path = value;
                    IsDefault = false;

                    OnPropertyChanged(nameof(Value));
                    OnValueChanged();
                }
            }
        }

        public string ValidationError
        {
            get { return _error; }
            private set
            {
                if (_error != value)
                {
                    _error = value;
                    OnErrorsChanged(nameof(Value));
                }
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            if (HasErrors && propertyName == nameof(Value))
            {
                yield return _error;
            }
        }

        /// <summary>
        /// Updates the data in this configuration provider.
        /// </summary>
        /// <param name="value">The new value for this provider.</param>
        /// <param name="isDefault">Whether the new value is the default value.</param>
        public void LoadPath(string value, bool isDefault)
        {
            if (isDefault)
            {
                if (!SupportsDefault)
                {
                    throw new NotSupportedException(@"Default path is not supported");
                }

                UseDefault();
                return;
            }

            // Resets the state so that the Value setter always runs in full, even when the loaded
            // value matches the current one, and the network check recomputes instead of reusing
            // the cache.
            _path = null;
            ValidationError = null;
            Value = value;
        }

        /// <summary>
        /// Prepares this provider for editing the underlying value.
        /// </summary>
        public void BeginEdit()
        {
            if (IsDefault)
            {
                // While the default is in use, Value holds placeholder text, which is blanked for
                // editing.
                _path = string.Empty;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Notifies this provider that editing is complete.
        /// </summary>
        public void EndEdit()
        {
            if (IsDefault)
            {
                // Restores the placeholder text if editing ended while the default was still
                // selected.
                _path = LocalizedStrings.UsingDefaultLocation;
                OnPropertyChanged(nameof(Value));
                return;
            }

            bool missing = false;
            // Disk existence is checked only when editing ends, not on every keystroke. A path
            // that names a file is an error; one that does not exist is only flagged as missing.
            if (!HasErrors && !Directory.Exists(_path))
            {
                if (File.Exists(_path))
                {
                    ValidationError = LocalizedStrings.PathMustBeDirectoryError;
                }
                else
                {
                    missing = true;
                }
            }
            IsMissing = missing;
        }

        /// <summary>
        /// Determines if a path is valid.
        /// </summary>
        /// <param name="path">The path to verify.</param>
        public string ValidatePath(string path)
        {
            return ValidatePath(path, true);
        }

        /// <summary>
        /// Determines if a path is located on a network drive.
        /// </summary>
        /// <param name="path">The rooted path to verify.</param>
        private bool CheckIfNetworkPath(string path)
        {
            if (!Path.IsPathRooted(path))
            {
                throw new ArgumentException("Path is not rooted", nameof(path));
            }

            string root = Path.GetPathRoot(path);
            // Reuses the cached result when the drive root is unchanged, so DriveInfo is not
            // queried again for every edit.
            if (_path != null)
            {
                // If the root is unchanged, then the state is unchanged and
                // there's no need to recompute it.
                try
                {
                    if (root == Path.GetPathRoot(_path))
                    {
                        return _pathIsNetworkPath;
                    }
                }
                catch (ArgumentException)
                {
                    // Root of _path is somehow an invalid filesystem root. We
                    // can continue to evaluate the new root.
                }
            }

            // If the new path root is not a drive letter, it refers to a
            // network name, and thus must be a network drive.
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsUnc)
            {
                return true;
            }

            // Otherwise the root is a drive letter, so determine if it is a network drive based on
            // its type. A root without a drive letter, such as a bare separator, names no drive.
            try
            {
                var info = new DriveInfo(root);
                return info.DriveType == DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Determines if a path is valid.
        /// </summary>
        /// <param name="path">The path to verify.</param>
        /// <param name="checkForNetwork">Whether the path should be checked as a network drive.</param>
        private string ValidatePath(string path, bool checkForNetwork)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Format(LocalizedStrings.FieldIsRequiredError, _pathName);
            }

            try
            {
                // Path.IsPathRooted throws ArgumentException for illegal characters on .NET
                // Framework, which is reported as an invalid path.
                if (!Path.IsPathRooted(path))
                {
                    return LocalizedStrings.MustBeAbsolutePathError;
                }
            }
            catch (ArgumentException)
            {
                return LocalizedStrings.InvalidPathError;
            }

            if (checkForNetwork && CheckIfNetworkPath(path))
            {
                return string.Format(LocalizedStrings.NetworkPathWarning, _serviceName);
            }

            return null;
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        private void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UseDefault()
        {
            // Value shows placeholder text in default mode; callers must check IsDefault rather
            // than using Value as a real path.
            _path = LocalizedStrings.UsingDefaultLocation;

            IsDefault = true;
            IsMissing = false;
            IsNetworkPath = false;
            OnPropertyChanged(nameof(Value));
            OnValueChanged();

            ValidationError = null;
        }

    }
}
