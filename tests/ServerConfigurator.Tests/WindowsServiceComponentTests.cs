/*
 * Drives WindowsServiceComponentViewModel through TestComponent, which exposes its protected
 * members, against FakeService. FakeService is an in-memory service whose Start and Stop leave a
 * pending status that turns final on the next status read. The tests cover how RefreshState merges
 * the service status with the running state a subclass sets, and how WaitForRunningAsync polls and
 * holds one troubleshooting issue open. They also cover which Stop and Start calls
 * ControlServiceAsync makes from each starting status, its busy text, and the service lines
 * PrepareReportAsync writes into a report archive. A small PollingDelay keeps polling quick, and
 * WithTimeout turns an endless wait into a failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    public class WindowsServiceComponentTests
    {
        /// <summary>
        /// Stopped and Disabled count as Bad, and StartPending as None. The expected text is looked
        /// up by resource name.
        /// </summary>
        [Theory]
        [InlineData(WindowsServiceStatus.Stopped, ComponentState.Bad, "Stopped")]
        [InlineData(WindowsServiceStatus.Disabled, ComponentState.Bad, "Disabled")]
        [InlineData(WindowsServiceStatus.StartPending, ComponentState.None, "Starting")]
        public void RefreshState_ShowsTheStatusOfAServiceThatDoesNotRun(WindowsServiceStatus status, ComponentState state, string text)
        {
            var component = new TestComponent(new FakeService { Status = status });
            // A running state is set first to show it is ignored while the service does not run.
            component.SetRunning(ComponentState.Bad, "1 of 2 running");

            // Refresh returns the status it read.
            Assert.Equal(status, component.Refresh());

            Assert.Equal(state, component.State);
            Assert.Equal(LocalizedStrings.ResourceManager.GetString(text), component.Status);
        }

        [Fact]
        public void RefreshState_ShowsTheRunningStateAndStatusWhileTheServiceRuns()
        {
            var service = new FakeService { Status = WindowsServiceStatus.Running };
            var component = new TestComponent(service);

            component.Refresh();
            // With no running state set yet, a running service shows Good and the Running text.
            Assert.Equal(ComponentState.Good, component.State);
            Assert.Equal(LocalizedStrings.Running, component.Status);

            // While it runs, a new running state shows at once.
            component.SetRunning(ComponentState.Bad, "1 of 2 running");
            Assert.Equal(ComponentState.Bad, component.State);
            Assert.Equal("1 of 2 running", component.Status);

            // While it does not, the running state waits for the next run.
            service.Status = WindowsServiceStatus.Stopped;
            component.Refresh();
            component.SetRunning(ComponentState.Good, "2 of 2 running");
            // The running state set while stopped is held back, so the status still reads Stopped.
            Assert.Equal(LocalizedStrings.Stopped, component.Status);
            service.Status = WindowsServiceStatus.Running;
            component.Refresh();
            Assert.Equal(ComponentState.Good, component.State);
            // Once the service runs again, the running state saved earlier is what shows.
            Assert.Equal("2 of 2 running", component.Status);
        }

        [Fact]
        public async Task WaitForRunningAsync_KeepsOneNotRunningIssueOpenUntilTheServiceRuns()
        {
            var troubleshooting = new TroubleshootingComponentViewModel(new TestNotifier(), new NoTroubleshootingView());
            var service = new FakeService { Status = WindowsServiceStatus.Stopped };
            var component = new TestComponent(service, troubleshooting);

            // The wait is not awaited yet, and the 50 delay gives the polling loop several rounds.
            var wait = component.WaitAsync(CancellationToken.None);
            await Task.Delay(50);

            Assert.False(wait.IsCompleted);
            // Several polls still produce a single issue, described with the component's display
            // name.
            var issue = Assert.Single(troubleshooting.DetectedIssues);
            Assert.Equal(string.Format(LocalizedStrings.ServiceNotRunningError, "Test service"), issue.Description);
            // Issue checking is switched off while the wait holds its issue open.
            Assert.False(troubleshooting.IsCheckingForIssues);
            Assert.Equal(ComponentState.Bad, component.State);

            service.Status = WindowsServiceStatus.Running;
            await wait.WithTimeout();

            // Once the service runs, the issue is closed and removed, checking is back on and the
            // component turns Good.
            Assert.True(issue.IsClosed);
            Assert.Empty(troubleshooting.DetectedIssues);
            Assert.True(troubleshooting.IsCheckingForIssues);
            Assert.Equal(ComponentState.Good, component.State);
        }

        [Fact]
        public async Task WaitForRunningAsync_ClosesItsIssueWhenCancelled()
        {
            var troubleshooting = new TroubleshootingComponentViewModel(new TestNotifier(), new NoTroubleshootingView());
            // Checking is already off, and after the cancelled wait the test expects it still off,
            // not turned on.
            troubleshooting.IsCheckingForIssues = false;
            var component = new TestComponent(new FakeService { Status = WindowsServiceStatus.Stopped }, troubleshooting);
            var cancellation = new CancellationTokenSource(50);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => component.WaitAsync(cancellation.Token).WithTimeout());

            Assert.Empty(troubleshooting.DetectedIssues);
            Assert.False(troubleshooting.IsCheckingForIssues);
            // With its issue closed, the troubleshooting component returns to Good.
            Assert.Equal(ComponentState.Good, troubleshooting.State);
        }

        /// <summary>
        /// From Running, a restart calls Stop then Start, Terminate included. From Stopped only
        /// Start runs. Disabled and pending starting states make no calls.
        /// </summary>
        [Theory]
        [InlineData(WindowsServiceStatus.Running, ServiceControlModes.Stop | ServiceControlModes.Start, "Stop,Start", "RestartingService")]
        [InlineData(WindowsServiceStatus.Running, ServiceControlModes.Terminate | ServiceControlModes.Start, "Stop,Start", "RestartingService")]
        [InlineData(WindowsServiceStatus.Running, ServiceControlModes.Stop, "Stop", "StoppingService")]
        [InlineData(WindowsServiceStatus.Stopped, ServiceControlModes.Stop | ServiceControlModes.Start, "Start", "RestartingService")]
        [InlineData(WindowsServiceStatus.Disabled, ServiceControlModes.Stop, "", "StoppingService")]
        [InlineData(WindowsServiceStatus.StopPending, ServiceControlModes.Stop, "", "StoppingService")]
        [InlineData(WindowsServiceStatus.StartPending, ServiceControlModes.Start, "", "StartingService")]
        public async Task ControlServiceAsync_StopsAndStartsAsAskedAndWaits(WindowsServiceStatus initial, ServiceControlModes modes, string calls, string busyText)
        {
            var service = new FakeService { Status = initial };
            // Pending rows need Next so the fake reaches a final status on its next read. Without
            // it the wait would poll forever and WithTimeout would fail.
            if (initial == WindowsServiceStatus.StopPending)
            {
                service.Next = WindowsServiceStatus.Stopped;
            }
            else if (initial == WindowsServiceStatus.StartPending)
            {
                service.Next = WindowsServiceStatus.Running;
            }

            var component = new TestComponent(service);

            await component.ControlAsync(modes, CancellationToken.None).WithTimeout();

            Assert.Equal(calls, string.Join(",", service.Calls));
            // The service ends Running whenever Start was asked; otherwise it ends Stopped, except
            // that Disabled stays Disabled.
            var expected = modes.HasFlag(ServiceControlModes.Start)
                ? WindowsServiceStatus.Running
                : (initial == WindowsServiceStatus.Disabled ? WindowsServiceStatus.Disabled : WindowsServiceStatus.Stopped);
            Assert.Equal(expected, service.Status);
            // Both modes pick the restarting text, Stop alone the stopping text and Start alone
            // the starting text, each formatted with the display name.
            Assert.Equal(string.Format(LocalizedStrings.ResourceManager.GetString(busyText), "Test service"), component.BusyText(modes));
        }

        [Fact]
        public async Task PrepareReportAsync_ReportsStatusesAndUninstalledServices()
        {
            // All three components write into this one report, so services.txt holds three lines.
            var report = new SystemReport(SystemReportContents.ServiceStatus);
            await new TestComponent(new FakeService { Status = WindowsServiceStatus.Running }).PrepareReportAsync(report, CancellationToken.None);
            await new TestComponent(new MissingWindowsService("NIWebServer")).PrepareReportAsync(report, CancellationToken.None);
            // An Error makes every status read throw, and the report shows Unknown followed by the
            // exception's message.
            await new TestComponent(new FakeService { Name = "Locked", Error = new Win32Exception(5, "Access is denied") })
                .PrepareReportAsync(report, CancellationToken.None);

            // A unique temporary path, deleted in the finally block whether or not the asserts
            // pass.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                await report.GenerateReportAsync(path, CancellationToken.None);
                string text;
                using (var archive = ZipFile.OpenRead(path))
                using (var reader = new StreamReader(archive.GetEntry("services.txt").Open()))
                {
                    text = reader.ReadToEnd();
                }

                Assert.Contains("Fake: Running", text);
                Assert.Contains("NIWebServer: Not installed", text);
                Assert.Contains("Locked: Unknown - Access is denied", text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Exposes the protected rules of the base class.
        /// </summary>
        private sealed class TestComponent : WindowsServiceComponentViewModel
        {
            public TestComponent(IWindowsService service, ITroubleshootingComponentViewModel troubleshooting = null)
                : base("Test service", service, troubleshooting)
            {
                // A short delay keeps the polling loops in these tests fast.
                PollingDelay = 5;
            }

            public WindowsServiceStatus Refresh() => RefreshState();

            public void SetRunning(ComponentState state, string status)
            {
                RunningState = state;
                RunningStatus = status;
            }

            public Task WaitAsync(CancellationToken token) => WaitForRunningAsync(token);

            public Task ControlAsync(ServiceControlModes modes, CancellationToken token) => ControlServiceAsync(modes, token);

            public string BusyText(ServiceControlModes modes) => FormatControlServiceBusyText(modes);

            /// <summary>
            /// The abstract members are no-ops because no test applies or reverts changes.
            /// </summary>
            public override Task ApplyChangesAsync(IRestartScheduler restartScheduler) => Task.CompletedTask;

            public override void RevertChanges()
            {
            }
        }

        /// <summary>
        /// A service whose stop and start pass through the pending state for one read.
        /// </summary>
        private sealed class FakeService : IWindowsService
        {
            private readonly object _lock = new object();
            private WindowsServiceStatus _status;

            public string Name { get; set; } = "Fake";

            public Exception Error { get; set; }

            /// <summary>
            /// The status the next GetStatus read moves to; it is cleared after use, so a pending
            /// status is seen exactly once.
            /// </summary>
            public WindowsServiceStatus? Next { get; set; }

            public List<string> Calls { get; } = new List<string>();

            public WindowsServiceStatus Status
            {
                get { lock (_lock) { return _status; } }
                set { lock (_lock) { _status = value; } }
            }

            public WindowsServiceStatus GetStatus()
            {
                lock (_lock)
                {
                    // Error is checked first, so once set, every read throws and the status never
                    // advances.
                    if (Error != null)
                    {
                        throw Error;
                    }

                    // After Start, the first read returns StartPending and moves to Running, so
                    // the second read returns Running.
                    var status = _status;
                    if (Next.HasValue)
                    {
                        _status = Next.Value;
                        Next = null;
                    }

                    return status;
                }
            }

            public void Start() => Move("Start", WindowsServiceStatus.StartPending, WindowsServiceStatus.Running);

            public void Stop() => Move("Stop", WindowsServiceStatus.StopPending, WindowsServiceStatus.Stopped);

            /// <summary>
            /// Records the call for the tests that check call order, then leaves the pending status
            /// with the final one queued in Next.
            /// </summary>
            private void Move(string call, WindowsServiceStatus pending, WindowsServiceStatus final)
            {
                lock (_lock)
                {
                    Calls.Add(call);
                    _status = pending;
                    Next = final;
                }
            }
        }
    }

    /// <summary>
    /// Stands where the program passes the main window's troubleshooting view.
    /// </summary>
    internal sealed class NoTroubleshootingView : ITroubleshootingView
    {
        /// <summary>
        /// Returns null for every prompt, since no window is shown in tests.
        /// </summary>
        public string ShowGenerateReportPrompt() => null;
    }

    internal static class TaskTimeoutExtensions
    {
        /// <summary>
        /// Awaits the task, failing if it takes more than two seconds.
        /// </summary>
        public static async Task WithTimeout(this Task task)
        {
            // WhenAny finishes with whichever task ends first. If the delay wins, TimeoutException
            // is thrown and the task is left running.
            if (await Task.WhenAny(task, Task.Delay(2000)) != task)
            {
                throw new TimeoutException();
            }

            // Awaiting the finished task again rethrows its exception or cancellation, which
            // WhenAny does not surface.
            await task;
        }
    }
}
