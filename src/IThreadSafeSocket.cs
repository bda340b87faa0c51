using System;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// Every member may be called from any thread.
    /// </summary>
    internal interface IThreadSafeSocket : IDisposable
    {
        Task<bool> TrySend(byte[] remoteSocketId, params byte[][] frames);

        /// <summary>
        /// Creates a new socket identity on a ZeroMQ ROUTER socket. The identity must be unique on the socket. This
        /// method is useful to switch an identity of a connection that has failed and reconnected between server and
        /// client. This is used by sessions when server receives a reconnection attempt from a client.
        /// </summary>
        byte[] SwitchReceiverSocketId(byte[] oldSocketId);

        /// <summary>
        /// Lets the socket forget its routing entry for a receiver that is going away.
        /// </summary>
        void ReceiverDisposing(byte[] socketId);
    }
}
