// Replaces AmqpConnectionManager of the message-bus client library (NationalInstruments.Skyline.MessageBus);
// hands the AMQP work on to RabbitMQ.Client.
using System;
using System.Diagnostics;
using System.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Opens and closes one connection to the AMQP broker.
    /// </summary>
    public sealed class AmqpConnectionManager : IDisposable
    {
        private const int RetryDelay = 500;
        private readonly AmqpConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AmqpConnectionManager"/> class.
        /// </summary>
        public AmqpConnectionManager(AmqpConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Gets the open connection, or null.
        /// </summary>
        internal IConnection Connection { get; private set; }

        /// <summary>
        /// Opens the connection, trying again until <paramref name="timeout"/> milliseconds have
        /// passed; 0 makes a single try.
        /// </summary>
        /// <exception cref="SkylineException">The broker could not be reached.</exception>
        public void OpenConnection(int timeout)
        {
            if (Connection != null)
            {
                return;
            }

            var factory = new ConnectionFactory
            {
                HostName = _configuration.Host,
                Port = _configuration.Port,
                UserName = _configuration.User,
                Password = _configuration.Password
            };
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Connection = factory.CreateConnection();
                    return;
                }
                catch (BrokerUnreachableException e)
                {
                    if (watch.ElapsedMilliseconds >= timeout)
                    {
                        throw new SkylineException($"Unable to connect to the message broker at {_configuration.Host}:{_configuration.Port}", e);
                    }
                }

                Thread.Sleep(RetryDelay);
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            Connection?.Dispose();
            Connection = null;
        }
    }
}
