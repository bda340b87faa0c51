using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// Clients are keyed by client id strings.
    /// </summary>
    public interface IServer
    {
        ICollection<string> Clients { get; }

        bool Start();
        void Stop();
        bool IsConnected(string clientId);

        /// <summary>
        /// Tries to send a message.
        /// </summary>
        /// <typeparam name="TMessage">A general messageg type. If not a byte[], it will be serialized using
        /// IEvnefen.Serializer.</typeparam>
        /// <param name="clientId">Id of the client on the other side of the connection.</param>
        /// <param name="service">Service name.</param>
        /// <param name="data">Message data.</param>
        /// <returns>True if succeeded.</returns>
        Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data);

        /// <summary>
        /// Tries to send a request and receive a reply within a timeout.
        /// </summary>
        /// <typeparam name="TRequest">A general request message type. If not a byte[], it will be serialized using
        /// IEvnefen.Serializer.</typeparam>
        /// <typeparam name="TReply">A general reply message type. If a byte[], it will be returned as is, otherwise it
        /// will be deserialized using IEvnefen.Serializer.</typeparam>
        /// <param name="clientId">Id of the client on the other side of the connection.</param>
        /// <param name="request">Request data.</param>
        /// <param name="timeout">Request timeout.</param>
        /// <returns>Tuple (RequestResult, TReply) A tuple of RequestResult (notification of whether the request was sucessfully
        /// sent, successfully replied and whether the reply was successfully received and possibly deserialized) and reply 
        /// message of type TReply if reply was successfully received and deserialized, otherwise null.</returns>
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data,
            System.TimeSpan timeout);
    }
}
