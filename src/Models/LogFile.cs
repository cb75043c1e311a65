using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A single log file that is copied into a report as <c>&lt;folder&gt;/&lt;Name&gt;</c>.
    /// </summary>
    internal sealed class LogFile : ILogFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogFile"/> class.
        /// </summary>
        /// <param name="path">The path of the log file.</param>
        /// <param name="name">The name of the entry in the report.</param>
        /// <param name="description">The description of the log file.</param>
        public LogFile(string path, string name, string description)
        {
            SourcePath = path;
            Name = name;
            Description = description;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public string Description { get; }

        /// <inheritdoc/>
        public string SourcePath { get; }

        /// <inheritdoc/>
        public async Task<IEnumerable<string>> WriteToArchiveAsync(ZipArchive archive, string folder)
        {
            if (!File.Exists(SourcePath))
            {
                throw new FileNotFoundException(null, SourcePath);
            }

            await CopyToArchiveAsync(archive, SourcePath, folder + "/" + Name).ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Copies a file into a new archive entry. The file is opened with write sharing, so a log
        /// that a running service holds open is still read.
        /// </summary>
        internal static async Task CopyToArchiveAsync(ZipArchive archive, string sourcePath, string entryName)
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096, true))
            using (var target = archive.CreateEntry(entryName).Open())
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }
        }
    }
}
