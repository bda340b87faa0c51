/*
 * Finds a handler by service name: either a one-way message handler or a request handler that
 * produces its reply asynchronously. Each handler keeps the data type its payload is deserialized
 * into.
 */
using System;
using System.Collections.Generic;

namespace Evnefen
{
    public struct MessageHandler
    {
        public Action<object, List<byte[]>> Handle;
        public Type DataType;
    }

    public struct RequestHandler
    {
        public Func<object, List<byte[]>, System.Threading.Tasks.Task<object>> GetReply;
        public Type DataType;
    }

    internal interface IMessageHandlerProvider
    {
        bool TryGetHandler(string service, out MessageHandler handler);
        bool TryGetHandler(string service, out RequestHandler handler);
    }
}
