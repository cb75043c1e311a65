/*
 * Tests the file-moving service component against real destination files on disk. The constructor
 * sets up a temporary world for each test: it writes one JSON file per destination into the
 * application-data destinations folder, creates the folders those files point to under the bus
 * fixture's root, and writes a service descriptor. Dispose removes all of it again. Each test
 * shows the component over a message-bus connection, edits destination paths, and checks three
 * things: what is written back to disk, the missing-path flag, the issues raised on the notifier,
 * and how a failed load behaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The destinations job of the file-moving component.
    /// </summary>
    [Collection("Bus")]
    public sealed class FileMovingTests : IDisposable
    {
        /// <summary>
        /// Holds one JSON file per destination, and the file name without ".json" is the
        /// destination's name.
        /// </summary>
        private readonly string _destinations;
        private readonly string _descriptor;
        private readonly string _folders;

        public FileMovingTests(BusFixture bus)
        {
            _destinations = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, FileMovingDestinationStore.DestinationsFolderName);
            // The descriptor is written here and deleted in Dispose.
            _descriptor = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, "FileMoving.json");
            // The target folders sit under the fixture's root, so Dispose can delete them
            // recursively in one call.
            _folders = Path.Combine(bus.Root, "Destinations");
            Directory.CreateDirectory(_destinations);
            Directory.CreateDirectory(Path.Combine(_folders, "archive"));
            Directory.CreateDirectory(Path.Combine(_folders, "results"));
            // No destination points at "moved" at first, but the folder exists, so a destination
            // edited to it is not reported as missing.
            Directory.CreateDirectory(Path.Combine(_folders, "moved"));
            File.WriteAllText(_descriptor, "{ \"Name\": \"FileMoving\", \"UserAccountName\": \"*S-1-5-20\" }");
            WriteDestination("Archive", "Archive folder", "archive");
            // Results gets no display name, so the component lists it by its file name "Results".
            WriteDestination("Results", null, "results");
        }

        public void Dispose()
        {
            // The delete is recursive, so anything the component wrote into these folders goes
            // too.
            Directory.Delete(_destinations, true);
            Directory.Delete(_folders, true);
            File.Delete(_descriptor);
        }

        [Fact]
        public async Task EditedDestinationIsTheOnlyFileRewritten()
        {
            var component = await ShowComponentAsync();
            // Archive shows its DisplayName, while Results falls back to its file name.
            Assert.Equal(new[] { "Archive folder", "Results" }, component.Destinations.Cast<FileMovingDestinationViewModel>().Select(d => d.DisplayName));
            Assert.Equal(Path.Combine(_folders, "results"), ((FileMovingDestinationViewModel)component.Destinations[1]).Path.Value);
            var untouched = File.ReadAllText(Path.Combine(_destinations, "Results.json"));
            // Setting the write time back to a fixed past time lets a later check prove that the
            // file was not rewritten, even if a rewrite would produce identical text.
            File.SetLastWriteTimeUtc(Path.Combine(_destinations, "Results.json"), new DateTime(2000, 1, 1));
            var descriptor = File.ReadAllText(_descriptor);

            var moved = Path.Combine(_folders, "moved");
            ((FileMovingDestinationViewModel)component.Destinations[0]).Path.Value = moved;
            await component.ApplyChangesAsync(new TestRestartScheduler());

            // The rewritten Archive file must carry the new Path and keep its DisplayName.
            var archive = JObject.Parse(File.ReadAllText(Path.Combine(_destinations, "Archive.json")));
            Assert.Equal(moved, (string)archive["Path"]);
            Assert.Equal("Archive folder", (string)archive["DisplayName"]);
            Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(Path.Combine(_destinations, "Results.json")));
            Assert.Equal(untouched, File.ReadAllText(Path.Combine(_destinations, "Results.json")));
            // Applying destination changes must not touch the service descriptor.
            Assert.Equal(descriptor, File.ReadAllText(_descriptor));
        }

        [Fact]
        public async Task DestinationPathThatDoesNotExistSetsHasMissingPath()
        {
            var component = await ShowComponentAsync();
            Assert.False(component.HasMissingPath);
            var path = ((FileMovingDestinationViewModel)component.Destinations[1]).Path;

            // Each value change is wrapped in BeginEdit and EndEdit, and the flags are checked
            // only after EndEdit.
            path.BeginEdit();
            // No "absent" folder is ever created, so this path does not exist.
            path.Value = Path.Combine(_folders, "absent");
            path.EndEdit();
            Assert.True(path.IsMissing);
            Assert.True(component.HasMissingPath);

            path.BeginEdit();
            path.Value = Path.Combine(_folders, "moved");
            path.EndEdit();
            // Pointing the only missing destination back at an existing folder clears the
            // component-wide flag.
            Assert.False(component.HasMissingPath);
        }

        [Fact]
        public async Task RevertReleasesTheIssueOfAnInvalidPath()
        {
            var notifier = new TestNotifier();
            var component = await ShowComponentAsync(notifier);
            ((FileMovingDestinationViewModel)component.Destinations[0]).Path.Value = "relative";
            Assert.Single(notifier.OpenIssues);

            // Reverting restores the loaded path and closes that issue.
            component.RevertChanges();
            Assert.Empty(notifier.OpenIssues);
        }

        [Fact]
        public async Task UnreadableServiceDescriptorFailsTheLoad()
        {
            // Without the descriptor, loading the configuration cannot succeed.
            File.Delete(_descriptor);
            // There is no bus connection here, because the load fails on the descriptor.
            var component = (FileMovingSkylineServiceComponentViewModel)new SkylineServiceViewModelFactory(null, new TestNotifier())
                .CreateViewModel(new SkylineService("FileMoving", SkylineEnvironmentConstants.DefaultServiceGroupName));

            // The failed load is shown and retried until the show is cancelled.
            using (var cancel = new CancellationTokenSource(1000))
            {
                // The show is given one second and is then cancelled. ThrowsAnyAsync also accepts
                // derived exceptions such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => component.ShowComponentAsync(cancel.Token));
            }

            // The load task stays faulted even though the show itself ended by cancellation.
            Assert.True(component.LoadConfigurationTask.IsFaulted);
            Assert.False(component.IsConfigurationLoaded);
        }

        /// <summary>
        /// This helper connects a fresh bus connection and shows the component within five seconds.
        /// The connection is disposed once the show has completed.
        /// </summary>
        private static async Task<FileMovingSkylineServiceComponentViewModel> ShowComponentAsync(TestNotifier notifier = null)
        {
            using (var connection = new MessageBusConnection())
            using (var cancel = new CancellationTokenSource(5000))
            {
                // Tests that inspect issues pass in their own notifier, and the other tests get a
                // throwaway one.
                var component = (FileMovingSkylineServiceComponentViewModel)new SkylineServiceViewModelFactory(connection, notifier ?? new TestNotifier())
                    .CreateViewModel(new SkylineService("FileMoving", SkylineEnvironmentConstants.DefaultServiceGroupName));
                await component.ShowComponentAsync(cancel.Token);
                return component;
            }
        }

        private void WriteDestination(string name, string displayName, string folder)
        {
            // Each destination file holds a DisplayName and an absolute Path under the test's
            // target folders.
            var destination = new JObject { ["DisplayName"] = displayName, ["Path"] = Path.Combine(_folders, folder) };
            File.WriteAllText(Path.Combine(_destinations, name + ".json"), destination.ToString());
        }
    }
}
