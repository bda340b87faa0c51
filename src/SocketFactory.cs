/*
 * Shares one NetMQPoller among all sockets it creates, starting it on its own thread when the
 * first socket is made. Sockets are tracked in a list so that releasing the last one disposes the
 * poller, and the next creation then starts a new poller. Creation, release and disposal all hold
 * pollerLock, so a socket is never built against a poller that is being disposed.
 */
using System.Collections.Generic;
using NetMQ;
using NLog;

namespace Evnefen
{
    internal class SocketFactory : IThreadSafeSocketFactory
    {
        protected readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly object pollerLock = new object();
        private readonly List<IThreadSafeSocket> sockets = new List<IThreadSafeSocket>();
        private NetMQPoller poller;

        public IThreadSafeSocket CreateClientSocket(string address, IReceiver receiver, byte[] socketId = null) =>
            Create(() =>
                new ClientSocket(address, poller, receiver, socketId)
            );

        private IThreadSafeSocket Create(System.Func<IThreadSafeSocket> create)
        {
            // Holding the lock across both the poller check and the socket build means a
            // concurrent Release cannot dispose the poller in between.
            lock (pollerLock)
            {
                if (poller == null)
                {
                    poller = new NetMQPoller();
                    poller.RunAsync();
                }

                // The lambda reads the poller field only when it runs here, after the field has
                // been set, so the socket gets the live poller.
                var socket = create();
                sockets.Add(socket);
                return socket;
            }
        }

        public IThreadSafeSocket CreateServerSocket(string address, byte[] socketId,
            System.Func<byte[], IReceiver> createReceiver) =>
            Create(() =>
                new ServerSocket(address, socketId, poller, createReceiver)
            );

        public void Release(IThreadSafeSocket socket)
        {
            lock (pollerLock)
            {
                // The socket is disposed even when it is not in the list; the poller is stopped
                // only when removing a tracked socket leaves the list empty.
                socket.Dispose();
                if (sockets.Remove(socket) && sockets.Count == 0)
                {
                    poller?.Dispose();
                    poller = null;
                }
            }
        }

        public void Dispose()
        {
            lock (pollerLock)
            {
                sockets.ForEach(s => s.Dispose());
                sockets.Clear();
                poller?.Dispose();
                poller = null;
            }
        }
    }
}
