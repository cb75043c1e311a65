// Replaces MessageServiceBuilder of the message-bus client library (NationalInstruments.Skyline.MessageBus).
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The settings a <see cref="MessageService"/> is built from.
    /// </summary>
    public sealed class MessageServiceBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageServiceBuilder"/> class.
        /// </summary>
        /// <param name="serviceName">The name the service identifies itself by on the bus.</param>
        public MessageServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        /// <summary>
        /// Gets the name the service identifies itself by on the bus.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Gets or sets the manager of the open broker connection.
        /// </summary>
        public AmqpConnectionManager ConnectionManager { get; set; }
    }
}
