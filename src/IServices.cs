using System;
using System.Threading.Tasks;

namespace Evnefen
{
    public interface IServices
    {
        /// <summary>
        /// Registers a messaging service.
        /// </summary>
        /// <typeparam name="TMessage">Message type.</typeparam>
        /// <param name="service">Service name.</param>
        /// <param name="handleMessage">Message handler.</param>
        void Register<TMessage>(string service, Action<TMessage> handleMessage);

        /// <summary>
        /// Registers a request-receiving service.
        /// </summary>
        /// <typeparam name="TRequest">Request type.</typeparam>
        /// <typeparam name="TReply">Reply type.</typeparam>
        /// <param name="service">Service name.</param>
        /// <param name="handleRequest">Request handler.</param>
        void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest);

        /// <summary>
        /// Registers a request-receiving service.
        /// </summary>
        /// <typeparam name="TRequest">Request type.</typeparam>
        /// <typeparam name="TReply">Reply type.</typeparam>
        /// <param name="service">Service name.</param>
        /// <param name="handleRequest">Request handler.</param>
        void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest);
    }
}
