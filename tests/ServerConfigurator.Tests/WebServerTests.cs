/*
 * Tests WebServerConfiguration against a shell script registered as the web server's configuration
 * command. The constructor writes that script into the fixture's Application folder and makes it
 * append each call's arguments to a file. It then registers the script path and the service name
 * in the 64-bit LocalMachine view. Dispose removes those values and deletes the state and argument
 * files, so each test starts with an unconfigured server and an empty call record. The Bus
 * collection gives the tests their shared BusFixture and its root folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The web server's command-line tool, found through the registry. The registry points at a
    /// script that records its arguments and hands on to the stubs/tools/webserver-config stand-in,
    /// which keeps the server's state in SKYLINE_ROOT/Data/webserver.state.
    /// </summary>
    [Collection("Bus")]
    public sealed class WebServerTests : IDisposable
    {
        private const string KeyName = @"SOFTWARE\National Instruments\Web Server\CurrentVersion";

        private readonly string _stateFile;
        private readonly string _argumentsFile;

        public WebServerTests(BusFixture bus)
        {
            // The tool reads and writes the server state in this file, and tests seed it to choose
            // a starting state.
            _stateFile = Path.Combine(bus.Root, "Data", "webserver.state");
            _argumentsFile = Path.Combine(bus.Root, "webserver-arguments.txt");
            var tool = Path.Combine(bus.Root, "Application", "webserver-config");
            // A failure adds a second error line after the stand-in's.
            File.WriteAllText(tool, "#!/bin/sh\necho \"$*\" >> '" + _argumentsFile + "'\n'"
                + RabbitMQTests.FindStub("webserver-config") + "' \"$@\" || { code=$?; echo 'Second line.' >&2; exit $code; }\n");
            // The script must be executable because the model launches it directly.
            RabbitMQTests.MakeExecutable(tool);

            // Registry64 keeps writes and reads in the same view whatever the bitness of the test
            // process.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(KeyName))
            {
                key.SetValue("ConfigurationCmdPath", tool);
                key.SetValue("ServiceName", "NIWebServer");
            }
        }

        public void Dispose()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(KeyName, true))
            {
                // false keeps a value that is already gone from throwing.
                key.DeleteValue("ConfigurationCmdPath", false);
                key.DeleteValue("ServiceName", false);
            }

            SystemReportTests.DeleteEmptyKeys(KeyName);
            // File.Delete does nothing when the file does not exist, so tests that never created
            // one clean up without error.
            File.Delete(_stateFile);
            File.Delete(_argumentsFile);
        }

        [Fact]
        public async Task RefreshReadsWhetherTheServerIsConfigured()
        {
            var webServer = new WebServerConfiguration();
            // IsInstalled and ServiceName come from the registry values the constructor wrote.
            Assert.True(webServer.IsInstalled);
            Assert.Equal("NIWebServer", webServer.ServiceName);

            await webServer.RefreshServerStateAsync(CancellationToken.None);
            // With no state file yet the tool reports no server, so IsConfigured is false.
            Assert.False(webServer.IsConfigured);

            File.WriteAllText(_stateFile, "stopped");
            await webServer.RefreshServerStateAsync(CancellationToken.None);
            Assert.True(webServer.IsConfigured);
            Assert.Equal("summary status --no-interactive", File.ReadAllLines(_argumentsFile)[0]);
        }

        /// <summary>
        /// Stop with Start, and also Terminate with Start, map to restart; a single mode maps to
        /// stop or start; ignoreDisabled adds --ignore-disabled.
        /// </summary>
        [Theory]
        [InlineData(ServiceControlModes.Stop | ServiceControlModes.Start, true, "disabled", "control restart --ignore-disabled --no-interactive", "running")]
        [InlineData(ServiceControlModes.Terminate | ServiceControlModes.Start, false, "stopped", "control restart --no-interactive", "running")]
        [InlineData(ServiceControlModes.Stop, true, "running", "control stop --no-interactive", "stopped")]
        [InlineData(ServiceControlModes.Start, true, "disabled", "control start --ignore-disabled --no-interactive", "running")]
        public async Task ControlPassesTheOperation(ServiceControlModes modes, bool ignoreDisabled, string before, string arguments, string state)
        {
            File.WriteAllText(_stateFile, before);

            await new WebServerConfiguration().ControlAsync(modes, ignoreDisabled, CancellationToken.None);

            // Exactly one line shows the model made a single call for the whole operation.
            Assert.Equal(new[] { arguments }, File.ReadAllLines(_argumentsFile));
            Assert.Equal(state, File.ReadAllText(_stateFile).Trim());
        }

        [Fact]
        public async Task FailingToolIsASkylineExceptionWithItsFirstErrorLine()
        {
            File.WriteAllText(_stateFile, "disabled");

            // Starting a disabled server without ignoreDisabled makes the tool fail.
            var error = await Assert.ThrowsAsync<SkylineException>(
                () => new WebServerConfiguration().ControlAsync(ServiceControlModes.Start, false, CancellationToken.None));

            // The message carries exit code 1 and only the first error line, so the script's
            // "Second line." is dropped, and the state stays disabled.
            Assert.Equal(string.Format(LocalizedStrings.RunningWebServerConfigError, 1, "The web server is disabled."), error.Message);
            Assert.Equal("disabled", File.ReadAllText(_stateFile).Trim());
        }
    }
}
