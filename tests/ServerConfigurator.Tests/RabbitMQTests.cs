/*
 * Tests the RabbitMQ component's certificate names, which are stored in tls_configuration.json
 * under the bus fixture's root. The constructor copies a stub rabbitmqconfig.exe into the
 * fixture's Application folder, marks it runnable, and seeds the file with one name. The tests
 * then edit the names and apply. A valid edit must be saved, verified by the stub, and followed by
 * an all-service restart. A blank name must make the stub fail, end in a SkylineException carrying
 * the exit code, and leave no restart scheduled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The broker's certificate names, kept in tls_configuration.json and verified by rabbitmqconfig.exe.
    /// The Windows service behind the component is not reached: Mono's ServiceController is not
    /// implemented, so connecting and control are left out.
    /// </summary>
    [Collection("Bus")]
    public sealed class RabbitMQTests : IDisposable
    {
        private readonly string _configurationFile;
        private readonly TestNotifier _notifier = new TestNotifier();
        private readonly TestRestartScheduler _restarts = new TestRestartScheduler();
        private readonly MessageBusConnection _connection = new MessageBusConnection();
        private readonly RabbitMQComponentViewModel _rabbitMQ;

        public RabbitMQTests(BusFixture bus)
        {
            var tool = Path.Combine(bus.Root, "Application", "rabbitmqconfig.exe");
            // Overwrite is allowed because every test's constructor copies the stub again.
            File.Copy(FindStub("rabbitmqconfig.exe"), tool, true);
            MakeExecutable(tool);
            _configurationFile = Path.Combine(bus.Root, "Data", "Certificates", "tls_configuration.json");
            Directory.CreateDirectory(Path.GetDirectoryName(_configurationFile));
            File.WriteAllText(_configurationFile, "{ \"SubjectAltNames\": [ \"server.local\" ] }");

            // The component takes the troubleshooting view model as a dependency, which is built
            // here with no second argument.
            var troubleshooting = new TroubleshootingComponentViewModel(_notifier, null);
            _rabbitMQ = new RabbitMQComponentViewModel(_connection, _notifier, troubleshooting);
        }

        public void Dispose()
        {
            _rabbitMQ.Dispose();
            _connection.Dispose();
            File.Delete(_configurationFile);
        }

        [Fact]
        public async Task AddedCertificateNameIsSavedAndVerified()
        {
            await _rabbitMQ.ShowComponentAsync(CancellationToken.None);
            // The names list ends with one empty entry, which is where a new name is typed.
            Assert.Equal(new[] { "server.local", "" }, _rabbitMQ.CertificateNames.Values());
            // Loading the names alone must not report the component as changed.
            Assert.Empty(_notifier.Changed);

            // Filling in the trailing empty entry adds a name and marks the component changed.
            _rabbitMQ.CertificateNames.Last().Value = "other.local";
            Assert.Contains(_rabbitMQ, _notifier.Changed);

            await _rabbitMQ.ApplyChangesAsync(_restarts);

            var saved = JsonConvert.DeserializeObject<TlsConfiguration>(File.ReadAllText(_configurationFile));
            Assert.Equal(new[] { "server.local", "other.local" }, saved.SubjectAltNames);
            // The stand-in succeeds only for --verify-certificate with a name listed.
            Assert.Contains(LocalizedStrings.VerifyingCertificate, _notifier.BusyTexts);
            // A successful certificate change schedules the restart of all services.
            Assert.True(_restarts.All);
        }

        [Fact]
        public async Task FailingVerificationIsASkylineExceptionWithItsExitCode()
        {
            await _rabbitMQ.ShowComponentAsync(CancellationToken.None);
            // Blanking the only name leaves no names to verify.
            _rabbitMQ.CertificateNames[0].Value = " ";

            var error = await Assert.ThrowsAsync<SkylineException>(() => _rabbitMQ.ApplyChangesAsync(_restarts));

            // The error message carries the tool's exit code, which is 2 here.
            Assert.Equal(string.Format(LocalizedStrings.RunningRabbitMQConfigurationError, 2), error.Message);
            // The blank name was dropped and the file was written with an empty list before the
            // verification failed.
            Assert.Empty(JsonConvert.DeserializeObject<TlsConfiguration>(File.ReadAllText(_configurationFile)).SubjectAltNames);
            // A failed verification schedules no restart.
            Assert.False(_restarts.All);
        }

        /// <summary>
        /// Finds a file of the repository's stubs/tools folder above the test assembly.
        /// </summary>
        internal static string FindStub(string name)
        {
            // The search walks up from the test assembly's folder until the filesystem root, where
            // Parent is null.
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var path = Path.Combine(folder.FullName, "stubs", "tools", name);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // The name is reported as the missing file's name, and the message is left at its
            // default.
            throw new FileNotFoundException(null, name);
        }

        /// <summary>
        /// Sets the run bit, which a copied file may lose.
        /// </summary>
        internal static void MakeExecutable(string path)
        {
            // The path is quoted so that folders with spaces pass as one argument. UseShellExecute
            // is false so chmod runs directly.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
        }
    }
}
