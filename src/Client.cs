/*
 * Keeps a single session to one server address and builds a new one when it ends. TryConnect makes
 * one ClientSession and keeps it only if it becomes ready within the attempt timeout and the
 * client was not dropped meanwhile. The session's end arrives in SessionEnding, which clears
 * Session under connectionLock and, for a reconnecting client, starts Reconnect. The
 * connectionLost callback receives that reconnect task, or a completed false task when none
 * starts. Sends and requests use whatever Session is current, so they fail while it is null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// A client of one server address. A reconnecting client attempts again by itself when its
    /// session is lost; a cluster member that does not reconnect only reports the loss, so that
    /// the cluster fails over.
    /// </summary>
    internal class Client : ClientBase
    {
        private readonly string serverAddress;
        private readonly TimeSpan heartbeatTimeout;
        private readonly bool reconnect;

        /// <summary>
        /// The ready session, null while not connected.
        /// </summary>
        internal ClientSession Session { get; private set; }
        public override string ServerAddress => serverAddress;
        public override string ServerName => Session?.RemotePeerName;

        /// <param name="heartbeatTimeout">Null turns heartbeating off.</param>
        public Client(IEvnefenContainer container, string serverAddress, ConnectionSettings settings,
            ConnectionLost connectionLost, TimeSpan? heartbeatTimeout, bool reconnect)
            : base(container, settings, connectionLost)
        {
            this.serverAddress = serverAddress;
            // A null heartbeat timeout becomes InfiniteTimeSpan, which every new ClientSession
            // receives.
            this.heartbeatTimeout = heartbeatTimeout ?? Timeout.InfiniteTimeSpan;
            this.reconnect = reconnect;
        }

        /// <summary>
        /// One attempt: a session that must become ready within the connection attempt timeout.
        /// </summary>
        protected override async Task<bool> TryConnect()
        {
            // Taken before waiting, so a connection dropped during the wait still causes a session
            // that became ready to be killed rather than kept.
            var dropped = disconnecting.Task;
            var session = new ClientSession(serverAddress, Settings, Receive, SessionEnding, container.SocketFactory, heartbeatTimeout);

            // With taskResult true, Before is false both on timeout and when IsReady itself yields
            // false.
            if (await session.IsReady.Before(Settings.ConnectionAttemptTimeout, true).ConfigureAwait(false) && !dropped.IsCompleted)
            {
                Session = session;
                Connected();
                return true;
            }

            session.Kill("Session could not be established in time.");
            return false;
        }

        /// <summary>
        /// Retries with no pause of its own and ends with false once the given dropped task
        /// completes, which happens when the client is disconnected.
        /// </summary>
        private async Task<bool> Reconnect(Task dropped)
        {
            while (!dropped.IsCompleted)
                if (await TryConnect().ConfigureAwait(false))
                    return true;

            return false;
        }

        internal override void SessionEnding(string remotePeer, ISession session)
        {
            Task<bool> reconnecting = null;

            lock (connectionLock)
            {
                // Ignores the end of any session that is not current, such as one killed in
                // TryConnect before it was ever assigned.
                if (session != Session)
                    return;

                Session = null;
                connected = false;
                // A session flagged StopReconnecting ends the attempts even on a reconnecting
                // client.
                if (reconnect && !((ClientSession)session).StopReconnecting)
                    Connecting = reconnecting = Reconnect(disconnecting.Task);
            }

            logger.Warn($"{name} lost its connection to [{ServerAddress}].");
            // A reconnecting client that will not try again drops its connection entirely, so
            // later sends return false.
            if (reconnecting == null && reconnect)
                DropConnection();

            connectionLost?.Invoke(reconnecting ?? Task.FromResult(false));
        }

        protected override void DropConnection()
        {
            // Session is cleared first, so the SessionEnding caused by the kill finds a different
            // Session and returns without reconnecting.
            var session = Session;
            Session = null;
            base.DropConnection();
            session?.Kill("Client disconnected.");
        }

        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            session = Session;
            return session != null;
        }

        public override Task<bool> TrySend<TMessage>(string service, TMessage data)
            => TrySend(Session, service, data);

        public override Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
            => TryRequest<TRequest, TReply>(Session, service, data, timeout);
    }
}
