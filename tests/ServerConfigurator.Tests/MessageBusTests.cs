using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The message-bus connection and the configuration manager built on it, against the
    /// configuration-service stand-in.
    /// </summary>
    [Collection("Bus")]
    public sealed class MessageBusTests : IDisposable
    {
        private readonly BusFixture _bus;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own connection.
        /// </summary>
        private readonly MessageBusConnection _connection = new MessageBusConnection();

        public MessageBusTests(BusFixture bus)
        {
            _bus = bus;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        [Fact]
        public async Task ConfigurationManagerLoadsAndSavesSectionAndSchedulesRestart()
        {
            // A second section is seeded so the save can be shown to leave other sections as they
            // were.
            WriteSections(new Dictionary<string, Dictionary<string, string>>
            {
                ["Test"] = new Dictionary<string, string> { ["A"] = "1" },
                ["Other"] = new Dictionary<string, string> { ["A"] = "other" }
            });
            // The manager is for service "TestService" and reads section "Test".
            var manager = new SkylineServiceConfigurationManager("TestService", "Test", _connection);
            var scheduler = new TestRestartScheduler();

            var configuration = await manager.LoadConfigurationAsync(CancellationToken.None);
            Assert.Equal("1", configuration["A"]);

            // The dictionary returned by the load is what the save writes back, which is why the
            // new key "B" reaches the file.
            configuration["B"] = "2";
            await manager.SaveConfigurationAsync(scheduler);

            var sections = ReadSections();
            Assert.Equal(new Dictionary<string, string> { ["A"] = "1", ["B"] = "2" }, sections["Test"]);
            Assert.Equal("other", sections["Other"]["A"]);
            // The restart is scheduled under the service name, not under the section name.
            Assert.Equal(new[] { "TestService" }, scheduler.Services);
        }

        [Fact]
        public async Task UnansweredRequestTimesOut()
        {
            // The connect must succeed first, so that only the missing answer causes the 500 ms
            // timeout.
            await _connection.ConnectAsync(CancellationToken.None);

            // No service manager runs on the bus, so nobody answers.
            await Assert.ThrowsAsync<TimeoutException>(() => _connection.PublishSynchronousMessageAsync(
                new SvcMgrGetServiceInfoSnapshotRequest(), m => m.ToSvcMgrGetServiceInfoSnapshotResponse(), 500, CancellationToken.None));
        }

        [Fact]
        public async Task ErrorResponseIsSkylineException()
        {
            // The stand-in answers with an error when it can't read its file.
            File.WriteAllText(_bus.ConfigurationFile, "{ not json");
            // The broken file is removed in finally, so it cannot break later tests in the
            // collection.
            try
            {
                await _connection.ConnectAsync(CancellationToken.None);
                // The error reply surfaces as a SkylineException rather than as a parse or timeout
                // failure.
                await Assert.ThrowsAsync<SkylineException>(() => _connection.PublishSynchronousMessageAsync(
                    new ConfigurationGetKeysRequest("Test"), m => m.ToConfigurationGetKeysResponse(), 5000, CancellationToken.None));
            }
            finally
            {
                File.Delete(_bus.ConfigurationFile);
            }
        }

        [Fact]
        public async Task UnreachableBrokerFailsConnect()
        {
            // Binding to port 0 lets the operating system pick a free port. Stopping the listener
            // leaves that port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var configFolder = Path.Combine(_bus.Root, "Data", "Config");
            // The broker settings file under the fixture's Data/Config folder points the
            // connection at the closed port.
            var settings = Path.Combine(configFolder, "skyline_localhost.json");
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(settings, JsonConvert.SerializeObject(new { Host = "localhost", Port = closedPort }));
            try
            {
                await Assert.ThrowsAsync<SkylineException>(() => _connection.ConnectAsync(CancellationToken.None));
                // A failed connect must not leave the connection marked as connected.
                Assert.False(_connection.IsConnected);
            }
            finally
            {
                // Both the settings file and the AMQP configuration state are cleared, so later
                // tests in the collection use the fixture's broker again.
                File.Delete(settings);
                AmqpConfigurationManager.Reset();
            }
        }

        /// <summary>
        /// The whole configuration file is replaced with these sections.
        /// </summary>
        private void WriteSections(Dictionary<string, Dictionary<string, string>> sections)
        {
            File.WriteAllText(_bus.ConfigurationFile, JsonConvert.SerializeObject(sections));
        }

        private Dictionary<string, Dictionary<string, string>> ReadSections()
        {
            // The whole configuration file is read back as section to key to value.
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_bus.ConfigurationFile));
        }
    }
}
