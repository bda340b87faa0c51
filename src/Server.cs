/*
 * Owns one server socket from the container's SocketFactory and keeps the live session of each
 * client id in sessions. The socket calls CreateSession for every new connection. Each session
 * then reports through SessionStarting, which registers it under its client id, and through
 * SessionEnding, which removes it only while it is still the registered one. socketLock orders all
 * of this against Start and Stop: once stopped is set, new sessions quit, and Stop releases the
 * socket only after quitting the listed sessions. The clientConnected and clientDisconnected
 * callbacks receive the client id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// Accepts clients at one address, with one session per client id.
    /// </summary>
    internal class Server : Peer, IServer
    {
        private readonly string address;
        private readonly Action<string> clientConnected;
        private readonly Action<string> clientDisconnected;
        private readonly TimeSpan sessionLifeTime;
        private readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Held while the socket is made, so a client already waiting cannot get a session before
        /// the socket is known.
        /// </summary>
        private readonly object socketLock = new object();
        private IThreadSafeSocket socket;
        /// <summary>
        /// Set only under socketLock; Start resets it, so a stopped server can be started again, as
        /// the reconnect tests do.
        /// </summary>
        private bool stopped;

        public ICollection<string> Clients => sessions.Keys;

        /// <param name="sessionLifeTime">Null means sessions never end by age.</param>
        public Server(IEvnefenContainer container, string address, ConnectionSettings settings,
            Action<string> clientConnected, Action<string> clientDisconnected, TimeSpan? sessionLifeTime)
            : base(container, settings)
        {
            this.address = address;
            this.clientConnected = clientConnected;
            this.clientDisconnected = clientDisconnected;
            // Without a life time, every session receives InfiniteTimeSpan.
            this.sessionLifeTime = sessionLifeTime ?? Timeout.InfiniteTimeSpan;
        }

        public bool Start()
        {
            lock (socketLock)
            {
                try
                {
                    // The factory receives CreateSession as its callback; because socket is
                    // assigned under the lock that CreateSession also takes, a new session never
                    // sees it unset.
                    socket = container.SocketFactory.CreateServerSocket(address, Settings.LocalPeerName, CreateSession);
                    stopped = false;
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Server could not start at [{address}].");
                    return false;
                }
            }

            // Subscribed only after a successful start, and Stop unsubscribes, so disposing the
            // container stops only running servers.
            container.Disposing += Stop;
            logger.Info($"Server [{Settings.LocalPeerName.String()}] started at [{address}].");
            return true;
        }

        /// <summary>
        /// A stopping server ends a new session at once, so its client is refused.
        /// </summary>
        private IReceiver CreateSession(byte[] socketId)
        {
            lock (socketLock)
            {
                var session = new ServerSession(socketId, Settings, SessionStarting, Receive, SessionEnding, socket, sessionLifeTime);
                // The quitting session is still returned, so the socket has a receiver for that
                // connection while it ends.
                if (stopped)
                    session.Quit("Server stopped.");
                return session;
            }
        }

        /// <summary>
        /// A client id that connects again replaces its older session, which is killed for good
        /// and reported as disconnected. A session that starts while the server stops is ended.
        /// </summary>
        private void SessionStarting(string clientId, ISession session)
        {
            Session older = null;
            bool refused;
            // Adding under the same lock that Stop uses to set stopped means every listed session
            // is in the map before Stop starts quitting them, and any later session is refused.
            lock (socketLock)
                if (!(refused = stopped))
                    sessions.AddOrUpdate(clientId, (Session)session, (id, old) => { older = old; return (Session)session; });

            if (refused)
            {
                ((Session)session).Quit("Server stopped.");
                return;
            }

            if (older != null)
            {
                // Killed permanently; the twin test shows that the older client then stops
                // reconnecting and reports a false lost task.
                older.Kill("The client connected again in another session.", permanently: true);
                // For a replaced id the order is disconnected for the old session, then connected
                // for the new one.
                Lost(clientId);
            }

            logger.Info($"Server at [{address}] accepted client [{clientId}].");
            clientConnected?.Invoke(clientId);
        }

        internal override void SessionEnding(string clientId, ISession session)
        {
            // The key-value Remove succeeds only if this exact session is still registered, so the
            // end of a replaced session neither removes its successor nor reports the loss twice.
            if (((ICollection<KeyValuePair<string, Session>>)sessions).Remove(new KeyValuePair<string, Session>(clientId, (Session)session)))
                Lost(clientId);
        }

        private void Lost(string clientId)
        {
            logger.Info($"Server at [{address}] lost client [{clientId}].");
            clientDisconnected?.Invoke(clientId);
        }

        protected override void HandleFailure(string clientId, string message)
        {
            if (sessions.TryGetValue(clientId, out var session))
                session.Quit(message, true);
        }

        /// <summary>
        /// Ends every session, each client getting the goodbye, and releases the socket.
        /// </summary>
        public void Stop()
        {
            // Stop may run by hand or from Disposing; unsubscribing here prevents a second call at
            // dispose.
            container.Disposing -= Stop;
            lock (socketLock)
                stopped = true;

            // stopped is already set, so any session starting during this loop is refused instead
            // of missed.
            foreach (var session in sessions.Values)
                session.Quit("Server stopped.");

            lock (socketLock)
            {
                // socket is null when Stop has already run, so a second Stop releases nothing.
                if (socket != null)
                    container.SocketFactory.Release(socket);
                socket = null;
            }

            logger.Info($"Server stopped at [{address}].");
        }

        public bool IsConnected(string clientId) => sessions.ContainsKey(clientId);

        protected override bool TryGetSession(string clientId, out ISession session)
        {
            var found = sessions.TryGetValue(clientId, out var clientSession);
            session = clientSession;
            return found;
        }

        public Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data)
        {
            // An unknown client id leaves session null, so TrySend returns false and TryRequest
            // returns CouldNotSend.
            TryGetSession(clientId, out var session);
            return TrySend(session, service, data);
        }

        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout)
        {
            TryGetSession(clientId, out var session);
            return TryRequest<TRequest, TReply>(session, service, data, timeout);
        }
    }
}
