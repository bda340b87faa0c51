/*
 * Outcome of a request: the result code, the reply when there is one and an optional error text.
 * The shared presets carry a default reply and no error.
 */
namespace Evnefen
{
    public struct Request<TReply>
    {
        public readonly RequestResult Result;
        public readonly TReply Reply;
        public readonly string Error;

        public Request(RequestResult result, TReply reply, string error = null)
        {
            Result = result;
            Reply = reply;
            Error = error;
        }

        internal static readonly Request<TReply> CouldNotSend   = new Request<TReply>(RequestResult.CouldNotSend, default);
        internal static readonly Request<TReply> CouldNotReply  = new Request<TReply>(RequestResult.CouldNotReply, default);
        internal static readonly Request<TReply> Failed         = new Request<TReply>(RequestResult.Failed, default);
    }
}
