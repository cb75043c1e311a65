using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Provides access to configuration of the SystemLink SERVER's embedded web server.
    /// </summary>
    public sealed class WebServerConfiguration
    {
        private readonly string _configAppPath;
        private readonly string _configCmdPath;
        private readonly IDeserializer _deserializer;

        // Registry key name used for web server configuration utility.
        private const string RegistryKeyName = @"SOFTWARE\National Instruments\Web Server\CurrentVersion";
        /// <summary>
        /// These registry value names hold the paths of the GUI configuration app and the
        /// command-line tool.
        /// </summary>
        private const string ConfigurationAppPathName = "ConfigurationAppPath";
        private const string ConfigurationCmdPathName = "ConfigurationCmdPath";

        // Registry value name for the name of the service used for web server configuration.
        private const string WindowsServiceValueName = "ServiceName";

        /// <summary>
        /// Initializes a new instance of the WebServerConfiguration class.
        /// </summary>
        public WebServerConfiguration()
        {
            _deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

            // Normally, the web server configuration utilities would be in the same folder as the
            // rabbitMQ configuration utility.  However, be cautious and use what the registry provides.
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var key = hklm.OpenSubKey(RegistryKeyName))
                    {
                        // A missing key leaves all three values null, and the service then reports
                        // as not installed.
                        _configAppPath = key?.GetStringValue(ConfigurationAppPathName);
                        _configCmdPath = key?.GetStringValue(ConfigurationCmdPathName);
                        ServiceName = key?.GetStringValue(WindowsServiceValueName);
                    }
                }
            }
            catch (IOException)
            {
                // Ignore if there is some problem accessing the registry.
            } catch (SecurityException)
            {
                // Ignore if application does not have permission to access the key.
            } catch (UnauthorizedAccessException)
            {
                // Ignore if application does not have permission to access the key.
            }
           
            // Installed means both the command-line tool path and the service name are known. The
            // GUI path is checked separately, when the utility is launched.
            IsInstalled = _configCmdPath != null && ServiceName != null;
        }

        /// <summary>
        /// Gets a value indicating if the web server has been configured.
        /// </summary>
        public bool IsConfigured { get; private set; }

        /// <summary>
        /// Gets a value indicating if the web server is installed.
        /// </summary>
        public bool IsInstalled { get; }

        /// <summary>
        /// Gets the name of the service used to configure the web server.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Runs the web server configuration utility.
        /// </summary>
        /// <exception cref="InvalidOperationException">The web server is not installed.</exception>
        public void LaunchConfigurationUtility()
        {
            if (_configAppPath == null)
            {
                throw new InvalidOperationException(LocalizedStrings.WebServerConfigurationUtilityMissingError);
            }

            var info = new ProcessStartInfo
            {
                FileName = _configAppPath,
                UseShellExecute = false
            };

            // UseShellExecute false requires FileName to be an executable. The handle is released
            // immediately, and the app is not waited on.
            Process.Start(info)?.Dispose();
        }

        /// <summary>
        /// Refreshes the state of the web server.
        /// </summary>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        /// <exception cref="InvalidOperationException">The web server is not installed.</exception>
        /// <exception cref="SkylineException">The web server configuration command did not execute successfully.</exception>
        public async Task RefreshServerStateAsync(CancellationToken token)
        {
            if (_configCmdPath == null)
            {
                throw new InvalidOperationException("Web server is not installed");
            }

            // Use summary status so that "not configured" handling is simple.
            var summary = await RunCommandAsync<ServerSummary>("summary status --no-interactive", token).ConfigureAwait(false);
            // Any state text other than exactly "not configured" counts as configured, including a
            // null state when the field is missing.
            IsConfigured = summary.State != "not configured";
        }

        /// <summary>
        /// Starts, stops, or terminates the web server asynchronously.
        /// </summary>
        /// <param name="modes">A <see cref="ServiceControlModes"/> value indicating what to do with the service.</param>
        /// <param name="ignoreDisabled">A <see cref="bool"/> value indicating if service control should proceed even if the service is in the disabled state.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="modes"/> does not specify a valid mode.</exception>
        /// <exception cref="InvalidOperationException">The web server is not installed.</exception>
        /// <exception cref="SkylineException">The web server configuration command did not execute successfully.</exception>
        public Task ControlAsync(ServiceControlModes modes, bool ignoreDisabled, CancellationToken token)
        {
            if (modes == ServiceControlModes.None)
            {
                return Task.FromException(new ArgumentOutOfRangeException(nameof(modes)));
            }

            if (_configCmdPath == null)
            {
                return Task.FromException(new InvalidOperationException("Web server is not installed"));
            }

            string operation;
            // Stop or Terminate combined with Start maps to restart. Stop or Terminate alone maps
            // to stop. Any other non-None value, including Start, maps to start. Terminate has no
            // command of its own.
            if (modes.HasFlag(ServiceControlModes.Stop) || modes.HasFlag(ServiceControlModes.Terminate))
            {
                if (modes.HasFlag(ServiceControlModes.Start))
                {
                    operation = ignoreDisabled ? "restart --ignore-disabled" : "restart";
                }
                else
                {
                    operation = "stop";
                }
            }
            else
            {
                operation = ignoreDisabled ? "start --ignore-disabled" : "start";
            }

            return RunCommandAsync("control " + operation + " --no-interactive", token);
        }

        private async Task<TOutput> RunCommandAsync<TOutput>(string arguments, CancellationToken token)
        {
            try
            {
                // Since the parameters of the command and the parsing of the result are kept
                // together within a single block of code, fetch the raw output asynchronously
                // and parse it synchronously.
                var output = await RunCommandAsync(arguments, token, true);
                return _deserializer.Deserialize<TOutput>(output);
            }
            catch (YamlException exc)
            {
                // Wrap a raised exception in a different type to minimize the implementation details exposed to API consumers.
                throw new SkylineException(string.Format(LocalizedStrings.UnableToRunWebServerConfig, LocalizedStrings.UnableToParseCommandResult), exc);
            }
        }

        /// <summary>
        /// stdout is redirected only when returnOutput is set. Otherwise the result is an empty
        /// string.
        /// </summary>
        private async Task<string> RunCommandAsync(string arguments, CancellationToken token, bool returnOutput = false)
        {
            // Execute the web server configuration tool.
            using (var proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo(_configCmdPath, arguments)
                {
                    RedirectStandardError = true,
                    RedirectStandardOutput = returnOutput,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                Task<string> stderrTask, stdoutTask;
                try
                {
                    // No timeout is given here, unlike the RabbitMQ tool; only the token can end a
                    // tool that hangs.
                    var exitTask = proc.RunAsync(token);

                    // If the process has been completed, propagate any exception before reading output.
                    if (exitTask.IsFaulted)
                    {
                        await exitTask.ConfigureAwait(false);
                    }

                    // Both pipes are read at the same time as the exit wait so that neither one
                    // fills and blocks the child process.
                    stderrTask = ReadFirstLineAndDrainAsync(proc.StandardError);
                    stdoutTask = returnOutput ? proc.StandardOutput.ReadToEndAsync() : Task.FromResult(string.Empty);
                    proc.StandardInput.Close();
                    await Task.WhenAll(exitTask, stderrTask, stdoutTask).ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    // Wrap a raised exception in a different type to minimize the implementation details exposed to API consumers.
                    throw new SkylineException(string.Format(LocalizedStrings.UnableToRunWebServerConfig, exc.Message), exc);
                }

                if (proc.ExitCode != 0)
                {
                    // The message carries the first stderr line, which is empty when the tool
                    // wrote nothing to stderr.
                    throw new SkylineException(string.Format(LocalizedStrings.RunningWebServerConfigError, proc.ExitCode, stderrTask.Result));
                }

                return stdoutTask.Result;
            }
        }

        /// <summary>
        /// The remaining lines must still be read to end-of-stream; otherwise the child could block
        /// writing to a full stderr pipe.
        /// </summary>
        private static async Task<string> ReadFirstLineAndDrainAsync(StreamReader reader)
        {
            // In the event of an error, the server configurator will write all output to stderr, one line per error.
            // When there's an error with the input, present the first error as the reason because it's usually the most informative.
            var result = await reader.ReadLineAsync().ConfigureAwait(false);
            string line;
            do
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            while (line != null);

            return result ?? string.Empty;
        }

        // Used when deserializing the server summary from the CLI app.
        [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Used for deserialization")]
        private class ServerSummary
        {
            [YamlMember(Alias = "state")]
            public string State { get; set; }
        }
    }
}
