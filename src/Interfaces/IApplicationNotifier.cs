using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// What components tell the application: busy sessions, apply issues, changes and requests to
    /// be shown.
    /// </summary>
    public interface IApplicationNotifier
    {
        /// <summary>
        /// Gets whether a busy session is open.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Opens a busy session that lasts until the returned handle is disposed.
        /// </summary>
        IDescriptiveHandle BeginBusySession(string description);

        /// <summary>
        /// Opens an apply issue that also carries a short text, such as a validation error.
        /// </summary>
        DescriptiveHandleWithShortText CreateApplyIssueWithShortText(IComponentViewModel owner, string description, string shortText);

        /// <summary>
        /// Marks a component as having changes to apply.
        /// </summary>
        void NotifyComponentChanged(IComponentViewModel component);

        /// <summary>
        /// Shows the component as the detail component.
        /// </summary>
        void RequestAttention(IComponentViewModel component);
    }
}
