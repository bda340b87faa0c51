using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Evnefen
{
    ///<summary>Evnefen client session that is responsible for connection establishment and management.</summary>
    internal class ClientSession : Session
    {
        private readonly IThreadSafeSocketFactory socketFactory;

        internal bool StopReconnecting => stopReconnecting;

        protected readonly TimeSpan pingInterval;

        private Timer ping;
        private uint pingNumber = 0;

        ///<summary>Create a new client session.</summary>
        public ClientSession(string serverAddress, ConnectionSettings settings, Action<string, List<byte[]>> receive,
            Action<string, ISession> sessionEnding, IThreadSafeSocketFactory socketFactory, TimeSpan heartbeatTimeout)
            : base(settings, receive, sessionEnding)
        {
            this.remotePeer = serverAddress;
            this.logInfo = $"peer [{remotePeer}]";
            this.socketFactory = socketFactory;

            messageProcessors[SessionMessage.Welcome] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Welcome), frames);
            messageProcessors[SessionMessage.Challenge] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Challenge), frames);
            messageProcessors[SessionMessage.Success] = frames => ProcessHandshake(SessionMessages.Bytes(SessionMessage.Success), frames);

            // The first socket has no session ID; it is swapped for a session-bound socket once
            // the welcome message arrives.
            socket = socketFactory.CreateClientSocket(remotePeer, this, null);
            protocol = new ClientHandshakeProtocol(settings.Security, serverAddress);

            this.HeartbeatTimeout = heartbeatTimeout;
            // Clients ping at half the heartbeat timeout, so one lost ping still leaves a second
            // before the peer gives up; e.g. a 10 s timeout gives a 5 s ping interval.
            this.pingInterval = TimeSpan.FromTicks(HeartbeatTimeout.Ticks/2);
            // The handshake starts as soon as the session is built, so any reply may arrive before
            // the constructor returns; the timings above are set first.
            TrySendMessage(protocol.InitialMessage);
        }

        ///<summary>Extract session ID from the handshake and create an appropriate socket.</summary>
        protected override void Establish(List<byte[]> handshake, byte[][] reply)
        {
            ApplySessionSettings(handshake);
            ExchangeReadyMessages();
        }

        ///<summary>Extract session settings from a handshake message and apply them to this session.</summary>
        private void ApplySessionSettings(List<byte[]> settingsFrames)
        {
            var settings = settingsFrames.KeyValuePairs();
            // The welcome settings are wrapped by the just-negotiated encryption, so this must run
            // after ProcessHandshake has set the encryption handler.
            byte[] sessionId = encryption.Unwrap(settings[sessionIdKey]);
            remoteSocketId = encryption.Unwrap(settings[serverIdentityKey]);
            // Parsed with the invariant culture the server formats with; a missing key or
            // unparsable value throws into ProcessHandshake's fatal error path.
            LifeTime = TimeSpan.FromSeconds(double.Parse(encryption.Unwrap(settings[sessionLifeTimeKey]).String(), CultureInfo.InvariantCulture));
            
            RemotePeerName = remoteSocketId.String();
            var previousSocket = socket;
            socket = socketFactory.CreateClientSocket(remotePeer, this, sessionId);
            // The old socket is released only after the replacement exists, so the session always
            // holds a socket.
            socketFactory.Release(previousSocket);

            logInfo = $"peer [{remotePeer}({RemotePeerName})], session [{sessionId.String()}]";
            logger.Trace($"[{logInfo}] Session established with lifeTime [{LifeTime}].");
        }

        ///<summary>Exchange session ready messages with the remote peer.</summary>
        private async void ExchangeReadyMessages()
        {
            // Registered before the first ready message goes out, so the server's reply cannot
            // arrive unhandled.
            messageProcessors[SessionMessage.Ready] = ProcessReady;

            var readyMessage = new[]
            {
                SessionMessages.Bytes(SessionMessage.Ready), "clientId".Bytes(), settings.LocalPeerName,
                "clientType".Bytes(), settings.LocalPeerType.Bytes(), pingIntervalKey.Bytes(),
                pingInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture).Bytes()
            };

            do
            {
                TrySendMessage(readyMessage);
            }
            while (!await IsReady.Before(TimeSpan.FromMilliseconds(200), false).ConfigureAwait(false));
        }

        ///<summary>Accept session ready message from the server when it accepts the client's ready message.</summary>
        private void ProcessReady(List<byte[]> frames)
        {
            // Locking on IsReady serialises this with Dispose, so SetReady and the false result in
            // Dispose never both complete the task.
            lock (IsReady)
            {
                if (IsReady.IsCompleted) return;

                messageProcessors.Remove(SessionMessage.Welcome);
                messageProcessors.Remove(SessionMessage.Challenge);
                messageProcessors.Remove(SessionMessage.Success);

                // Ping the server every pingInterval
                ping = new Timer(o => TrySendMessage(SessionMessages.Bytes(SessionMessage.Ping), (pingNumber++).ToString().Bytes()), null, pingInterval, pingInterval);
                
                SetReady();
            }
        }

        protected override void Dispose(string message, bool isError = false)
        {
            ping?.Dispose();
            ping = null;
            base.Dispose(message, isError);
            // A ProcessReady that ran while the session ended may have started a new ping timer.
            ping?.Dispose();
            if (socket != null) socketFactory.Release(socket);
            socket = null;
        }
    }
}
