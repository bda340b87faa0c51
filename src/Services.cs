/*
 * Thread-safe registry that maps service names to handlers, kept in two dictionaries: one for
 * one-way messages and one for requests that produce a reply. Registering a name again replaces
 * the earlier handler.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Evnefen
{
    public class Services : IServices, IMessageHandlerProvider
    {
        private readonly ConcurrentDictionary<string, MessageHandler> messageHandlers = new ConcurrentDictionary<string, MessageHandler>();
        private readonly ConcurrentDictionary<string, RequestHandler> requestHandlers = new ConcurrentDictionary<string, RequestHandler>();

        public bool TryGetHandler(string service, out MessageHandler handler)
            => messageHandlers.TryGetValue(service, out handler);

        public bool TryGetHandler(string service, out RequestHandler handler)
            => requestHandlers.TryGetValue(service, out handler);

        /// <summary>
        /// The stored delegate casts the incoming data object to TMessage and ignores the binary
        /// payload; DataType records the target type.
        /// </summary>
        public void Register<TMessage>(string service, Action<TMessage> handleMessage)
            => messageHandlers[service] = new MessageHandler
            {
                Handle = (data, binaryData) => handleMessage((TMessage)data),
                DataType = typeof(TMessage)
            };

        /// <summary>
        /// Both request overloads write to the same dictionary, so a synchronous handler replaces
        /// an asynchronous one of the same name. The synchronous reply is wrapped in a completed
        /// task.
        /// </summary>
        public void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest)
            => requestHandlers[service] = new RequestHandler
            {
                GetReply = (data, binaryData) => Task.FromResult<object>(handleRequest((TRequest)data)),
                DataType = typeof(TRequest)
            };

        public void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest)
            => requestHandlers[service] = new RequestHandler
            {
                GetReply = async (data, binaryData) => await handleRequest((TRequest)data).ConfigureAwait(false),
                DataType = typeof(TRequest)
            };
    }
}
