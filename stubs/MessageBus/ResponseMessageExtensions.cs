// Replaces the response check of the message-bus client library (NationalInstruments.Skyline.MessageBus).
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Checks of received responses.
    /// </summary>
    public static class ResponseMessageExtensions
    {
        /// <summary>
        /// Returns the response unless it reports a failure.
        /// </summary>
        /// <exception cref="SkylineException">The response is missing or reports a failure.</exception>
        public static TResponse CheckResponse<TResponse>(this TResponse response) where TResponse : ResponseMessage
        {
            if (response == null)
            {
                throw new SkylineException("The response is empty");
            }

            if (response.Error != null)
            {
                throw new SkylineException(response.Error);
            }

            return response;
        }
    }
}
