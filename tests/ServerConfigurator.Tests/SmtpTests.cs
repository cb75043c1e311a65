/*
 * Exercises the SMTP component view model, built by the view-model factory over a live message-bus
 * connection. It covers loading settings from the shared configuration file, saving edits back,
 * and the validation that opens and closes apply issues on the recording notifier. The bus fixture
 * owns the configuration file and is shared by every class in the "Bus" collection, so each test
 * writes what it needs before reading. The validation tests never load configuration: they set
 * properties and read the notifier's open issues after each assignment, because an issue closes as
 * soon as the value is mended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The SMTP service's settings, loaded from and saved to the configuration-service stand-in.
    /// </summary>
    [Collection("Bus")]
    public sealed class SmtpTests : IDisposable
    {
        /// <summary>
        /// Injected by xUnit once for the whole "Bus" collection; supplies the configuration file
        /// path and the root folder.
        /// </summary>
        private readonly BusFixture _bus;
        private readonly MessageBusConnection _connection = new MessageBusConnection();
        private readonly TestNotifier _notifier = new TestNotifier();
        /// <summary>
        /// Typed through Assert.IsType, so a factory that returns any other view model fails in the
        /// constructor rather than as a cast error later.
        /// </summary>
        private readonly SmtpSkylineServiceComponentViewModel _smtp;

        public SmtpTests(BusFixture bus)
        {
            _bus = bus;
            var factory = new SkylineServiceViewModelFactory(_connection, _notifier);
            _smtp = Assert.IsType<SmtpSkylineServiceComponentViewModel>(
                factory.CreateViewModel(new SkylineService("Smtp", SkylineEnvironmentConstants.DefaultServiceGroupName)));
        }

        public void Dispose()
        {
            // The view model is disposed first, while the connection it was built on is still
            // open.
            _smtp.Dispose();
            _connection.Dispose();
        }

        [Fact]
        public async Task ShowLoadsSettingsAndApplySavesThemAndSchedulesRestart()
        {
            // The file holds one object per service, each a map of string keys to string values;
            // numbers and booleans are stored as text, which is why Port and Timeout compare as
            // strings below.
            File.WriteAllText(_bus.ConfigurationFile, JsonConvert.SerializeObject(new Dictionary<string, Dictionary<string, string>>
            {
                ["Smtp"] = new Dictionary<string, string>
                {
                    ["Host"] = "smtp.old.test",
                    ["Port"] = "25",
                    ["UseSSL"] = "true",
                    ["RequireAuthentication"] = "true",
                    ["UserName"] = "olduser",
                    ["Password"] = "oldpass",
                    ["TimeoutSeconds"] = "30",
                    ["FromAddress"] = "old@example.com",
                    ["TestMode"] = "true"
                }
            }));

            // Loads over the message bus from the configuration service the fixture started, which
            // reads this file.
            await _smtp.ShowComponentAsync(CancellationToken.None);

            Assert.True(_smtp.IsConfigurationLoaded);
            Assert.Equal("smtp.old.test", _smtp.Host);
            Assert.Equal("25", _smtp.Port);
            Assert.True(_smtp.UseSsl);
            Assert.True(_smtp.RequireAuthentication);
            Assert.Equal("olduser", _smtp.UserName);
            Assert.Equal("oldpass", _smtp.Password);
            Assert.Equal("30", _smtp.Timeout);
            Assert.Equal("old@example.com", _smtp.FromAddress);
            // Every loaded value passes validation, so no apply issue is open.
            Assert.Empty(_notifier.OpenIssues);

            _smtp.Host = "smtp.new.test";
            _smtp.Port = "587";
            _smtp.UseSsl = false;
            _smtp.UserName = "newuser";
            _smtp.Password = "newpass";
            _smtp.Timeout = "60";
            _smtp.FromAddress = "new@example.com";
            // Any of these edits registers the component as changed with the notifier.
            Assert.Contains(_smtp, _notifier.Changed);

            var scheduler = new TestRestartScheduler();
            await _smtp.ApplyChangesAsync(scheduler);

            // Reads the file back directly to see exactly what the configuration service wrote.
            var saved = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_bus.ConfigurationFile))["Smtp"];
            // RequireAuthentication was left untouched and saves as true, while TestMode was
            // loaded as true yet saves as false without any edit.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Host"] = "smtp.new.test",
                ["Port"] = "587",
                ["UseSSL"] = "false",
                ["RequireAuthentication"] = "true",
                ["UserName"] = "newuser",
                ["Password"] = "newpass",
                ["TimeoutSeconds"] = "60",
                ["FromAddress"] = "new@example.com",
                ["TestMode"] = "false"
            }, saved);
            // Only the SMTP service is scheduled for restart; ScheduleAllServiceRestart is not
            // called.
            Assert.Equal(new[] { "Smtp" }, scheduler.Services);
        }

        [Fact]
        public void InvalidPortRaisesApplyIssueUntilMended()
        {
            // Both zero and a non-number fail with the same message, and each check expects
            // exactly one open issue, so a second bad value does not leave two open.
            _smtp.Port = "0";
            AssertSingleIssue(LocalizedStrings.InvalidPortError);
            _smtp.Port = "text";
            AssertSingleIssue(LocalizedStrings.InvalidPortError);

            // A valid port closes the open issue.
            _smtp.Port = "25";
            Assert.Empty(_notifier.OpenIssues);
        }

        [Fact]
        public void InvalidSenderRaisesApplyIssueUntilMended()
        {
            // A configuration without a sender loads null, which is required.
            _smtp.FromAddress = null;
            // A missing sender gives the required-field message, naming the From address field.
            AssertSingleIssue(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.FromAddress));

            _smtp.FromAddress = "not an address";
            // A malformed address gives the invalid-email message rather than the required-field
            // one.
            AssertSingleIssue(LocalizedStrings.InvalidEmailError);

            _smtp.FromAddress = "sender@example.com";
            Assert.Empty(_notifier.OpenIssues);
        }

        [Fact]
        public void AuthenticationWithoutUserNameRaisesApplyIssueUntilMended()
        {
            // With a password set but no user name, requiring authentication raises exactly one
            // issue, and it is about the user name.
            _smtp.Password = "secret";
            _smtp.RequireAuthentication = true;
            AssertSingleIssue(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.UserName));

            _smtp.UserName = "user";
            Assert.Empty(_notifier.OpenIssues);

            // Turning authentication off drops the requirement.
            _smtp.UserName = string.Empty;
            // Emptying the name reopens a single issue, because authentication is still required.
            Assert.Single(_notifier.OpenIssues);
            _smtp.RequireAuthentication = false;
            Assert.Empty(_notifier.OpenIssues);
        }

        [Fact]
        public void SmtpsPortShowsWarning()
        {
            // Port 465 only sets the warning flag; it is a valid port and raises no issue.
            _smtp.Port = "465";
            Assert.True(_smtp.ShowSmtpsPortWarning);
            Assert.Empty(_notifier.OpenIssues);

            _smtp.Port = "587";
            Assert.False(_smtp.ShowSmtpsPortWarning);
        }

        /// <summary>
        /// Every SMTP issue wraps the field-level message in the SMTP configuration format; for
        /// example, the invalid-port message becomes its argument. Assert.Single also fails when
        /// more than one issue is open.
        /// </summary>
        private void AssertSingleIssue(string error)
        {
            Assert.Equal(string.Format(LocalizedStrings.SmtpConfigurationInvalidError, error), Assert.Single(_notifier.OpenIssues));
        }
    }
}
