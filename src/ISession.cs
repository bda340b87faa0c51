using System;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// Represents one side of a logical connection between a client and a server.
    /// </summary>
    internal interface ISession : IDisposable
    {
        /// <summary>
        /// True when session handshake protocol is complete (strings of successful completion was exchanged) and the
        /// session is ready to send and receive messages.
        /// </summary>
        Task<bool> IsReady { get; }

        /// <summary>
        /// Name given by the peer during the handshake.
        /// </summary>
        string RemotePeerName { get; }

        Task<bool> TrySend(byte[] header, params byte[][] payload);
        /// <summary>
        /// permanently also tells the remote peer to stop reconnecting.
        /// </summary>
        void Kill(string reason, bool permanently = false);
    }
}
