// Replaces TlsConfiguration of the message-bus client library (NationalInstruments.Skyline.MessageBus.MessageObjects).
using System.Collections.Generic;

namespace NationalInstruments.Skyline.MessageBus.MessageObjects
{
    /// <summary>
    /// The broker's TLS settings, as kept in tls_configuration.json.
    /// </summary>
    public sealed class TlsConfiguration
    {
        /// <summary>
        /// Gets or sets the names the broker's certificate must list.
        /// </summary>
        public List<string> SubjectAltNames { get; set; } = new List<string>();
    }
}
