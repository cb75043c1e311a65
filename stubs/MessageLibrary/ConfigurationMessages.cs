// Replaces the configuration messages of the message library (NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages).
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// Asks the configuration service for every key of a section.
    /// </summary>
    public sealed class ConfigurationGetKeysRequest : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGetKeysRequest"/> class.
        /// </summary>
        public ConfigurationGetKeysRequest(string section)
        {
            Section = section;
        }

        /// <summary>
        /// Gets the section's name.
        /// </summary>
        public string Section { get; }
    }

    /// <summary>
    /// The keys of the requested section.
    /// </summary>
    public sealed class ConfigurationGetKeysResponse : ResponseMessage
    {
        /// <summary>
        /// Gets or sets the section's keys and values.
        /// </summary>
        public Dictionary<string, string> Keys { get; set; }
    }

    /// <summary>
    /// Asks the configuration service to store keys in a section.
    /// </summary>
    public sealed class ConfigurationSetKeysRequest : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSetKeysRequest"/> class.
        /// </summary>
        /// <param name="user">The user who makes the change.</param>
        /// <param name="section">The section's name.</param>
        /// <param name="keys">The keys and values to store.</param>
        public ConfigurationSetKeysRequest(string user, string section, Dictionary<string, string> keys)
        {
            User = user;
            Section = section;
            Keys = keys;
        }

        /// <summary>
        /// Gets the user who makes the change.
        /// </summary>
        public string User { get; }

        /// <summary>
        /// Gets the section's name.
        /// </summary>
        public string Section { get; }

        /// <summary>
        /// Gets the keys and values to store.
        /// </summary>
        public Dictionary<string, string> Keys { get; }
    }

    /// <summary>
    /// Confirms that the keys were stored.
    /// </summary>
    public sealed class ConfigurationSetKeysResponse : ResponseMessage
    {
    }

    /// <summary>
    /// Conversions of received messages to configuration messages.
    /// </summary>
    public static class ConfigurationMessageExtensions
    {
        /// <summary>
        /// Converts the message to a <see cref="ConfigurationGetKeysResponse"/>.
        /// </summary>
        public static ConfigurationGetKeysResponse ToConfigurationGetKeysResponse(this GenericMessage message) => message.ToMessage<ConfigurationGetKeysResponse>();

        /// <summary>
        /// Converts the message to a <see cref="ConfigurationSetKeysResponse"/>.
        /// </summary>
        public static ConfigurationSetKeysResponse ToConfigurationSetKeysResponse(this GenericMessage message) => message.ToMessage<ConfigurationSetKeysResponse>();
    }
}
