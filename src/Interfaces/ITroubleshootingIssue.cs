namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// An issue detected by the troubleshooter; disposing it removes the issue.
    /// </summary>
    public interface ITroubleshootingIssue : IDescriptiveHandle
    {
        /// <summary>
        /// Queues a search for resolutions to this issue.
        /// </summary>
        void RequestInvestigation(InvestigateTroubleshootingIssueAsyncCallback callback);
    }
}
