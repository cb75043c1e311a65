using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Provides the facility to prepare and generate a <c>.zip</c> file representing the state of a SystemLink SERVER supplying configuration, log files, and other diagnostic information to software developers and field engineers.
    /// </summary>
    public sealed class SystemReport
    {
        /// <summary>
        /// The lists are created only for the content flags that are set. Null means the section is
        /// excluded, and the add methods skip it silently.
        /// </summary>
        private readonly SortedList<string, ILogFile> _logFiles;
        private readonly SortedList<string, string> _skylineServices;
        private readonly SortedList<string, string> _windowsServices;

        // Strings used when generating the system report README file.
        private const string DescriptionLabel = @"Description: ";
        private const string FileNameLabel = @"File name: ";

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReport"/> class.
        /// </summary>
        /// <param name="contents">A <see cref="SystemReportContents"/> object specifying what should be included in the report.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="contents"/> indicates no contents to include in the report.</exception>
        public SystemReport(SystemReportContents contents)
        {
            // None is rejected so that every report has at least one section to write.
            if (contents == SystemReportContents.None)
            {
                throw new ArgumentOutOfRangeException(nameof(contents));
            }

            Contents = contents;

            if (Contents.HasFlag(SystemReportContents.Logs))
            {
                _logFiles = new SortedList<string, ILogFile>();
            }

            if (Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                _skylineServices = new SortedList<string, string>();
                _windowsServices = new SortedList<string, string>();
            }
        }

        /// <summary>
        /// Gets the contents that will be included in generated report.
        /// </summary>
        public SystemReportContents Contents { get; }

        /// <summary>
        /// Adds a log file to the collection.
        /// </summary>
        /// <param name="file">The file to add.</param>
        public void AddLogFile(ILogFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // Keys are ILogFile.Name, which is also the file name inside "logs/", so names must be
            // unique. A duplicate throws ArgumentException.
            _logFiles?.Add(file.Name, file);
        }

        /// <summary>
        /// Adds the status of a SystemLink service to the collection.
        /// </summary>
        /// <param name="service">The SystemLink service to add.</param>
        public void AddServiceStatus(SkylineService service)
        {
            if (_skylineServices == null)
            {
                return;
            }

            var status = new StringBuilder();
            status.Append(service.State.ToString());
            if (service.State == ServiceState.Running)
            {
                // A default(DateTime) launch time means it is unknown, and it is left out of the
                // status. The invariant culture keeps the timestamp format the same on every
                // machine.
                if (service.LaunchTime != default(DateTime))
                {
                    status.Append(' ').Append(service.LaunchTime.ToString(CultureInfo.InvariantCulture));
                }
            }

            if (!string.IsNullOrEmpty(service.Version))
            {
                status.Append(" Version: ").Append(service.Version);
            }

            // The indexer overwrites, so refreshing a service's status replaces its earlier entry
            // instead of throwing.
            _skylineServices[service.Name] = status.ToString();
        }

        /// <summary>
        /// Adds the status of a Windows service to the collection.
        /// </summary>
        /// <param name="service">The Windows service to add.</param>
        /// <param name="status">The status of the service.</param>
        public void AddServiceStatus(IWindowsService service, string status)
        {
            if (_windowsServices == null)
            {
                return;
            }

            // Overwrites any status already stored for the same service name.
            _windowsServices[service.Name] = status;
        }

        /// <summary>
        /// Generates the report asynchronously.
        /// </summary>
        /// <param name="filePath">The name of the file to create.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task GenerateReportAsync(string filePath, CancellationToken token)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // Delete file in preparation of creating it
            if (File.Exists(filePath))
            {
                // ZipArchiveMode.Create fails if the file already exists, so any earlier report is
                // removed first.
                File.Delete(filePath);
            }

            // Preemptively check for cancellation.
            token.ThrowIfCancellationRequested();

            try
            {
                var readmeBuffer = new StringBuilder();
                readmeBuffer.AppendLine("Configuration application version: 18.5.0.55240");
                readmeBuffer.AppendLine();

                // Create an archive containing the collected items.
                using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Create, Encoding.UTF8))
                {
                    // Both service lists are created together, so checking the Windows list alone
                    // decides whether services.txt is written.
                    if (_windowsServices != null)
                    {
                        await WriteServiceStatusAsync(archive, readmeBuffer).ConfigureAwait(false);
                    }

                    if (_logFiles != null)
                    {
                        await WriteLogFilesAsync(archive, readmeBuffer).ConfigureAwait(false);
                    }

                    // readme.txt is written last because the earlier sections append their
                    // descriptions to the buffer while they write.
                    using (var readme = CreateZipEntry(archive, "readme.txt"))
                    {
                        await readme.WriteAsync(readmeBuffer.ToString()).ConfigureAwait(false);
                        await readme.FlushAsync().ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // A failure or cancellation deletes the partial zip, then rethrows the original
                // exception. A failure of the delete itself is swallowed so it cannot hide that
                // exception.
                try
                {
                    // Cleanup file if we encounter an error.
                    File.Delete(filePath);
                }
                catch { }

                throw;
            }
        }

        /// <summary>
        /// The stream is nulled once the StreamWriter owns it. The finally block then disposes the
        /// stream only when the writer constructor threw, so a successful return never closes the
        /// entry.
        /// </summary>
        private static TextWriter CreateZipEntry(ZipArchive archive, string fileName)
        {
            // Using statements obscure what's actually going on here, so dispose explicitly instead.
            var entry = archive.CreateEntry(fileName);
            Stream stream = null;
            try
            {
                stream = entry.Open();
                var writer = new StreamWriter(stream, Encoding.UTF8);
                stream = null;
                return writer;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        private async Task WriteLogFilesAsync(ZipArchive archive, StringBuilder readme)
        {
            foreach (var file in _logFiles.Values)
            {
                string description = file.Description;
                if (string.IsNullOrWhiteSpace(description))
                {
                    description = "Log file";
                }

                try
                {
                    // Per-file access errors are caught below and recorded in the readme instead
                    // of aborting the whole report.
                    var added = await file.WriteToArchiveAsync(archive, "logs").ConfigureAwait(false);
                    // The listed name is recorded only after the write succeeds. A file that
                    // failed gets an error line instead.
                    readme.Append(FileNameLabel).AppendLine(Path.Combine("logs", file.Name));
                    readme.Append(DescriptionLabel).Append(description).Append(" from ").AppendLine(file.SourcePath);
                    if (added != null)
                    {
                        foreach (string addedFile in added)
                        {
                            readme.AppendLine(addedFile);
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    readme.Append(description).Append(" not found in ").AppendLine(file.SourcePath);
                }
                catch (UnauthorizedAccessException)
                {
                    readme.Append("Error accessing ").Append(description).Append(" from ").AppendLine(file.SourcePath);
                }
                catch (IOException)
                {
                    readme.Append("Error including ").Append(description).Append(" from ").AppendLine(file.SourcePath);
                }

                readme.AppendLine();
            }
        }

        private async Task WriteServiceStatusAsync(ZipArchive archive, StringBuilder readme)
        {
            using (var writer = CreateZipEntry(archive, "services.txt"))
            {
                await writer.WriteLineAsync("Windows services and the status of each:").ConfigureAwait(false);
                await writer.WriteLineAsync().ConfigureAwait(false);
                foreach (var pair in _windowsServices)
                {
                    await writer.WriteLineAsync(pair.Key + ": " + pair.Value).ConfigureAwait(false);
                }

                // SystemLink services are listed only if any were added. The Windows list is
                // always written when this section is enabled.
                if (_skylineServices?.Count > 0)
                {
                    await writer.WriteLineAsync().ConfigureAwait(false);
                    await writer.WriteLineAsync("SystemLink services and the status of each:").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                    foreach (var pair in _skylineServices)
                    {
                        await writer.WriteLineAsync(pair.Key + ": " + pair.Value).ConfigureAwait(false);
                    }
                }

                await writer.FlushAsync().ConfigureAwait(false);
            }

            readme.Append(FileNameLabel).AppendLine("services.txt");
            readme.Append(DescriptionLabel).AppendLine("A listing of SystemLink services and the status of each");
            readme.AppendLine();
        }
    }
}
