// Replaces the response check of the message-bus client library (NationalInstruments.Skyline.MessageBus).
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Checks of received responses.
    /// </summary>
    public static class ResponseMessageExtensions
    {
        /// <summary>
        /// Returns the response unless it is missing; a failure the service reports arrives in the
        /// message's header instead.
        /// </summary>
        /// <exception cref="SkylineException">The response is missing.</exception>
        public static TResponse CheckResponse<TResponse>(this TResponse response) where TResponse : ResponseMessage
        {
            if (response == null)
            {
                throw new SkylineException("The response is empty");
            }

            return response;
        }
    }
}
