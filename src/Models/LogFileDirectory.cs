using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A folder of log files that is copied into a report under <c>&lt;folder&gt;/&lt;Name&gt;/</c>.
    /// </summary>
    internal sealed class LogFileDirectory : ILogFile
    {
        private readonly bool _recursive;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogFileDirectory"/> class.
        /// </summary>
        /// <param name="path">The path of the folder.</param>
        /// <param name="name">The name of the folder in the report.</param>
        /// <param name="description">The description of the log files.</param>
        /// <param name="recursive">Whether the files of subfolders are included too.</param>
        public LogFileDirectory(string path, string name, string description, bool recursive)
        {
            SourcePath = path;
            Name = name;
            Description = description;
            _recursive = recursive;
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
            if (!Directory.Exists(SourcePath))
            {
                throw new FileNotFoundException(null, SourcePath);
            }

            var root = Path.GetFullPath(SourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var files = Directory.GetFiles(root, "*",
                _recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            var added = new List<string>();
            foreach (var file in files)
            {
                // Entry names use forward slashes, whatever the separator of the source path.
                var relativePath = file.Substring(root.Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/');
                var entryName = folder + "/" + Name + "/" + relativePath;
                await LogFile.CopyToArchiveAsync(archive, file, entryName).ConfigureAwait(false);
                added.Add(entryName);
            }

            return added;
        }
    }
}
