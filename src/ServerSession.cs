using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Evnefen
{
    ///<summary>Evnefen server session that is responsible for connection establishment and management.</summary>
    internal class ServerSession : Session
    {
        private readonly Action<string, ISession> sessionStarting;

        private Timer handshakeLifeTimeEnded;
        private Timer lifeTimeEnded;

        ///<summary>Create a new server session.</summary>
        public ServerSession(byte[] remoteSocketId, ConnectionSettings settings, Action<string, ISession> sessionStarting,
            Action<string, List<byte[]>> receive, Action<string, ISession> sessionEnding, IThreadSafeSocket socket, TimeSpan lifeTime)
            : base(settings, receive, sessionEnding)
        {
            this.remoteSocketId = remoteSocketId;
            this.logInfo = $"peer [{remoteSocketId.String()}]";
            this.socket = socket;
            
            protocol = new ServerHandshakeProtocol(settings.Security);

            // Start life time timer, unless the specified life time is too long for a timer (about 49 days)
            if (lifeTime.TotalMilliseconds < uint.MaxValue) lifeTimeEnded = new Timer(o => Quit("Session lifetime has ended."),
                null, lifeTime, Timeout.InfiniteTimeSpan);

            messageProcessors[SessionMessage.Hello] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Hello), frames);
            messageProcessors[SessionMessage.Handshake] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Handshake), frames);
            messageProcessors[SessionMessage.Response] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Response), frames);

            this.sessionStarting = sessionStarting;
            LifeTime = lifeTime;

            // Start handshake timeout timer
            handshakeLifeTimeEnded = new Timer(o =>
            {
                Quit($"Session could not be established within {settings.ConnectionAttemptTimeout.TotalSeconds} seconds, dropping session.");
            }, null, settings.ConnectionAttemptTimeout, Timeout.InfiniteTimeSpan);
        }

        ///<summary>Switch to the session's socket ID and send a welcome message with the session settings to the client.</summary>
        protected override void Establish(List<byte[]> handshake, byte[][] reply)
        {
            // Switch the socket ID of the socket the message was received from to the sender
            var sessionId = this.socket.SwitchReceiverSocketId(remoteSocketId);

            // Send a welcome message containing the session ID to the client
            var welcome = new byte[reply.Length + 6][];
            reply.CopyTo(welcome, 0);
            welcome[reply.Length + 0] = sessionIdKey.Bytes();
            welcome[reply.Length + 1] = encryption.Wrap(sessionId);
            welcome[reply.Length + 2] = serverIdentityKey.Bytes();
            welcome[reply.Length + 3] = encryption.Wrap(settings.LocalPeerName);
            welcome[reply.Length + 4] = sessionLifeTimeKey.Bytes();
            welcome[reply.Length + 5] = encryption.Wrap(LifeTime.TotalSeconds.ToString(CultureInfo.InvariantCulture).Bytes());
            // Registered before the welcome goes out, so a fast client ready message is handled.
            messageProcessors[SessionMessage.Ready] = ProcessReady;
            TrySendMessage(welcome);

            // Address the remote peer by the session ID from now on
            remoteSocketId = sessionId;
            logInfo = $"peer [{remoteSocketId.String()}], session [{sessionId.String()}]";
        }

        ///<summary>Accept a client ready message, apply the client's settings and reply with a ready message.</summary>
        private void ProcessReady(List<byte[]> frames)
        {
            // The ready message ends the handshake phase, even when it is a duplicate.
            handshakeLifeTimeEnded?.Dispose();
            handshakeLifeTimeEnded = null;

            lock (IsReady)
            {
                if (IsReady.IsCompleted)
                {
                    // A repeated client ready means the earlier reply may have been lost, so only
                    // the reply is resent.
                    TrySendMessage(SessionMessages.Bytes(SessionMessage.Ready));
                }
                else
                {
                    try
                    {
                        var sessionInfo = frames.KeyValuePairs();
                        remotePeer = RemotePeerName = sessionInfo["clientId"].String();
                        RemotePeerType = sessionInfo["clientType"].String();
                        var pingInterval = double.Parse(sessionInfo[pingIntervalKey].String(), CultureInfo.InvariantCulture);
                        // The heartbeat timeout is twice the client's ping interval, e.g. pings
                        // every 5 s give a 10 s timeout.
                        HeartbeatTimeout = TimeSpan.FromSeconds(2.0 * pingInterval);
                    }
                    catch (Exception e)
                    {
                        FatalError("Security error when handling ready message (no reconnect attempts allowed).", e);
                        return;
                    }

                    messageProcessors.Remove(SessionMessage.Hello);
                    messageProcessors.Remove(SessionMessage.Handshake);
                    messageProcessors.Remove(SessionMessage.Response);

                    // Send a ready message when the session is ready
                    var endReady = TrySendMessage(SessionMessages.Bytes(SessionMessage.Ready));

                    logger.Debug($"[{logInfo}] Successfully established a server session with a type [{RemotePeerType}] client. HeartbeatTimeout set to [{HeartbeatTimeout.TotalSeconds}] seconds based on client's ping interval.");

                    SetReady();
                    // The starting callback waits for the ready reply to be sent, so the app sees
                    // the session only after the client can be told it is ready.
                    endReady.ContinueWith(_ => sessionStarting?.Invoke(remotePeer, this));
                }
            }
        }

        protected override void Dispose(string message, bool isError = false)
        {
            handshakeLifeTimeEnded?.Dispose();
            handshakeLifeTimeEnded = null;
            lifeTimeEnded?.Dispose();
            lifeTimeEnded = null;
            base.Dispose(message, isError);
        }
    }
}
