// Plain stand-in for the host's configuration service on the message bus, which can't be had here.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace Stubs.Hosts
{
    /// <summary>
    /// Answers get-keys and set-keys requests; the sections are kept in a JSON file that maps each
    /// section's name to its keys and values.
    /// </summary>
    public sealed class ConfigurationServiceStandIn : StandInService
    {
        private readonly object _fileLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationServiceStandIn"/> class.
        /// </summary>
        /// <param name="filePath">The JSON file of the sections; a missing file has no sections.</param>
        public ConfigurationServiceStandIn(string filePath)
            : base(filePath)
        {
        }

        /// <inheritdoc />
        protected override void RegisterHandlers()
        {
            Answer<ConfigurationGetKeysRequest, ConfigurationGetKeysResponse>(request =>
            {
                lock (_fileLock)
                {
                    ReadSections().TryGetValue(request.Section, out var keys);
                    return new ConfigurationGetKeysResponse { Keys = keys ?? new Dictionary<string, string>() };
                }
            });
            Answer<ConfigurationSetKeysRequest, ConfigurationSetKeysResponse>(request =>
            {
                lock (_fileLock)
                {
                    var sections = ReadSections();
                    if (!sections.TryGetValue(request.Section, out var keys))
                    {
                        keys = sections[request.Section] = new Dictionary<string, string>();
                    }

                    foreach (var pair in request.Keys)
                    {
                        keys[pair.Key] = pair.Value;
                    }

                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(sections, Formatting.Indented));
                    return new ConfigurationSetKeysResponse();
                }
            });
        }

        private Dictionary<string, Dictionary<string, string>> ReadSections()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, Dictionary<string, string>>()
                : new Dictionary<string, Dictionary<string, string>>();
        }
    }
}
