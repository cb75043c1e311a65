using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// A component for one service run by the service manager.
    /// </summary>
    public interface ISkylineServiceComponentViewModel : IComponentViewModel, ISystemReportSource
    {
        /// <summary>
        /// Gets the service name with its service group.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Gets whether the component has a detail view.
        /// </summary>
        bool HasDetails { get; }

        /// <summary>
        /// Gets whether the service is running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Gets or sets the time the service was launched.
        /// </summary>
        DateTime LaunchTime { get; set; }

        /// <summary>
        /// Gets or sets the state of the service.
        /// </summary>
        ServiceState ServiceState { get; set; }

        /// <summary>
        /// Gets or sets the version of the service.
        /// </summary>
        string Version { get; set; }

        /// <summary>
        /// Looks for an issue, talking to the service when needed; returns null when none is found.
        /// </summary>
        Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting);

        /// <summary>
        /// Looks for an issue without waiting; returns whether one was found or needs investigating.
        /// </summary>
        bool TryDetectIssue(ITroubleshootingComponentViewModel troubleshooting, out IDescriptiveHandle issue);
    }
}
