// Replaces GenericMessage of the message-bus client library (NationalInstruments.Skyline.MessageBus).
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A message as received from the bus, before conversion to its type.
    /// </summary>
    public sealed class GenericMessage
    {
        internal GenericMessage(string correlationId, string replyTo, string body, string error)
        {
            CorrelationId = correlationId;
            ReplyTo = replyTo;
            Body = body;
            Error = error;
        }

        /// <summary>
        /// Gets the correlation id of the request this message answers.
        /// </summary>
        public string CorrelationId { get; }

        /// <summary>
        /// Gets a value indicating whether the sender reports that handling the request failed.
        /// </summary>
        public bool HasError => Error != null;

        /// <summary>
        /// Gets the error the sender reports, or null.
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Gets the queue an answer to this message goes to.
        /// </summary>
        internal string ReplyTo { get; }

        /// <summary>
        /// Gets the message's JSON body.
        /// </summary>
        internal string Body { get; }

        /// <summary>
        /// Converts the body to a message of type <typeparamref name="T"/>.
        /// </summary>
        internal T ToMessage<T>()
        {
            return JsonConvert.DeserializeObject<T>(Body);
        }
    }
}
