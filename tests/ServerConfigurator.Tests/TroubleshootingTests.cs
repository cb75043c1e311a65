/*
 * Tests how the troubleshooting view model turns detected issues into its state and status text,
 * and how it runs each issue's investigation callback. Every issue comes back as a handle whose
 * Dispose removes it. The status wording depends on both the number of open issues and whether the
 * issue check is still running. xUnit builds a new class instance for each test, so each test
 * starts from a fresh view model.
 */
using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    public class TroubleshootingTests
    {
        private readonly TroubleshootingComponentViewModel _troubleshooting =
            new TroubleshootingComponentViewModel(new TestNotifier(), new NoTroubleshootingView());

        [Fact]
        public void Issues_AddedAndDisposed_UpdateStateAndStatus()
        {
            // Before any issue, and while still checking, the state is None.
            Assert.Equal(ComponentState.None, _troubleshooting.State);
            Assert.Equal(LocalizedStrings.CheckingForIssues, _troubleshooting.Status);

            var first = _troubleshooting.CreateDetectedIssue(_troubleshooting, "first");
            Assert.Equal(ComponentState.Bad, _troubleshooting.State);
            // While checking, the status counts the issues found so far, here 1.
            Assert.Equal(string.Format(LocalizedStrings.CheckingForIssuesDetected, 1), _troubleshooting.Status);

            _troubleshooting.IsCheckingForIssues = false;
            // Once the check ends, a single issue gets its own message instead of a count.
            Assert.Equal(LocalizedStrings.DetectedSingleIssue, _troubleshooting.Status);

            var second = _troubleshooting.CreateDetectedIssue(_troubleshooting, "second");
            Assert.Equal(string.Format(LocalizedStrings.DetectedIssueCount, 2), _troubleshooting.Status);
            Assert.True(_troubleshooting.HasDetectedIssues);

            first.Dispose();
            // The second Dispose changes nothing: state and status reflect only one removal.
            first.Dispose();
            Assert.Equal(ComponentState.Bad, _troubleshooting.State);
            Assert.Equal(LocalizedStrings.DetectedSingleIssue, _troubleshooting.Status);
            Assert.Same(second, Assert.Single(_troubleshooting.DetectedIssues));

            second.Dispose();
            // With no issues left after the check has ended, the state is Good.
            Assert.Equal(ComponentState.Good, _troubleshooting.State);
            Assert.False(_troubleshooting.HasDetectedIssues);
            Assert.False(_troubleshooting.HasNoResolution);
        }

        [Fact]
        public void CheckEnded_WithNoIssues_ShowsGood()
        {
            _troubleshooting.IsCheckingForIssues = false;

            Assert.Equal(ComponentState.Good, _troubleshooting.State);
            Assert.False(_troubleshooting.HasNoResolution);
            Assert.False(_troubleshooting.IsShowingGenerateReport);
        }

        [Fact]
        public async Task Investigation_RunsOnceThenHasNoResolutionFollowsTheCheck()
        {
            var release = new TaskCompletionSource<bool>();
            var runs = 0;
            IDescriptiveHandle investigated = null;
            // The callback receives the view model and the issue's handle, then waits on release,
            // so the test can observe the in-progress state.
            var issue = _troubleshooting.CreateDetectedIssue(_troubleshooting, "issue", async (troubleshooting, handle) =>
            {
                runs++;
                investigated = handle;
                await release.Task;
            });
            // This issue is disposed before its turn, so its callback must never run; if it did,
            // runs would jump by 100.
            var skipped = _troubleshooting.CreateDetectedIssue(_troubleshooting, "closed while queued", (troubleshooting, handle) =>
            {
                runs += 100;
                return Task.CompletedTask;
            });

            // Callbacks run one at a time, so the first holds the queue until it is released.
            await WaitUntil(() => runs == 1);
            Assert.Same(issue, investigated);
            Assert.True(_troubleshooting.IsFindingResolutions);
            Assert.False(_troubleshooting.HasNoResolution);

            // Closing this issue while the first callback is still running drops it from the
            // queue.
            skipped.Dispose();
            release.SetResult(true);
            await WaitUntil(() => !_troubleshooting.IsFindingResolutions);

            // Exactly one run shows the closed issue was skipped.
            Assert.Equal(1, runs);
            // Still checking for issues, so "no resolution" waits for the check to end.
            Assert.False(_troubleshooting.HasNoResolution);
            _troubleshooting.IsCheckingForIssues = false;
            // Once investigations finish without closing the issue and the check has ended,
            // HasNoResolution turns true and the report option appears with it.
            Assert.True(_troubleshooting.HasNoResolution);
            Assert.True(_troubleshooting.IsShowingGenerateReport);

            issue.Dispose();
            // Closing the last issue clears the flag again.
            Assert.False(_troubleshooting.HasNoResolution);
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 10 ms, about two seconds in all, then asserts, so a timeout
            // fails with the condition still false.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(10);
            }

            Assert.True(condition());
        }
    }
}
