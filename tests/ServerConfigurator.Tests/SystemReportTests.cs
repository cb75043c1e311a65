/*
 * Checks that the troubleshooting view model writes a zip report holding log files listed under a
 * registry key, a services status file, and a readme describing each entry. Each test registers
 * log entries as subkeys of a fixed HKLM key in the 64-bit view, uses files in a fresh temp
 * folder, and runs the report command to completion. Dispose removes those subkeys, prunes parent
 * keys left empty, and deletes the folder. The save path comes from a view whose prompt returns a
 * preset path, so setting that path to null acts as a cancelled prompt. The constructor adds two
 * report sources: the registry log source and one service view model in the Live state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The troubleshooter's report: registry-listed logs and service status written to a zip.
    /// </summary>
    public sealed class SystemReportTests : IDisposable
    {
        /// <summary>
        /// Each log entry is a subkey of this key; its default value holds a display name and its
        /// Path value a file or folder.
        /// </summary>
        private const string LogsKeyName = @"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\Logs";

        private readonly string _folder;
        /// <summary>
        /// The zip is written inside the test folder, so deleting the folder removes it as well.
        /// </summary>
        private readonly string _zip;
        // Lower case: Mono's registry keeps subkey names in lower case, and they name the entries.
        private readonly string _fileKey = "testfile-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// A fresh suffix per instance keeps entries from separate tests apart in the shared
        /// registry.
        /// </summary>
        private readonly string _directoryKey = "testdirectory-" + Guid.NewGuid().ToString("N");
        private readonly TestNotifier _notifier = new TestNotifier();
        private readonly TestView _view = new TestView();
        private readonly RegistryLogSource _logs = new RegistryLogSource();
        private readonly TroubleshootingComponentViewModel _troubleshooting;

        public SystemReportTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "report-tests-" + Guid.NewGuid().ToString("N"));
            // Lays out dir/top.log and dir/sub/nested.log, so a recursive folder entry has one
            // nested level to copy.
            Directory.CreateDirectory(Path.Combine(_folder, "dir", "sub"));
            File.WriteAllText(Path.Combine(_folder, "single.log"), "single log");
            File.WriteAllText(Path.Combine(_folder, "dir", "top.log"), "top log");
            File.WriteAllText(Path.Combine(_folder, "dir", "sub", "nested.log"), "nested log");
            _zip = Path.Combine(_folder, "report.zip");
            // The view's prompt returns this path, as if the user had chosen it in a save dialog.
            _view.Path = _zip;

            _troubleshooting = new TroubleshootingComponentViewModel(_notifier, _view);
            // This version and the Live state appear in services.txt as "Smtp: Live Version: 1.2".
            var service = new GenericSkylineServiceComponentViewModel(new SkylineService("Smtp", null)) { Version = "1.2" };
            service.ServiceState = ServiceState.Live;
            _troubleshooting.AddReportSource(_logs);
            _troubleshooting.AddReportSource(service);
        }

        public void Dispose()
        {
            // The log source is released before its registry entries are deleted.
            _logs.Dispose();
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var logsKey = hklm.OpenSubKey(LogsKeyName, true))
            {
                // The null-conditional calls cover a run where the logs key was never created, and
                // the false argument skips subkeys that do not exist.
                logsKey?.DeleteSubKeyTree(_fileKey, false);
                logsKey?.DeleteSubKeyTree(_directoryKey, false);
            }

            // Removes the logs key and its ancestors only while they are empty, so keys that still
            // hold other entries stay.
            DeleteEmptyKeys(LogsKeyName);

            // The recursive delete also removes the zip and every log file.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task GenerateReportWritesLogsServicesAndReadme()
        {
            AddLogEntry(_fileKey, Path.Combine(_folder, "single.log"), "Single log", null);
            // The folder entry gets Recursive set to "true" so its whole tree is copied; the file
            // entry passes null and so has no Recursive value at all.
            AddLogEntry(_directoryKey, Path.Combine(_folder, "dir"), "Log folder", "true");

            await GenerateAsync();

            Assert.Equal(_zip, _troubleshooting.GeneratedReportPath);
            Assert.True(_troubleshooting.HasGeneratedReport);
            // The message link holds only the zip's file name, not its full path.
            Assert.Equal("report.zip", _troubleshooting.ReportGeneratedMessage.Link);
            var entries = ReadZip();
            // A single file is stored under logs/ with its subkey name as the entry name and no
            // extension, while a folder keeps its relative paths below logs/ and its subkey name.
            Assert.Equal("single log", entries["logs/" + _fileKey]);
            Assert.Equal("top log", entries["logs/" + _directoryKey + "/top.log"]);
            Assert.Equal("nested log", entries["logs/" + _directoryKey + "/sub/nested.log"]);
            Assert.Contains("Smtp: Live Version: 1.2", entries["services.txt"]);
            var readme = entries["readme.txt"];
            Assert.Contains("File name: services.txt", readme);
            // The readme gives each entry a "File name:" line and a "Description: <name> from
            // <path>" line.
            Assert.Contains("File name: logs/" + _fileKey, readme);
            Assert.Contains("Description: Single log from " + Path.Combine(_folder, "single.log"), readme);
            Assert.Contains("logs/" + _directoryKey + "/sub/nested.log", readme);
        }

        [Fact]
        public async Task MissingLogPathIsNotedInReadme()
        {
            var missing = Path.Combine(_folder, "missing");
            // This path is never created, so the entry points at nothing.
            AddLogEntry(_fileKey, missing, "Missing log", null);

            await GenerateAsync();

            var entries = ReadZip();
            Assert.DoesNotContain(entries.Keys, name => name.StartsWith("logs/" + _fileKey));
            // A missing path adds no zip entry, only a "not found" line in the readme.
            Assert.Contains("Missing log not found in " + missing, entries["readme.txt"]);
            Assert.DoesNotContain("File name: logs/" + _fileKey, entries["readme.txt"]);
        }

        [Fact]
        public async Task ReportWithoutLogsHasOnlyServiceStatus()
        {
            AddLogEntry(_fileKey, Path.Combine(_folder, "single.log"), "Single log", null);
            // With logs turned off the registered entry is ignored, and the zip holds just
            // readme.txt and services.txt, sorted ordinally so the comparison does not depend on
            // entry order.
            _troubleshooting.ShouldIncludeLogs = false;

            await GenerateAsync();

            var entries = ReadZip();
            Assert.Equal(new[] { "readme.txt", "services.txt" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));

            _troubleshooting.ShouldIncludeStatus = false;
            // With both logs and status off, the command cannot run.
            Assert.False(_troubleshooting.GenerateReportAsyncCommand.CanExecute(null));
        }

        [Fact]
        public async Task CancelledSavePromptWritesNothing()
        {
            // A null path from the prompt counts as a cancelled save.
            _view.Path = null;

            await GenerateAsync();

            Assert.Equal(1, _view.Prompts);
            Assert.False(File.Exists(_zip));
            Assert.False(_troubleshooting.HasGeneratedReport);
            // No busy session is started, so cancelling stops the run before any work is done.
            Assert.Empty(_notifier.BusyTexts);
        }

        /// <summary>
        /// A null recursive leaves the Recursive value unwritten rather than writing an empty
        /// string.
        /// </summary>
        private static void AddLogEntry(string subKey, string path, string name, string recursive)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(LogsKeyName + "\\" + subKey))
            {
                key.SetValue("Path", path);
                // SetValue with a null name writes the key's default value, which holds the
                // display name.
                key.SetValue(null, name);
                if (recursive != null)
                {
                    key.SetValue("Recursive", recursive);
                }
            }
        }

        /// <summary>
        /// Deletes a key of HKLM that holds nothing, then each empty parent below the top key.
        /// </summary>
        internal static void DeleteEmptyKeys(string path)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Walks up one level at a time and stops before the top segment. For A\B\C it
                // checks A\B\C, then A\B, and ends because "A" contains no backslash, so the top
                // key is never deleted.
                for (; path.Contains("\\"); path = path.Substring(0, path.LastIndexOf('\\')))
                {
                    using (var key = hklm.OpenSubKey(path))
                    {
                        // A key that is missing or empty is deleted; the first key that holds
                        // anything ends the walk, since every parent above it then holds at least
                        // that key.
                        if (key != null && (key.SubKeyCount > 0 || key.ValueCount > 0))
                        {
                            return;
                        }
                    }

                    // The false argument means no exception is thrown when the key is already
                    // gone.
                    hklm.DeleteSubKey(path, false);
                }
            }
        }

        private async Task GenerateAsync()
        {
            var command = _troubleshooting.GenerateReportAsyncCommand;
            command.Execute(null);
            // Execute returns without waiting; awaiting TaskCompleted waits for the asynchronous
            // run, and the next line fails the test if that run faulted.
            await command.Execution.TaskCompleted;
            Assert.True(command.Execution.IsSuccessfullyCompleted);
        }

        private Dictionary<string, string> ReadZip()
        {
            using (var archive = ZipFile.OpenRead(_zip))
            {
                // Every entry is read into memory while the archive is still open, keyed by the
                // entry's full name as the assertions spell it.
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var reader = new StreamReader(e.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        /// <summary>
        /// Counts the prompts so a test can check the save dialog was shown exactly once.
        /// </summary>
        private sealed class TestView : ITroubleshootingView
        {
            public string Path { get; set; }

            public int Prompts { get; private set; }

            public string ShowGenerateReportPrompt()
            {
                Prompts++;
                return Path;
            }
        }
    }
}
