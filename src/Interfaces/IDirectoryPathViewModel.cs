using System.ComponentModel;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// An editable directory path with a browse dialog.
    /// </summary>
    public interface IDirectoryPathViewModel : IConfigurationDataProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the title of the browse dialog.
        /// </summary>
        string BrowseTitle { get; }

        /// <summary>
        /// Gets whether the directory does not exist.
        /// </summary>
        bool IsMissing { get; }

        /// <summary>
        /// Gets whether the path is on a network drive.
        /// </summary>
        bool IsNetworkPath { get; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Prepares the path for editing.
        /// </summary>
        void BeginEdit();

        /// <summary>
        /// Ends editing the path.
        /// </summary>
        void EndEdit();

        /// <summary>
        /// Returns a message about the path, or null when it is fine.
        /// </summary>
        string ValidatePath(string path);
    }
}
