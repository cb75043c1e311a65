// Replaces AmqpConfiguration of the message-bus client library (NationalInstruments.Skyline.MessageBus).
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The settings of one named connection to the AMQP broker.
    /// </summary>
    public sealed class AmqpConfiguration
    {
        /// <summary>
        /// Gets or sets the broker's host name.
        /// </summary>
        public string Host { get; set; } = "localhost";

        /// <summary>
        /// Gets or sets the broker's port.
        /// </summary>
        public int Port { get; set; } = 5672;

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string User { get; set; } = "guest";

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; } = "guest";
    }
}
