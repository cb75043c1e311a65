// Replaces ResponseMessage of the message-bus client library (NationalInstruments.Skyline.MessageBus).
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The base of messages that answer a <see cref="RequestMessage"/>.
    /// </summary>
    public abstract class ResponseMessage
    {
    }
}
