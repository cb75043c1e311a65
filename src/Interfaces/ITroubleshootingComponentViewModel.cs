using System.Collections.Generic;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The troubleshooter: collects the issues that components detect and the sources of the
    /// technical-support report.
    /// </summary>
    public interface ITroubleshootingComponentViewModel : IComponentViewModel
    {
        /// <summary>
        /// Gets the open issues.
        /// </summary>
        IReadOnlyList<ITroubleshootingIssue> DetectedIssues { get; }

        /// <summary>
        /// Gets whether any issue is open.
        /// </summary>
        bool HasDetectedIssues { get; }

        /// <summary>
        /// Gets or sets whether components are still being checked for issues.
        /// </summary>
        bool IsCheckingForIssues { get; set; }

        /// <summary>
        /// Adds a contributor to the report; returns whether it was new.
        /// </summary>
        bool AddReportSource(ISystemReportSource source);

        /// <summary>
        /// Opens an issue with no investigation.
        /// </summary>
        ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description);

        /// <summary>
        /// Opens an issue and queues its investigation, if any.
        /// </summary>
        ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description,
            InvestigateTroubleshootingIssueAsyncCallback investigation);
    }
}
