/*
 * Provides recording implementations of the notifier and restart-scheduler interfaces, plus a
 * collection fixture that sets up a temporary root folder with a configuration service answering
 * on the message bus. Parallel execution is off for the whole assembly, so tests never overlap on
 * the process-wide environment variable, the registry, or the shared configuration file. The
 * notifier keeps every apply issue as a handle that closes on Dispose, which lets a test read
 * which issues are still open after the view model has reacted to an edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Stubs.Hosts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// Stands where the program passes MainViewModel (WPF): records busy sessions, apply issues
    /// and changed components.
    /// </summary>
    internal sealed class TestNotifier : IApplicationNotifier
    {
        /// <summary>
        /// Keeps closed handles as well; OpenIssues filters them out.
        /// </summary>
        public List<Handle> Issues { get; } = new List<Handle>();

        public List<string> BusyTexts { get; } = new List<string>();

        public HashSet<IComponentViewModel> Changed { get; } = new HashSet<IComponentViewModel>();

        /// <summary>
        /// Descriptions of the handles not yet disposed, in creation order.
        /// </summary>
        public IEnumerable<string> OpenIssues => Issues.Where(i => !i.IsClosed).Select(i => i.Description);

        public bool IsBusy => false;

        public IDescriptiveHandle BeginBusySession(string description)
        {
            BusyTexts.Add(description);
            // The returned handle is not stored, so a busy session is recorded only by its text.
            return new Handle(description);
        }

        public IDescriptiveHandle CreateApplyIssue(IComponentViewModel owner, string description)
        {
            var handle = new Handle(description);
            Issues.Add(handle);
            // Creating an issue also marks its owner as changed.
            Changed.Add(owner);
            return handle;
        }

        public DescriptiveHandleWithShortText CreateApplyIssueWithShortText(IComponentViewModel owner, string description, string shortText)
            => new DescriptiveHandleWithShortText(CreateApplyIssue(owner, description), shortText);

        public void NotifyComponentChanged(IComponentViewModel component) => Changed.Add(component);

        public void RequestAttention(IComponentViewModel component)
        {
        }

        internal sealed class Handle : IDescriptiveHandle
        {
            public Handle(string description) => Description = description;

            public string Description { get; set; }

            public bool IsClosed { get; private set; }

            /// <summary>
            /// Disposing more than once just leaves the handle closed.
            /// </summary>
            public void Dispose() => IsClosed = true;
        }
    }

    /// <summary>
    /// Records the restarts that applying schedules.
    /// </summary>
    internal sealed class TestRestartScheduler : IRestartScheduler
    {
        public List<string> Services { get; } = new List<string>();

        /// <summary>
        /// Set once all services are scheduled for restart and never reset.
        /// </summary>
        public bool All { get; private set; }

        public void ScheduleAllServiceRestart() => All = true;

        public void ScheduleSkylineServiceRestart(string serviceName) => Services.Add(serviceName);
    }

    /// <summary>
    /// A temporary SKYLINE_ROOT with the configuration-service stand-in answering on the broker
    /// that .ci/run starts.
    /// </summary>
    public sealed class BusFixture : IDisposable
    {
        public BusFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "configurator-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "Data"));
            Directory.CreateDirectory(Path.Combine(Root, "Application", "ServiceDescriptors"));
            // This variable is process-wide, which is why Dispose clears it again.
            Environment.SetEnvironmentVariable("SKYLINE_ROOT", Root);
            ConfigurationFile = Path.Combine(Root, "configuration.json");
            _configuration = new ConfigurationServiceStandIn(ConfigurationFile);
            // Started only after the file path is fixed, so the service reads and writes that
            // file.
            _configuration.Start();
        }

        public string Root { get; }

        public string ConfigurationFile { get; }

        public void Dispose()
        {
            // The service is stopped before the variable is cleared and the folder deleted.
            _configuration.Dispose();
            Environment.SetEnvironmentVariable("SKYLINE_ROOT", null);
            Directory.Delete(Root, true);
        }

        private readonly ConfigurationServiceStandIn _configuration;
    }

    /// <summary>
    /// Every class marked [Collection("Bus")] shares one BusFixture, created before the first of
    /// them runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Bus")]
    public sealed class BusCollection : ICollectionFixture<BusFixture>
    {
    }
}
