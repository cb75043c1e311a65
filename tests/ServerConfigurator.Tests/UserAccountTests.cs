/*
 * Tests the service-account settings of the file-ingestion component: how the account kind loads
 * from the service descriptor JSON, which fields are required, and what is saved back. A password
 * is stored only after encryption with the RSA public key read from the application data
 * directory. Each test writes the descriptor and, where needed, the public key, and Dispose
 * deletes both. The first test runs the whole component over the message bus and also checks the
 * output path saved to the configuration file. The others drive UserAccountViewModel directly
 * through load, edit, ApplyChanges and SaveConfigurationAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The service account job of the file-ingestion component and the rules it rests on.
    /// </summary>
    [Collection("Bus")]
    public sealed class UserAccountTests : IDisposable
    {
        private readonly BusFixture _bus;
        /// <summary>
        /// A fresh 1024-bit key pair per test: the public half is written as XML for the code under
        /// test, and the private half decrypts what that code saved.
        /// </summary>
        private readonly RSACryptoServiceProvider _keyPair = new RSACryptoServiceProvider(1024);

        public UserAccountTests(BusFixture bus)
        {
            _bus = bus;
        }

        private string DescriptorPath => Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, "FileIngestion.json");

        private string PublicKeyPath => Path.Combine(SkylinePathConstants.ApplicationDataDirectory, ServiceDescriptorUtilities.PublicKeyFileName);

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so tests that never write the
            // public key still clean up.
            File.Delete(DescriptorPath);
            File.Delete(PublicKeyPath);
            _keyPair.Dispose();
        }

        [Fact]
        public async Task AppliedSpecificAccountIsWrittenEncryptedAndOutputPathSaved()
        {
            File.WriteAllText(PublicKeyPath, _keyPair.ToXmlString(false));
            // A descriptor with no password whose account name, as asserted below, loads as
            // NetworkService.
            WriteDescriptor("*S-1-5-20", null);
            var notifier = new TestNotifier();
            var scheduler = new TestRestartScheduler();
            var output = Directory.CreateDirectory(Path.Combine(_bus.Root, "Output")).FullName;

            using (var connection = new MessageBusConnection())
            {
                var component = (FileIngestionSkylineServiceComponentViewModel)new SkylineServiceViewModelFactory(connection, notifier)
                    .CreateViewModel(new SkylineService("FileIngestion", SkylineEnvironmentConstants.DefaultServiceGroupName));
                // Loading is cancelled after five seconds, so a bus that never answers fails the
                // test instead of hanging it.
                using (var cancel = new CancellationTokenSource(5000))
                {
                    await component.ShowComponentAsync(cancel.Token);
                }

                // The cast to the concrete type exposes the settable account properties.
                var account = (UserAccountViewModel)component.UserAccount;
                Assert.Equal(UserAccountType.NetworkService, account.UserAccountType);

                account.UserAccountType = UserAccountType.SpecificUserAccount;
                account.UserAccountName = "ingest-account";
                account.UserAccountPassword = "secret";
                component.OutputPath.Value = output;
                // With a public key present, a specific account with both a name and a password
                // passes validation.
                Assert.Empty(notifier.OpenIssues);
                Assert.Contains((IComponentViewModel)component, notifier.Changed);

                await component.ApplyChangesAsync(scheduler);
            }

            var descriptor = JObject.Parse(File.ReadAllText(DescriptorPath));
            Assert.Equal("ingest-account", (string)descriptor["UserAccountName"]);
            // The saved password is Base64 of RSA ciphertext with OAEP padding (Decrypt's true
            // argument), wrapping the password's UTF-8 bytes.
            var decrypted = _keyPair.Decrypt(Convert.FromBase64String((string)descriptor["UserAccountPassword"]), true);
            Assert.Equal("secret", Encoding.UTF8.GetString(decrypted));
            // Name and Arguments, which the view model does not edit, survive the rewrite
            // unchanged.
            Assert.Equal("FileIngestion", (string)descriptor["Name"]);
            Assert.Equal(new JArray("a", "b"), descriptor["Arguments"]);

            var sections = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_bus.ConfigurationFile));
            // The output path goes to the configuration file, not to the descriptor.
            Assert.Equal(output, sections["FileIngestion"]["OutputPath"]);
            // Contains rather than Equal, since the component may schedule other restarts as well.
            Assert.Contains("FileIngestion", scheduler.Services);
        }

        [Fact]
        public async Task PasswordForSpecificAccountIsRefusedWithoutPublicKey()
        {
            WriteDescriptor("*S-1-5-20", null);
            // Built from just the service name and the descriptor file name, with no bus
            // connection.
            var account = new UserAccountViewModel("FileIngestion", "FileIngestion.json");
            await account.LoadConfigurationAsync(CancellationToken.None);

            account.UserAccountType = UserAccountType.SpecificUserAccount;
            account.UserAccountName = "ingest-account";
            account.UserAccountPassword = "secret";

            // Without a public key file, the password is refused with the missing-key message and
            // the field is left empty.
            Assert.Equal(LocalizedStrings.PublicKeyNotFound, account.ValidationError);
            Assert.Single(account.GetErrors("UserAccountPassword"));
            Assert.True(string.IsNullOrEmpty(account.UserAccountPassword));

            account.ApplyChanges();
            await account.SaveConfigurationAsync(new TestRestartScheduler());
            var descriptor = JObject.Parse(File.ReadAllText(DescriptorPath));
            Assert.Equal("ingest-account", (string)descriptor["UserAccountName"]);
            // The name is saved, and the password key is left out entirely.
            Assert.Null(descriptor["UserAccountPassword"]);
        }

        [Fact]
        public async Task SpecificAccountRequiresNameButBuiltInAccountDoesNot()
        {
            WriteDescriptor("*S-1-5-20", null);
            var account = new UserAccountViewModel("FileIngestion", "FileIngestion.json");
            await account.LoadConfigurationAsync(CancellationToken.None);
            Assert.False(account.HasErrors);

            account.UserAccountType = UserAccountType.SpecificUserAccount;
            // Switching to a specific account with no name fails on the name field.
            Assert.Equal(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.UserName), account.ValidationError);
            Assert.Single(account.GetErrors("UserAccountName"));

            account.UserAccountName = "ingest-account";
            Assert.False(account.HasErrors);
            account.UserAccountName = string.Empty;
            Assert.True(account.HasErrors);

            // Choosing a built-in account drops the name requirement and clears every error.
            account.UserAccountType = UserAccountType.LocalService;
            Assert.False(account.HasErrors);
            Assert.Null(account.ValidationError);
        }

        [Theory]
        [InlineData(UserAccountType.System, null)]
        [InlineData(UserAccountType.LocalService, "*S-1-5-19")]
        public async Task BuiltInAccountClearsNameAndPassword(UserAccountType type, string savedName)
        {
            // The descriptor starts as a specific account with a stored password.
            WriteDescriptor("ingest-account", "c2VjcmV0");
            var account = new UserAccountViewModel("FileIngestion", "FileIngestion.json");
            await account.LoadConfigurationAsync(CancellationToken.None);
            Assert.Equal(UserAccountType.SpecificUserAccount, account.UserAccountType);
            Assert.Equal("ingest-account", account.UserAccountName);
            var cleared = false;
            // Subscribed before the type changes, so the event is caught whenever it is raised
            // between the change and the save.
            account.UserAccountPasswordCleared += (s, e) => cleared = true;

            account.UserAccountType = type;
            account.ApplyChanges();
            var scheduler = new TestRestartScheduler();
            await account.SaveConfigurationAsync(scheduler);

            Assert.True(cleared);
            // After the clear, the password field is back in editing mode.
            Assert.True(account.IsEditingUserAccountPassword);
            Assert.True(string.IsNullOrEmpty(account.UserAccountName));
            Assert.True(string.IsNullOrEmpty(account.UserAccountPassword));
            var descriptor = JObject.Parse(File.ReadAllText(DescriptorPath));
            // Per the theory data, System saves no name and LocalService saves *S-1-5-19; neither
            // saves a password.
            Assert.Equal(savedName, (string)descriptor["UserAccountName"]);
            Assert.Null(descriptor["UserAccountPassword"]);
            Assert.Equal(new[] { "FileIngestion" }, scheduler.Services);
        }

        private void WriteDescriptor(string accountName, string password)
        {
            var descriptor = new JObject
            {
                ["Name"] = "FileIngestion",
                ["Arguments"] = new JArray("a", "b"),
                ["UserAccountName"] = accountName,
            };
            // A null password is left out rather than written as null, so the descriptor has no
            // password key at all.
            if (password != null)
            {
                descriptor["UserAccountPassword"] = password;
            }

            File.WriteAllText(DescriptorPath, descriptor.ToString());
        }
    }
}
