using System;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// A single logical connection to one server.
    /// </summary>
    public interface IClient
    {
        string ServerAddress { get; }
        string ServerName { get; }
        /// <summary>
        /// Non null until connection attempt finished.
        /// Returns:
        ///     true: connection successful
        ///     false: failed to connect.
        /// </summary>
        Task<bool> Connecting { get; }

        Task<bool> Connect(TimeSpan? connectionAttemptTimeout = null);

        void Disconnect();

        /// <summary>
        /// Tries to send a message.
        /// </summary>
        /// <typeparam name="TMessage">A general messageg type. If not a byte[], it will be serialized using
        /// IEvnefen.Serializer.</typeparam>
        /// <param name="service">Service name.</param>
        /// <param name="data">Message data.</param>
        /// <returns>True if succeeded.</returns>
        Task<bool> TrySend<TMessage>(string service, TMessage data);

        /// <summary>
        /// Tries to send a request and receive a reply within a timeout.
        /// </summary>
        /// <typeparam name="TRequest">A general request message type. If not a byte[], it will be serialized using
        /// IEvnefen.Serializer.</typeparam>
        /// <typeparam name="TReply">A general reply message type. If a byte[], it will be returned as is, otherwise it
        /// will be deserialized using IEvnefen.Serializer.</typeparam>
        /// <param name="request">Request data.</param>
        /// <param name="timeout">Request timeout.</param>
        /// <returns>Tuple( RequestResult, reply) A tuple of RequestResult (notification of whether the request was sucessfully
        /// sent, successfully replied and whether the reply was successfully received and possibly deserialized) and reply 
        /// message of type TReply if reply was successfully received and deserialized, otherwise null.</returns>
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
