using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Reads and writes the root destinations of the file-moving service: one JSON file a
    /// destination in the application data directory, named after the destination.
    /// </summary>
    public sealed class FileMovingDestinationStore
    {
        /// <summary>
        /// The folder, in the application data directory, that holds the destination files.
        /// </summary>
        public const string DestinationsFolderName = "FileMovingDestinations";

        private const string FileExtension = ".json";

        private SortedDictionary<string, FileMovingRootDestinationPathConfiguration> _configurations =
            new SortedDictionary<string, FileMovingRootDestinationPathConfiguration>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the destinations that were loaded, by name.
        /// </summary>
        public IReadOnlyDictionary<string, FileMovingRootDestinationPathConfiguration> Configurations => _configurations;

        private static string DestinationsDirectory =>
            Path.Combine(SkylinePathConstants.ApplicationDataDirectory, DestinationsFolderName);

        /// <summary>
        /// Reads every destination file. A missing folder means there are no destinations.
        /// </summary>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task LoadAsync(CancellationToken token)
        {
            var configurations = new SortedDictionary<string, FileMovingRootDestinationPathConfiguration>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(DestinationsDirectory))
            {
                foreach (var file in Directory.GetFiles(DestinationsDirectory, "*" + FileExtension))
                {
                    token.ThrowIfCancellationRequested();
                    using (var reader = new StreamReader(file, Encoding.UTF8))
                    {
                        var json = await reader.ReadToEndAsync().ConfigureAwait(false);
                        configurations[Path.GetFileNameWithoutExtension(file)] =
                            JsonConvert.DeserializeObject<FileMovingRootDestinationPathConfiguration>(json);
                    }
                }
            }

            _configurations = configurations;
        }

        /// <summary>
        /// Writes one destination back to its file.
        /// </summary>
        /// <param name="name">The name of the destination.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task SaveAsync(string name)
        {
            var json = JsonConvert.SerializeObject(_configurations[name], Formatting.Indented);
            using (var writer = new StreamWriter(Path.Combine(DestinationsDirectory, name + FileExtension), false, new UTF8Encoding(false)))
            {
                await writer.WriteAsync(json).ConfigureAwait(false);
            }
        }
    }
}
