/*
 * Enumerations for request outcomes, session security modes, session control messages and
 * application message kinds. Only MessageType gives explicit numbers; the others take their values
 * from declaration order, so reordering them changes those values.
 */
namespace Evnefen
{
    public enum RequestResult
    {
        CouldNotSend,
        CouldNotReply,
        Failed,
        Succeeded,
    }

    internal enum SecurityProtocol
    {
        plain,
        symmetricKey,
    }

    internal enum SessionMessage
    {
        Hello,
        Welcome,
        Handshake,
        Challenge,
        Response,
        Success,
        Ready,
        Message,
        Error,
        Ping,
        Pong,
        Goodbye,

        StopReconnecting,
    }

    public enum MessageType
    {
        Message = 0,
        Request = 1,
        Reply = 2,
        Error = 3,
        Failure = 4,
    }
}
