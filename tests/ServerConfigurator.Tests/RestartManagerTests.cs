/*
 * Tests the order in which RestartManager controls the RabbitMQ, service manager and web server
 * components. It uses one double type for all three, and every double appends to a shared call
 * log, so the log records the order across components. Each log entry is the component name plus
 * the control modes. The tests check four things: that restarts of Skyline services collapse into
 * one service manager restart, the full order of an all-service restart, that a reset clears what
 * was scheduled, and that a failure of RabbitMQ stops the sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    public class RestartManagerTests
    {
        /// <summary>
        /// This is the shared log of control calls, in call order.
        /// </summary>
        private readonly List<string> _calls = new List<string>();
        private readonly ServiceDouble _rabbitMQ;
        private readonly ServiceDouble _serviceManager;
        private readonly ServiceDouble _webServer;
        private readonly RestartManager _manager;

        public RestartManagerTests()
        {
            _rabbitMQ = new ServiceDouble("RabbitMQ", _calls);
            _serviceManager = new ServiceDouble("ServiceManager", _calls);
            _webServer = new ServiceDouble("WebServer", _calls);
            // The three doubles are passed as the RabbitMQ, service manager and web server
            // components, in that order.
            _manager = new RestartManager(_rabbitMQ, _serviceManager, _webServer);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task AllServiceRestart_StopsServiceManagerRestartsRabbitMQThenStartsTheRest(bool webServerInstalled)
        {
            _webServer.IsInstalled = webServerInstalled;
            // A single-service restart scheduled together with the all-service restart adds no
            // separate service manager restart.
            _manager.ScheduleSkylineServiceRestart("Smtp");
            _manager.ScheduleAllServiceRestart();

            await _manager.PerformScheduledRestartsAsync();

            // The modes are written with the enum's ToString, so "Start, Stop" is one call that
            // carries both modes.
            var expected = new List<string>
            {
                "ServiceManager Stop skipConnect",
                "RabbitMQ Start, Stop",
                "ServiceManager Start",
            };
            // The web server is restarted last, and only when it is installed.
            if (webServerInstalled)
            {
                expected.Add("WebServer Start, Stop");
            }

            Assert.Equal(expected, _calls);
        }

        [Fact]
        public async Task SkylineServiceRestart_RestartsTheServiceManagerOnce()
        {
            _manager.ScheduleSkylineServiceRestart("Smtp");
            _manager.ScheduleSkylineServiceRestart("FileMoving");

            await _manager.PerformScheduledRestartsAsync();

            // Two scheduled services still give a single service manager Start, Stop call.
            Assert.Equal(new[] { "ServiceManager Start, Stop" }, _calls);
        }

        [Fact]
        public async Task NothingScheduledOrReset_RestartsNothing()
        {
            await _manager.PerformScheduledRestartsAsync();
            Assert.Empty(_calls);

            _manager.ScheduleAllServiceRestart();
            _manager.ScheduleSkylineServiceRestart("Smtp");
            // Reset drops both the all-service restart and the single-service restart.
            _manager.ResetScheduledRestarts();
            await _manager.PerformScheduledRestartsAsync();
            Assert.Empty(_calls);
        }

        [Fact]
        public async Task AllServiceRestart_BusNotBack_ThrowsTimeoutAndStartsNothingElse()
        {
            // The error is thrown after the call is logged, so the failing RabbitMQ call still
            // appears in the log.
            _rabbitMQ.Error = new TimeoutException();
            _manager.ScheduleAllServiceRestart();

            await Assert.ThrowsAsync<TimeoutException>(() => _manager.PerformScheduledRestartsAsync());

            // After the failure, the service manager is not started again and the web server is
            // not touched.
            Assert.Equal(new[] { "ServiceManager Stop skipConnect", "RabbitMQ Start, Stop" }, _calls);
        }

        /// <summary>
        /// Records each control call in a log shared by the three components.
        /// </summary>
        private sealed class ServiceDouble : IRabbitMQComponentViewModel, IServiceManagerComponentViewModel, IWebServerComponentViewModel
        {
            private readonly List<string> _calls;

            public ServiceDouble(string name, List<string> calls)
            {
                Name = name;
                _calls = calls;
            }

            /// <summary>
            /// The accessors are empty, so no handlers are kept and no change events are raised.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }

            public string Name { get; }

            public ComponentState State => ComponentState.Good;

            /// <summary>
            /// It defaults to installed. Only the web-server theory sets it to false.
            /// </summary>
            public bool IsInstalled { get; set; } = true;

            public Exception Error { get; set; }

            public Task ControlAsync(ServiceControlModes modes, CancellationToken token) => Record(Name + " " + modes);

            public Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token)
                => Record(Name + " " + modes + (skipConnect ? " skipConnect" : string.Empty));

            /// <summary>
            /// The members below throw, so any use of them by the manager fails the test.
            /// </summary>
            public Task ApplyChangesAsync(IRestartScheduler restartScheduler) => throw new NotSupportedException();

            public void RevertChanges() => throw new NotSupportedException();

            public Task ShowComponentAsync(CancellationToken token) => throw new NotSupportedException();

            /// <summary>
            /// The call is logged first. Task.Yield then makes the rest run after the caller has
            /// received the task, and the configured Error, if any, is thrown at that point.
            /// </summary>
            private async Task Record(string call)
            {
                _calls.Add(call);
                await Task.Yield();
                if (Error != null)
                {
                    throw Error;
                }
            }
        }
    }
}
