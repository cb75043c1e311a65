// Replaces MessageService of the message-bus client library (NationalInstruments.Skyline.MessageBus);
// hands the AMQP work on to RabbitMQ.Client.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Sends and receives messages on the bus. Requests and broadcasts go to one topic exchange,
    /// routed by the name of the message's type; every service has its own queue, which receives
    /// the responses to its requests and the messages of the types it registered. Bodies are JSON;
    /// a reply that reports a failure carries it in the "error" header.
    /// </summary>
    public sealed class MessageService : IDisposable
    {
        private const string ExchangeName = "skyline";
        private const string ErrorHeader = "error";
        private readonly IModel _channel;
        private readonly string _queueName;
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageService"/> class on the builder's
        /// open connection.
        /// </summary>
        public MessageService(MessageServiceBuilder builder)
        {
            var connection = builder.ConnectionManager?.Connection ?? throw new InvalidOperationException("The connection is not open");
            _callbacks = new Dictionary<string, Action<GenericMessage>>();
            _channel = connection.CreateModel();
            _channel.ExchangeDeclare(ExchangeName, ExchangeType.Topic);
            _queueName = _channel.QueueDeclare(builder.ServiceName + "." + Guid.NewGuid(), false, true, true).QueueName;
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += OnReceived;
            _channel.BasicConsume(_queueName, false, consumer);
        }

        /// <summary>
        /// Gets or sets the time, in milliseconds, to wait for the response to a request.
        /// </summary>
        public int RequestTimeout { get; set; } = 10000;

        /// <summary>
        /// Calls <paramref name="callback"/> for each received message of <paramref name="messageType"/>,
        /// in place of the callback registered before.
        /// </summary>
        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            lock (_channel)
            {
                // Responses come straight to this queue; other types are subscribed to.
                if (!typeof(ResponseMessage).IsAssignableFrom(messageType))
                {
                    _channel.QueueBind(_queueName, ExchangeName, messageType.Name);
                }

                _callbacks[messageType.Name] = callback;
            }
        }

        /// <summary>
        /// Stops receiving messages of <paramref name="messageType"/>.
        /// </summary>
        public void UnregisterCallback(Type messageType)
        {
            lock (_channel)
            {
                if (_callbacks.Remove(messageType.Name) && !typeof(ResponseMessage).IsAssignableFrom(messageType))
                {
                    _channel.QueueUnbind(_queueName, ExchangeName, messageType.Name);
                }
            }
        }

        /// <summary>
        /// Publishes a request; its response comes to the callback registered for the response's type.
        /// </summary>
        public void PublishRequest(RequestMessage message)
        {
            Publish(ExchangeName, message.GetType().Name, message, message.CorrelationId, _queueName, null);
        }

        /// <summary>
        /// Answers <paramref name="request"/> with <paramref name="response"/>.
        /// </summary>
        internal void PublishResponse(GenericMessage request, ResponseMessage response)
        {
            Publish(string.Empty, request.ReplyTo, response, request.CorrelationId, null, null);
        }

        /// <summary>
        /// Answers <paramref name="request"/> with a failure, delivered as a message of <paramref name="responseType"/>.
        /// </summary>
        internal void PublishError(GenericMessage request, Type responseType, string error)
        {
            Publish(string.Empty, request.ReplyTo, new object(), request.CorrelationId, null, error, responseType.Name);
        }

        /// <summary>
        /// Sends <paramref name="message"/> to every service registered for its type.
        /// </summary>
        internal void PublishBroadcast(object message)
        {
            Publish(ExchangeName, message.GetType().Name, message, null, null, null);
        }

        /// <summary>
        /// Closes the channel.
        /// </summary>
        public void Dispose()
        {
            lock (_channel)
            {
                _channel.Dispose();
            }
        }

        private void Publish(string exchange, string routingKey, object message, string correlationId, string replyTo, string error, string messageType = null)
        {
            lock (_channel)
            {
                var properties = _channel.CreateBasicProperties();
                properties.Type = messageType ?? message.GetType().Name;
                properties.ContentType = "application/json";
                properties.CorrelationId = correlationId;
                properties.ReplyTo = replyTo;
                if (error != null)
                {
                    properties.Headers = new Dictionary<string, object> { [ErrorHeader] = error };
                }

                _channel.BasicPublish(exchange, routingKey, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            }
        }

        /// <summary>
        /// Hands a delivery to the callback of its type. A callback that throws gets the message
        /// rejected, and it is delivered once more.
        /// </summary>
        private void OnReceived(object sender, BasicDeliverEventArgs delivery)
        {
            var properties = delivery.BasicProperties;
            Action<GenericMessage> callback;
            lock (_channel)
            {
                _callbacks.TryGetValue(properties.Type ?? string.Empty, out callback);
            }

            try
            {
                object error = null;
                properties.Headers?.TryGetValue(ErrorHeader, out error);
                callback?.Invoke(new GenericMessage(
                    properties.CorrelationId,
                    properties.ReplyTo,
                    Encoding.UTF8.GetString(delivery.Body.ToArray()),
                    error is byte[] bytes ? Encoding.UTF8.GetString(bytes) : error?.ToString()));
            }
            catch (Exception)
            {
                lock (_channel)
                {
                    _channel.BasicNack(delivery.DeliveryTag, false, !delivery.Redelivered);
                }

                return;
            }

            lock (_channel)
            {
                _channel.BasicAck(delivery.DeliveryTag, false);
            }
        }
    }
}
