/*
 * Configures the notebook execution service through a single setting, MaxWorkers, which is kept
 * both as the text the user typed and as the last integer that passed validation. Loading reads
 * the stored value through the configuration manager and assigns it through the property, so
 * loaded values are validated the same way as typed ones. Saving writes the stored integer in
 * invariant culture and then has the manager save with the scheduler it is given.
 */
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public sealed class NotebookExecutionSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, INotebookExecutionSkylineServiceComponentViewModel
    {
        public override bool HasDetails => true;

        public string MaxWorkers
        {
            get { return _maxWorkersString; }
            // Validation runs even when the text is unchanged, so assigning the same loaded value
            // again refreshes its error state.
            set
            {
                if (_maxWorkersString != value)
                {
                    _maxWorkersString = value;
                    OnConfigurationPropertyChanged(nameof(MaxWorkers));
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    SetPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.NotebookExecutionMaxWorkers), nameof(MaxWorkers));
                }
                else if (!int.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentUICulture, out var result) || result <= 0)
                {
                    SetPropertyValidation(LocalizedStrings.InvalidPositiveIntegerError, nameof(MaxWorkers));
                }
                else
                {
                    _maxWorkers = result;
                    ClearPropertyValidation(nameof(MaxWorkers));
                }
            }
        }

        public NotebookExecutionSkylineServiceComponentViewModel(SkylineService service, MessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _configManager = new SkylineServiceConfigurationManager(Name, "NotebookExecution", connection);
            InvalidConfigurationIssueDescription = string.Format(LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
        }

        protected override string InvalidConfigurationIssueDescription { get; }

        protected override string GenerateValidationIssueDescription(string error) =>
            string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);

        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            var config = await _configManager.LoadConfigurationAsync(token);
            // If the key is missing, the value stays null and the setter reports the field as
            // required.
            config.TryGetValue(nameof(MaxWorkers), out var maxWorkers);
            MaxWorkers = maxWorkers;
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // The value is written in invariant culture, so the stored text does not depend on the
            // user's culture, although input is parsed with the current UI culture.
            _configManager.Configuration[nameof(MaxWorkers)] = _maxWorkers.ToString(CultureInfo.InvariantCulture);
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }

        private int _maxWorkers;
        private string _maxWorkersString;
        private readonly SkylineServiceConfigurationManager _configManager;
    }
}
