// Replaces AmqpConfigurationManager of the message-bus client library (NationalInstruments.Skyline.MessageBus).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Reads the settings of named broker connections from Config/NAME.json under
    /// <see cref="SkylinePathConstants.ApplicationDataDirectory"/> (properties Host, Port, User,
    /// Password); a connection without a file uses localhost:5672 as guest. Settings are cached
    /// until <see cref="Reset"/>.
    /// </summary>
    public static class AmqpConfigurationManager
    {
        private static readonly Dictionary<string, AmqpConfiguration> _configurations = new Dictionary<string, AmqpConfiguration>();

        /// <summary>
        /// Forgets the cached settings, so the next call reads the files again.
        /// </summary>
        public static void Reset()
        {
            lock (_configurations)
            {
                _configurations.Clear();
            }
        }

        /// <summary>
        /// Gets the settings of the named connection.
        /// </summary>
        /// <param name="name">The connection's name.</param>
        /// <param name="required">Not used: a connection without a settings file gets the defaults.</param>
        /// <exception cref="SkylineException">The settings file is unreadable.</exception>
        public static AmqpConfiguration GetConfiguration(string name, bool required)
        {
            lock (_configurations)
            {
                if (!_configurations.TryGetValue(name, out var configuration))
                {
                    var file = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "Config", name + ".json");
                    try
                    {
                        configuration = File.Exists(file)
                            ? JsonConvert.DeserializeObject<AmqpConfiguration>(File.ReadAllText(file)) ?? new AmqpConfiguration()
                            : new AmqpConfiguration();
                    }
                    catch (IOException e)
                    {
                        throw new SkylineException("Unable to read " + file, e);
                    }
                    catch (JsonException e)
                    {
                        throw new SkylineException("Unable to read " + file, e);
                    }

                    _configurations[name] = configuration;
                }

                return configuration;
            }
        }
    }
}
