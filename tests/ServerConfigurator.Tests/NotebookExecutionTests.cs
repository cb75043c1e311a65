using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The notebook execution service's worker count, loaded from and saved to the
    /// configuration-service stand-in.
    /// </summary>
    [Collection("Bus")]
    public sealed class NotebookExecutionTests : IDisposable
    {
        private readonly BusFixture _bus;
        private readonly MessageBusConnection _connection = new MessageBusConnection();
        private readonly TestNotifier _notifier = new TestNotifier();
        /// <summary>
        /// The factory picks this type for the "NotebookExecution" service. Assert.IsType fails the
        /// constructor, and so the test, if it picks any other type.
        /// </summary>
        private readonly NotebookExecutionSkylineServiceComponentViewModel _notebook;

        public NotebookExecutionTests(BusFixture bus)
        {
            _bus = bus;
            var factory = new SkylineServiceViewModelFactory(_connection, _notifier);
            _notebook = Assert.IsType<NotebookExecutionSkylineServiceComponentViewModel>(
                factory.CreateViewModel(new SkylineService("NotebookExecution", SkylineEnvironmentConstants.DefaultServiceGroupName)));
        }

        public void Dispose()
        {
            // The component is disposed before the connection it was built on.
            _notebook.Dispose();
            _connection.Dispose();
        }

        [Fact]
        public async Task MaxWorkersIsLoadedEditedAndSaved()
        {
            // The section is named after the service, and MaxWorkers is stored as a string.
            File.WriteAllText(_bus.ConfigurationFile, JsonConvert.SerializeObject(new Dictionary<string, Dictionary<string, string>>
            {
                ["NotebookExecution"] = new Dictionary<string, string> { ["MaxWorkers"] = "4" }
            }));

            await _notebook.ShowComponentAsync(CancellationToken.None);
            Assert.Equal("4", _notebook.MaxWorkers);

            _notebook.MaxWorkers = "8";
            var scheduler = new TestRestartScheduler();
            // Applying writes the section back and schedules the service for restart.
            await _notebook.ApplyChangesAsync(scheduler);

            var saved = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_bus.ConfigurationFile));
            Assert.Equal("8", saved["NotebookExecution"]["MaxWorkers"]);
            Assert.Equal(new[] { "NotebookExecution" }, scheduler.Services);
        }

        [Fact]
        public void EmptyAndNonPositiveMaxWorkersAreErrors()
        {
            // A value of only whitespace counts as empty and gives the required-field error.
            _notebook.MaxWorkers = " ";
            AssertSingleIssue(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.NotebookExecutionMaxWorkers));

            // Zero is rejected as not a positive integer. The single-issue check shows that it
            // replaces the earlier issue rather than adding a second one.
            _notebook.MaxWorkers = "0";
            AssertSingleIssue(LocalizedStrings.InvalidPositiveIntegerError);
            Assert.True(_notebook.HasErrors);

            // A valid value closes the open issue and clears HasErrors.
            _notebook.MaxWorkers = "2";
            Assert.Empty(_notifier.OpenIssues);
            Assert.False(_notebook.HasErrors);
        }

        private void AssertSingleIssue(string error)
        {
            // Each issue wraps the field error in a generic message that names the service.
            Assert.Equal(string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, "NotebookExecution", error), Assert.Single(_notifier.OpenIssues));
        }
    }
}
