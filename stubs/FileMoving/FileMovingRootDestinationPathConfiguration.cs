// Replaces FileMovingRootDestinationPathConfiguration of the file-moving service's library
// (NationalInstruments.Skyline.FileMoving.FileIngestionObjects).
namespace NationalInstruments.Skyline.FileMoving.FileIngestionObjects
{
    /// <summary>
    /// One root folder the file-moving service can move files to.
    /// </summary>
    public sealed class FileMovingRootDestinationPathConfiguration
    {
        /// <summary>
        /// Gets or sets the name shown for the destination.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the destination's root folder.
        /// </summary>
        public string Path { get; set; }
    }
}
