namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The dialogs that view models show without touching WPF types.
    /// </summary>
    public interface IViewServices
    {
        /// <summary>
        /// Gets the troubleshooter's dialogs.
        /// </summary>
        ITroubleshootingView Troubleshooting { get; }

        /// <summary>
        /// Shows an error message.
        /// </summary>
        void ShowError(string title, string message);
    }
}
