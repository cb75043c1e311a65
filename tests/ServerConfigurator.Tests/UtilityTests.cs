/*
 * Runs the utility helpers directly, with no view model around them. LinkString.Format splits
 * formatted text around a bracketed link. GrowableObservableCollection always keeps one empty item
 * at its end and reports edits and structural changes. The RunAsync process extension is tested on
 * exit codes, timeouts, cancellation and start failure. The registry extensions are tested reading
 * string and logical values. The process tests start /bin/sh through Shell, and the registry test
 * works under a fresh subkey of HKEY_CURRENT_USER that it removes afterwards, so no test depends
 * on another.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The Utility types the view models and models rest on.
    /// </summary>
    public sealed class UtilityTests
    {
        /// <summary>
        /// The rows cover a link in the middle, a link at the end that leaves After empty, and no
        /// brackets at all, where the whole formatted text goes into Before. The first row expects
        /// Link to be "a[1].zip" whole, so the brackets inside the argument do not move the split.
        /// </summary>
        [Theory]
        [InlineData("The report was saved as [{0}].", "a[1].zip", "The report was saved as ", "a[1].zip", ".")]
        [InlineData("{0} issues were detected. [Troubleshoot]", 3, "3 issues were detected. ", "Troubleshoot", "")]
        [InlineData("No link {0}", "here", "No link here", "", "")]
        public void LinkStringFormatSplitsAroundTheBrackets(string format, object arg, string before, string link, string after)
        {
            var text = LinkString.Format(format, arg);

            Assert.Equal(before, text.Before);
            Assert.Equal(link, text.Link);
            Assert.Equal(after, text.After);
        }

        [Fact]
        public void GrowableCollectionKeepsAnEmptyItemAtTheEnd()
        {
            var names = new GrowableObservableCollection();
            names.Add("a");
            // Adding "a" leaves an empty item after it, so the count is always one more than the
            // values added.
            Assert.Equal(new[] { "a", "" }, names.Values());

            // Filling the empty last item grows the collection by a fresh empty item.
            names[1].Value = "b";
            Assert.Equal(new[] { "a", "b", "" }, names.Values());

            // Editing an item that is not the last one adds nothing.
            names[0].Value = "";
            Assert.Equal(new[] { "", "b", "" }, names.Values());

            // Clear still leaves the single empty item, so the collection is never empty.
            names.Clear();
            Assert.Equal(new[] { "" }, names.Values());
        }

        [Fact]
        public void GrowableCollectionRaisesItsEvents()
        {
            var names = new GrowableObservableCollection();
            names.Add("a");
            var first = names[0];
            var edited = new List<object>();
            var changes = new List<NotifyCollectionChangedAction>();
            // The item itself is the sender of ItemValueChanged, which the first assertion relies
            // on.
            names.ItemValueChanged += (sender, e) => edited.Add(sender);
            names.CollectionChanged += (sender, e) => changes.Add(e.Action);

            names.Add("b");
            first.Value = "c";
            Assert.Equal(new object[] { first }, edited);
            // Add("b") raises one Add change, and editing the first item adds no item and raises
            // no change.
            Assert.Equal(NotifyCollectionChangedAction.Add, Assert.Single(changes));

            // Cleared items are no longer watched.
            names.Clear();
            first.Value = "d";
            // The count stays at one because the edit after Clear raised nothing.
            Assert.Single(edited);
        }

        [Fact]
        public async Task RunAsyncCompletesWhenTheProcessExitsWithAnyCode()
        {
            // A nonzero exit code still completes the task normally instead of faulting it.
            using (var process = Shell("exit 3"))
            {
                await process.RunAsync(5000, CancellationToken.None);

                Assert.Equal(3, process.ExitCode);
            }
        }

        [Fact]
        public async Task RunAsyncKillsAProcessThatOutlivesItsTimeout()
        {
            // exec replaces the shell with sleep, so the process that is killed is sleep itself
            // and no orphan is left running.
            using (var process = Shell("exec sleep 30"))
            {
                var watch = Stopwatch.StartNew();
                // The 300 timeout ends the wait long before the 30 second sleep would.
                await Assert.ThrowsAsync<TimeoutException>(() => process.RunAsync(300, CancellationToken.None));

                // The process having exited shows it was killed, not just left behind when the
                // wait gave up.
                Assert.True(process.WaitForExit(2000));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task RunAsyncKillsACancelledProcess()
        {
            // The token source cancels itself after 300, and ThrowsAnyAsync also accepts derived
            // types such as TaskCanceledException.
            using (var process = Shell("exec sleep 30"))
            using (var cancel = new CancellationTokenSource(300))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => process.RunAsync(cancel.Token));

                Assert.True(process.WaitForExit(2000));
            }
        }

        [Fact]
        public async Task RunAsyncFaultsWhenTheProcessCannotStart()
        {
            using (var process = new Process { StartInfo = new ProcessStartInfo("/nonexistent/tool") { UseShellExecute = false } })
            {
                var task = process.RunAsync(CancellationToken.None);

                // A start failure comes back as an already faulted task instead of a thrown
                // exception, so the state is checked before awaiting.
                Assert.True(task.IsFaulted);
                await Assert.ThrowsAsync<Win32Exception>(() => task);
            }
        }

        [Fact]
        public void RegistryExtensionsReadStringAndLogicalValues()
        {
            // The "N" GUID gives each run its own subkey so runs cannot collide.
            var name = @"Software\ServerConfiguratorTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(name))
                {
                    // A null name writes the key's default value.
                    key.SetValue(null, "default");
                    key.SetValue("Text", "value");
                    key.SetValue("Zero", 0, RegistryValueKind.DWord);
                    key.SetValue("Five", 5, RegistryValueKind.DWord);
                    key.SetValue("True", "True");
                    key.SetValue("False", "false");
                    key.SetValue("Bad", "yes");
                }

                using (var key = Registry.CurrentUser.OpenSubKey(name))
                {
                    Assert.Equal("default", key.GetStringValue(null));
                    Assert.Equal("value", key.GetStringValue("Text"));
                    Assert.Null(key.GetStringValue("Absent"));
                    // A DWORD value read as a string throws InvalidCastException instead of
                    // converting.
                    Assert.Throws<InvalidCastException>(() => key.GetStringValue("Five"));

                    Assert.Null(key.GetBoolValue("Absent"));
                    // DWORDs read as logical values: 0 gives false and any nonzero value, such as
                    // 5, gives true.
                    Assert.False(key.GetBoolValue("Zero"));
                    Assert.True(key.GetBoolValue("Five"));
                    Assert.True(key.GetBoolValue("True"));
                    // Strings are parsed, lower-case "false" included, an absent value gives null,
                    // and text such as "yes" throws FormatException.
                    Assert.False(key.GetBoolValue("False"));
                    Assert.Throws<FormatException>(() => key.GetBoolValue("Bad"));
                }
            }
            finally
            {
                // The whole parent tree goes, which also clears subkeys left by earlier runs, and
                // false keeps a missing tree from throwing.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ServerConfiguratorTests", false);
            }
        }

        /// <summary>
        /// Returns an unstarted process that the caller must dispose. The command is wrapped in
        /// double quotes as the single -c argument, so it must not contain double quotes itself.
        /// </summary>
        private static Process Shell(string command)
        {
            return new Process
            {
                StartInfo = new ProcessStartInfo("/bin/sh") { Arguments = "-c \"" + command + "\"", UseShellExecute = false },
            };
        }
    }
}
