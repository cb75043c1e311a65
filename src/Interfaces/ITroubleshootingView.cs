namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The dialogs the troubleshooter shows.
    /// </summary>
    public interface ITroubleshootingView
    {
        /// <summary>
        /// Asks where to save the report; returns null when cancelled.
        /// </summary>
        string ShowGenerateReportPrompt();
    }
}
