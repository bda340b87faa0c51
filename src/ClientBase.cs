/*
 * Keeps one connection shared by reference count: each Connect raises a usage count and each
 * Disconnect lowers it. Only the first Connect starts the subclass's TryConnect, and the last
 * Disconnect drops the connection. Callers that arrive while an attempt is running share the same
 * Connecting task, and the fields they touch are read and written under connectionLock. Subclasses
 * call Connected once the link is up. DropConnection runs on failure, on container disposal or at
 * zero usage; it completes the inherited disconnecting task and replaces it for the next cycle.
 */
using System;
using System.Threading.Tasks;

namespace Evnefen
{
    internal abstract class ClientBase : Peer, IClient
    {
        protected IClient client;
        public abstract string ServerAddress { get; }
        public abstract string ServerName { get; }
        protected abstract Task<bool> TryConnect();
        public Task<bool> Connecting { get; protected set; }
        protected readonly object connectionLock = new object();
        protected readonly string name;
        protected readonly ConnectionLost connectionLost;
        protected bool connected;
        private int usage;

        protected ClientBase(IEvnefenContainer container, ConnectionSettings settings, ConnectionLost connectionLost = null)
                : base(container, settings)
        {
            name = $"{GetType().Name} [{Settings.LocalPeerName.String()}]";
            this.connectionLost = connectionLost;
        }

        public async Task<bool> Connect(TimeSpan? connectionAttemptTimeout = null)
        {
            Task<bool> connecting;

            lock (connectionLock)
            {
                // The first user subscribes to container disposal, so disposing the container
                // drops the connection even if callers never disconnect.
                if (++usage == 1)
                {
                    container.Disposing += DropConnection;
                    Connecting = TryConnect();
                }
                else
                {
                    logger.Trace($"{name} usage up to [{usage}].");

                    // An already connected client returns at once, but the raised count still
                    // needs a matching Disconnect.
                    if (connected)
                        return true;
                }

                // The lock ensures that this caller picks up the Connecting task current at this
                // moment; a timeout only wraps it, and the shared attempt itself is left running.
                connecting = connectionAttemptTimeout == null ?
                    Connecting : Connecting.Before(connectionAttemptTimeout.Value, true);
            }

            // A failed attempt gives back this caller's usage, so a failed Connect needs no
            // Disconnect of its own.
            if (await connecting.ConfigureAwait(false) == false)
            {
                Disconnect();
                return false;
            }

            return true;
        }

        public void Disconnect()
        {
            // Calls beyond the count are ignored, and the connection is dropped only when the
            // count falls from one to zero.
            lock (connectionLock)
                if (usage > 0 && --usage == 0)
                    DropConnection();
                else if (usage > 0)
                    logger.Trace($"{name} usage down to [{usage}].");
        }

        protected void Connected()
        {
            logger.Info($"{name} connected to [{ServerAddress}].");
            lock (connectionLock)
            {
                connected = true;
                Connecting = null;
            }
        }

        protected virtual void DropConnection()
        {
            lock (connectionLock)
            {
                container.Disposing -= DropConnection;
                // Completing disconnecting tells loops that watch it, such as a cluster's retry
                // loop, to stop; a fresh source is installed so the next connection gets its own
                // signal.
                disconnecting.SetResult(true);
                usage = 0;
                connected = false;
                Connecting = null;
                disconnecting = new TaskCompletionSource<bool>();
            }

            logger.Info($"{name} disconnected from [{ServerAddress}].");
        }

        protected override void HandleFailure(string remotePeer, string message)
        {
            DropConnection();
        }

        public abstract Task<bool> TrySend<TMessage>(string service, TMessage data);
        public abstract Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
