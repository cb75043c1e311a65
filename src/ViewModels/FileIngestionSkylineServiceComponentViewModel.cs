/*
 * Presents the file ingestion service's settings, an output directory and the account the service
 * runs under, and moves them between the view and stored configuration. Loading reads the service
 * configuration through a message bus backed manager, then loads the account. Saving writes the
 * path into that configuration, awaits the account save, then saves the configuration. A default
 * output path is stored as null, and a null or absent stored path loads back as the default, so
 * the two directions round-trip.
 */
using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public sealed class FileIngestionSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, IFileIngestionSkylineServiceComponentViewModel, IConfigurableSkylineServiceComponentViewModel
    {
        public static readonly string ServiceDescriptorFileName = "FileIngestion.json";
        private readonly SkylineServiceConfigurationManager _configManager;
        private readonly DirectoryPathViewModel _outputPath;
        private readonly UserAccountViewModel _userAccount;

        public FileIngestionSkylineServiceComponentViewModel(SkylineService service, MessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            // Configuration is addressed by the component name and the fixed key FileIngestion,
            // and is read and written over the given message bus connection.
            _configManager = new SkylineServiceConfigurationManager(Name, "FileIngestion", connection);
            _outputPath = new DirectoryPathViewModel(Name, LocalizedStrings.OutputPath, LocalizedStrings.FileIngestionOutputPathBrowseTitle, true);
            _userAccount = new UserAccountViewModel(Name, ServiceDescriptorFileName);
            MonitorDataProvider(_outputPath);
            MonitorDataProvider(_userAccount);
            InvalidConfigurationIssueDescription = string.Format(LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            OutputPathIsNetworkWarning = string.Format(LocalizedStrings.NetworkPathWarning, Name);
        }

        public override bool HasDetails => true;

        public IDirectoryPathViewModel OutputPath => _outputPath;

        public IUserAccountViewModel UserAccount => _userAccount;

        public string OutputPathIsNetworkWarning { get; }

        protected override string InvalidConfigurationIssueDescription { get; }

        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // ensure the account is saved
            _userAccount.ApplyChanges();
            return base.ApplyChangesAsync(restartScheduler);
        }

        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);
        }

        protected override async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // IsDefault maps to a null entry: an unchanged default path saves OutputPath as null,
            // not as the default's text.
            _configManager.Configuration["OutputPath"] = _outputPath.IsDefault ? null : _outputPath.Value;
            await _userAccount.SaveConfigurationAsync(restartScheduler);
            await _configManager.SaveConfigurationAsync(restartScheduler);
        }

        protected override async Task LoadConfigurationAsync(System.Threading.CancellationToken token)
        {
            string outputPath;
            // The path counts as set only when the key exists and its value is non-null; a missing
            // key also leaves outputPath null.
            var hasOutputPath = (await _configManager.LoadConfigurationAsync(token)).TryGetValue("OutputPath", out outputPath) && outputPath != null;
            // The second argument marks the path as default, so either case above loads the
            // default.
            _outputPath.LoadPath(outputPath, !hasOutputPath);
            await _userAccount.LoadConfigurationAsync(token);
        }
    }
}
