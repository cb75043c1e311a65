using System.ComponentModel;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Data of the event raised when a folder is about to be chosen; setting Cancel keeps the
    /// dialog open.
    /// </summary>
    public sealed class SelectingFolderEventArgs : CancelEventArgs
    {
        public SelectingFolderEventArgs(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// Gets the folder about to be chosen.
        /// </summary>
        public string Folder { get; }
    }
}
