// Base of the plain stand-ins for the host's services on the message bus (configuration service,
// service manager), which can't be had here.
using System;
using NationalInstruments.Skyline.MessageBus;

namespace Stubs.Hosts
{
    /// <summary>
    /// A service on the bus that answers requests with data kept in one JSON file.
    /// </summary>
    public abstract class StandInService : IDisposable
    {
        private AmqpConnectionManager _manager;

        /// <summary>
        /// Initializes a new instance of the <see cref="StandInService"/> class.
        /// </summary>
        /// <param name="filePath">The JSON file the service keeps its data in.</param>
        protected StandInService(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Gets the JSON file the service keeps its data in.
        /// </summary>
        protected string FilePath { get; }

        /// <summary>
        /// Gets the service's connection to the bus, once started.
        /// </summary>
        protected MessageService MessageService { get; private set; }

        /// <summary>
        /// Connects to the broker named by the "skyline_localhost" settings and starts answering.
        /// </summary>
        /// <exception cref="SkylineException">The broker can't be reached.</exception>
        public void Start()
        {
            _manager = new AmqpConnectionManager(AmqpConfigurationManager.GetConfiguration("skyline_localhost", false));
            _manager.OpenConnection(0);
            MessageService = new MessageService(new MessageServiceBuilder(GetType().Name) { ConnectionManager = _manager });
            RegisterHandlers();
        }

        /// <summary>
        /// Stops answering and closes the connection.
        /// </summary>
        public void Dispose()
        {
            MessageService?.Dispose();
            MessageService = null;
            _manager?.Dispose();
            _manager = null;
        }

        /// <summary>
        /// Registers the callbacks of the requests the service answers.
        /// </summary>
        protected abstract void RegisterHandlers();

        /// <summary>
        /// Registers <paramref name="handler"/> for requests of type <typeparamref name="TRequest"/>. Its
        /// result is the response; an exception it throws is answered as an error.
        /// </summary>
        protected void Answer<TRequest, TResponse>(Func<TRequest, TResponse> handler) where TResponse : ResponseMessage
        {
            MessageService.RegisterCallback(typeof(TRequest), request =>
            {
                ResponseMessage response;
                try
                {
                    response = handler(request.ToMessage<TRequest>());
                }
                catch (Exception e)
                {
                    MessageService.PublishError(request, typeof(TResponse), e.Message);
                    return;
                }

                MessageService.PublishResponse(request, response);
            });
        }
    }
}
