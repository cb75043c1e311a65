using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Provides access to the RabbitMQ service configuration.
    /// </summary>
    public sealed class RabbitMQConfig
    {
        private readonly string _rabbitMQConfigPath;

        // Upper bound, in milliseconds, for the RabbitMQ configuration tool to finish.
        private const int RabbitMQConfigTimeout = 60000;

        /// <summary>
        /// Initializes a new instance of the <see cref="RabbitMQConfig"/> class.
        /// </summary>
        /// <param name="rabbitMQConfigPath">The file path to the executable used to configure RabbitMQ.</param>
        public RabbitMQConfig(string rabbitMQConfigPath)
        {
            _rabbitMQConfigPath = rabbitMQConfigPath;
        }

        /// <summary>
        /// Reads a TLS configuration file.
        /// </summary>
        /// <param name="configurationFile">The path to the configuration file to read.</param>
        /// <returns>A <see cref="TlsConfiguration"/> object containing the current configuration.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="configurationFile"/> is <see langword="null"/>.</exception>
        public TlsConfiguration ReadTlsConfiguration(string configurationFile)
        {
            if (configurationFile == null)
            {
                throw new ArgumentNullException(nameof(configurationFile));
            }

            // If the configuration file does not exist, create a (default) TLS configuration.
            if (!File.Exists(configurationFile))
            {
                return new TlsConfiguration();
            }

            // A file that holds only "null" deserializes to null, so the fallback keeps the result
            // non-null; malformed JSON still throws from the deserializer.
            return JsonConvert.DeserializeObject<TlsConfiguration>(File.ReadAllText(configurationFile, Encoding.UTF8)) ?? new TlsConfiguration();
        }

        /// <summary>
        /// Runs the RabbitMQ configuration tool with the specified arguments and waits for it to finish.
        /// </summary>
        /// <param name="arguments">The command-line arguments to pass to the RabbitMQ configuration tool.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task RunRabbitMQConfigAsync(string arguments, CancellationToken token)
        {
            // Execute the RabbitMQ configuration tool.
            using (var proc = new Process())
            {
                // Only stderr and stdin are redirected; stdout goes to the inherited handle and is
                // never read here.
                proc.StartInfo = new ProcessStartInfo(_rabbitMQConfigPath, arguments)
                {
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                try
                {
                    // RunAsync is given the 60000 ms bound and the token, so a hung tool ends in a
                    // faulted or canceled task rather than blocking forever.
                    var exitTask = proc.RunAsync(RabbitMQConfigTimeout, token);

                    // If the process has been completed, propagate any exception before reading output.
                    if (exitTask.IsFaulted)
                    {
                        // A task that already faulted, for example because the process failed to
                        // start, is awaited here so its exception surfaces before StandardError is
                        // touched on a process that may not exist.
                        await exitTask.ConfigureAwait(false);
                    }

                    // Start reading output and close the input stream.
                    var outputTask = proc.StandardError.ReadToEndAsync();
                    // Closing stdin gives the tool end-of-input, so it cannot stall waiting on the
                    // console.
                    proc.StandardInput.Close();
                    // Waiting for both exit and stderr drains the pipe, so a tool that writes a
                    // lot of error text cannot deadlock on a full buffer.
                    await Task.WhenAll(exitTask, outputTask).ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    // Wrap a raised exception in a different type to minimize the implementation details exposed to API consumers.
                    throw new SkylineException(string.Format(LocalizedStrings.UnableToRunRabbitMQConfig, exc.Message), exc);
                }

                // ExitCode is read only after the wait succeeds; any failure to run has already
                // been wrapped and thrown above.
                if (proc.ExitCode != 0)
                {
                    throw new SkylineException(string.Format(LocalizedStrings.RunningRabbitMQConfigurationError, proc.ExitCode));
                }
            }
        }

        /// <summary>
        /// Writes a TLS configuration to file.
        /// </summary>
        /// <param name="configuration">The configuration to write.</param>
        /// <param name="configurationFile">The path to the configuration file.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="configuration"/> or <paramref name="configurationFile"/> is <see langword="null"/>.</exception>
        public async Task WriteTlsConfigurationAsync(TlsConfiguration configuration, string configurationFile)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (configurationFile == null)
            {
                throw new ArgumentNullException(nameof(configurationFile));
            }

            // Ensure that directory to host the settings file exists.
            var directory = Path.GetDirectoryName(configurationFile);
            // Path.GetDirectoryName returns an empty string for a bare file name, and
            // CreateDirectory rejects an empty string, so the file path is expected to include a
            // directory.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Serialize JSON in settings file.
            var json = JsonConvert.SerializeObject(configuration, Formatting.Indented);
            var bytes = Encoding.UTF8.GetBytes(json);
            // FileMode.Create truncates any existing file, so a shorter configuration leaves no
            // stale tail. FileShare.None blocks other readers during the write, and the final true
            // requests asynchronous I/O.
            using (var stream = new FileStream(configurationFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }
    }
}
