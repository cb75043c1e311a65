using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Provides access to the Message Bus service.
    /// </summary>
    public sealed class MessageBusConnection : IDisposable
    {
        /// <summary>
        /// <see cref="MessageCallback"/> is a callback method to be invoked when a message of some type is available.
        /// </summary>
        /// <param name="msg">The message that was received.</param>
        public delegate void MessageCallback(GenericMessage msg);

        /// <summary>
        /// The service name this connection identifies itself by on the message bus.
        /// </summary>
        private const string ServiceName = "SystemLink Server Configuration";
        private AmqpConnectionManager _manager;
        private MessageService _messageService;
        /// <summary>
        /// One multicast delegate per message type. A type is registered with the message service
        /// only while its entry exists. Every access takes a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<Type, MessageCallback> _callbacks;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBusConnection"/> class.
        /// </summary>
        public MessageBusConnection()
        {
            _callbacks = new Dictionary<Type, MessageCallback>();
        }

        /// <summary>
        /// Gets a value indicating if the application is currently connected to the Message Bus service.
        /// </summary>
        public bool IsConnected => _messageService != null;

        /// <summary>
        /// Asynchronously connects to the Message Bus service.
        /// </summary>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation. The <see cref="Task.Result"/> contains the connection <see cref="MessageService"/>.</returns>
        public Task<MessageService> ConnectAsync(CancellationToken token)
        {
            if (_messageService != null)
            {
                return Task.FromResult(_messageService);
            }

            // Connect with 0ms timeout, which will return immediately
            return ConnectAsync(0, token);
        }

        /// <summary>
        /// Asynchronously connects to the Message Bus service with a specified time-out interval.
        /// </summary>
        /// <param name="timeout">A <see cref="int"/> that indicates the time-out value, in milliseconds.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation. The <see cref="Task.Result"/> contains the connection <see cref="MessageService"/>.</returns>
        public async Task<MessageService> ConnectAsync(int timeout, CancellationToken token)
        {
            if (_messageService != null)
            {
                return _messageService;
            }

            // Get configuration including services added since a persistent process last connected.
            AmqpConfigurationManager.Reset();
            var amqpConfig = AmqpConfigurationManager.GetConfiguration("skyline_localhost", false);
            var myManager = new AmqpConnectionManager(amqpConfig);

            try
            {
                // This method returns void, force it to be awaited so that we know
                // when this call finished.
                await Task.Run(() =>
                {
                    myManager.OpenConnection(timeout);
                }, token).ConfigureAwait(false);

                var messageServiceBuilder = new MessageServiceBuilder(ServiceName)
                {
                    ConnectionManager = myManager
                };

                _messageService = new MessageService(messageServiceBuilder);
                // Fields are assigned only after the service is built, so a failure leaves the
                // object unconnected and the catch disposes the new manager.
                _manager = myManager;
            }
            catch
            {
                myManager.Dispose();
                throw;
            }

            // Register all currently-registered callbacks. Lock to ensure that we don't miss any callbacks
            // being added or removed during the act of setting up the ones that are already set.
            lock (_callbacks)
            {
                foreach (var type in _callbacks.Keys)
                {
                    // Each foreach iteration has its own type variable, so each lambda captures
                    // the type it was created for.
                    _messageService.RegisterCallback(type, (msg) => { HandleCallback(type, msg); });
                }
            }

            return _messageService;
        }

        /// <summary>
        /// Closes the connection to the Message Bus service.
        /// </summary>
        public void Disconnect()
        {
            // Calling this when already disconnected does nothing, so it may be called repeatedly.
            if (_messageService == null)
            {
                return;
            }

            _messageService.Dispose();
            _messageService = null;

            _manager.Dispose();
            _manager = null;
        }

        /// <summary>
        /// Publishes a synchronous message and returns its response.
        /// </summary>
        /// <typeparam name="TResponse">Specifies a type derived from <see cref="ResponseMessage"/>.</typeparam>
        /// <param name="message">The synchronous request message.</param>
        /// <param name="toResponse">A function that converts the response to a <typeparamref name="TResponse"/>.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// The <see cref="Task{TResult}.Result" /> contains the <typeparamref name="TResponse"/> sent by the service.
        /// </returns>
        /// <exception cref="InvalidOperationException">The application is not connected to the service.</exception>
        /// <exception cref="SkylineException">An error is reported by the service.</exception>
        /// <exception cref="TimeoutException">No response was received from the service before the timeout.</exception>
        public Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message, Func<GenericMessage, TResponse> toResponse, CancellationToken token) where TResponse : ResponseMessage
        {
            if (_messageService == null)
            {
                return Task.FromException<TResponse>(new InvalidOperationException("The message bus is not connected"));
            }

            return PublishSynchronousMessageAsync(message, toResponse, _messageService.RequestTimeout, token);
        }

        /// <summary>
        /// Publishes a synchronous message and returns its response.
        /// </summary>
        /// <typeparam name="TResponse">Specifies a type derived from <see cref="ResponseMessage"/>.</typeparam>
        /// <param name="message">The synchronous request message.</param>
        /// <param name="toResponse">A function that converts the response to a <typeparamref name="TResponse"/>.</param>
        /// <param name="timeout">The timeout in milliseconds for waiting on the response.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// The <see cref="Task{TResult}.Result" /> contains the <typeparamref name="TResponse"/> sent by the service.
        /// </returns>
        /// <exception cref="InvalidOperationException">The application is not connected to the service.</exception>
        /// <exception cref="SkylineException">An error is reported by the service.</exception>
        /// <exception cref="TimeoutException">No response was received from the service before the timeout.</exception>
        public async Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message, Func<GenericMessage, TResponse> toResponse, int timeout, CancellationToken token) where TResponse : ResponseMessage
        {
            if (_messageService == null)
            {
                throw new InvalidOperationException("The message bus is not connected");
            }

            // Setup a task-completion source for the message response
            var completionSource = new TaskCompletionSource<TResponse>();
            // The callback is registered for every response of type TResponse, so concurrent
            // requests of the same type each filter by their own CorrelationId.
            MessageCallback callback = (generic) =>
            {
                if (generic.CorrelationId != message.CorrelationId)
                {
                   // This handler will be invoked for all synchronous response messages sent to this node, so
                   // the correlation id must be checked to determine if this message is of interest.
                   return;
                }

                // Attempt to set the result of the task, only if there isn't one already (i.e. it's timed out).
                if (generic.HasError)
                {
                    completionSource.TrySetException(new SkylineException(generic.Error.ToString()));
                }
                else
                {
                    try
                    {
                        // The Try* setters ignore a response that arrives after a timeout or
                        // cancellation has already completed the task. CheckResponse may throw,
                        // and that is surfaced wrapped in TargetInvocationException.
                        completionSource.TrySetResult(toResponse(generic).CheckResponse());
                    }
                    catch (Exception exc)
                    {
                        completionSource.TrySetException(new TargetInvocationException(exc));
                    }
                }
            };

            // The callback is registered before publishing so that a fast reply cannot arrive
            // unobserved.
            RegisterCallback(typeof(TResponse), callback);
            try
            {
                // Preemptively check for cancellation before making the request.
                token.ThrowIfCancellationRequested();

                // Publish the request
                _messageService.PublishRequest(message);

                // Wait for the response to be received or canceled due to time out
                return await completionSource.WaitWithTimeoutAsync(timeout, token).ConfigureAwait(false);
            }
            finally
            {
                // Unregister the callback once we have the response
                UnregisterCallback(typeof(TResponse), callback);
            }
        }

        /// <summary>
        /// Registers a callback method that will be invoked when <paramref name="messageType"/> is received.
        /// </summary>
        /// <param name="messageType">The message type to register the callback for.</param>
        /// <param name="callback">The callback registered for this message type.</param>
        public void RegisterCallback(Type messageType, MessageCallback callback)
        {
            lock (_callbacks)
            {
                // Only call Message Bus to register for a callback, if there wasn't one already
                if (!_callbacks.TryGetValue(messageType, out var callbacks) && _messageService != null)
                {
                    _messageService.RegisterCallback(messageType, (msg) => { HandleCallback(messageType, msg); });
                }

                // Store a local callback because callbacks are invoked from a different thread.
                // The callback will actually be invoked by the message service, but this serves
                // to store additional callbacks.
                _callbacks[messageType] = callbacks + callback;
            }
        }

        /// <summary>
        /// Unregisters a callback from being invoked when its message type is received.
        /// </summary>
        /// <param name="messageType">The message type to unregister the callback for.</param>
        /// <param name="callback">The callback to unregister from being called.</param>
        /// <returns><see langword="true"/> if the callback was unregistered, otherwise <see langword="false"/>.</returns>
        public bool UnregisterCallback(Type messageType, MessageCallback callback)
        {
            MessageCallback callbacks;
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(messageType, out callbacks))
                {
                    return false;
                }

                // Delegate removal takes out the last matching occurrence. If nothing matched, the
                // result equals the original delegate, and false is returned.
                var newCallbacks = callbacks - callback;
                if (newCallbacks == callbacks)
                {
                    return false;
                }

                if (newCallbacks != null)
                {
                    // Still callbacks to be received, so put the rest in the map.
                    _callbacks[messageType] = newCallbacks;
                }
                else
                {
                    // No callbacks to receive, so unregister this message type.
                    _messageService?.UnregisterCallback(messageType);
                    _callbacks.Remove(messageType);
                }

                return true;
            }
        }

        private void HandleCallback(Type type, GenericMessage msg)
        {
            // This method will be invoked by the MessageBus for all messages, so get the message callback delegate
            // and invoke it. We don't handle exceptions here; let them propagate up to the AMQP library, so
            // messages will get NACKed back to the queue.
            MessageCallback messageCallback;
            lock (_callbacks)
            {
                // The delegate is taken under the lock but invoked outside it, so a slow handler
                // never blocks registration. A handler removed just now may still receive this one
                // message.
                if (!_callbacks.TryGetValue(type, out messageCallback) || messageCallback == null)
                {
                    return;
                }
            }

            // Invoke the callback with the message.
            messageCallback(msg);
        }

        /// <summary>
        /// No finalizer calls this with false, so the disposing flag is always true in practice.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _messageService?.Dispose();
                    _manager?.Dispose();
                }

                _disposed = true;
                _messageService = null;
                _manager = null;
            }
        }

        /// <summary>
        /// Releases all resources used by the <see cref="MessageBusConnection"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
