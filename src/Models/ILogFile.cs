using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A log file or folder of log files that can be copied into a <see cref="SystemReport"/>.
    /// </summary>
    public interface ILogFile
    {
        /// <summary>
        /// Gets the name of the entry in the report's log folder, which is also the report's key.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the human-readable description of the log.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the path the log is read from.
        /// </summary>
        string SourcePath { get; }

        /// <summary>
        /// Copies the log into the archive, under <paramref name="folder"/>.
        /// </summary>
        /// <param name="archive">The archive to write to.</param>
        /// <param name="folder">The folder of the archive that holds the logs.</param>
        /// <returns>The names of the entries that were added, or null when the entry is only <see cref="Name"/>.</returns>
        /// <exception cref="FileNotFoundException">The log does not exist.</exception>
        Task<IEnumerable<string>> WriteToArchiveAsync(ZipArchive archive, string folder);
    }
}
