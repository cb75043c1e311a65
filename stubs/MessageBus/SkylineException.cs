// Replaces SkylineException of the message-bus client library (NationalInstruments.Skyline.MessageBus).
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The error raised by the message-bus client and by the program for failed service operations.
    /// </summary>
    [Serializable]
    public class SkylineException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class.
        /// </summary>
        public SkylineException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class with its cause.
        /// </summary>
        public SkylineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
