using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// Searches for resolutions to a detected issue.
    /// </summary>
    /// <param name="troubleshooting">The troubleshooter running the investigation.</param>
    /// <param name="issue">The issue being investigated.</param>
    public delegate Task InvestigateTroubleshootingIssueAsyncCallback(ITroubleshootingComponentViewModel troubleshooting, IDescriptiveHandle issue);
}
