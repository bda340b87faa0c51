/*
 * Creates a client socket with a single receiver, or a server socket that builds a receiver for
 * each remote socket id, and releases either kind.
 */
using System;

namespace Evnefen
{
    internal interface IThreadSafeSocketFactory : IDisposable
    {
        IThreadSafeSocket CreateClientSocket(string address, IReceiver receiver, byte[] socketId = null);
        IThreadSafeSocket CreateServerSocket(string address, byte[] socketId, Func<byte[], IReceiver> createReceiver);
        void Release(IThreadSafeSocket socket);
    }
}
