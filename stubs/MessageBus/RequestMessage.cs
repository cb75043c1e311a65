// Replaces RequestMessage of the message-bus client library (NationalInstruments.Skyline.MessageBus).
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The base of messages that ask a service for a response.
    /// </summary>
    public abstract class RequestMessage
    {
        /// <summary>
        /// Gets the id that the response to this request carries.
        /// </summary>
        public string CorrelationId { get; } = Guid.NewGuid().ToString();
    }
}
