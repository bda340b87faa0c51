using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Evnefen
{
    ///<summary>Evnefen connection session.</summary>
    internal abstract class Session : ISession, IDisposable, IReceiver
    {
        protected const string sessionIdKey = "sessionId";
        protected const string serverIdentityKey = "serverIdentity";
        protected const string sessionLifeTimeKey = "sessionLifeTimeInSeconds";
        protected const string pingIntervalKey = "pingIntervalInSeconds";

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        protected string logInfo;
        protected IThreadSafeSocket socket;
        protected byte[] remoteSocketId;
        protected string remotePeer;

        protected readonly ConnectionSettings settings;
        private readonly Action<string, ISession> sessionEnding;
        private readonly Action<string, List<byte[]>> receive;
        protected HandshakeProtocol protocol;
        protected IEncryptionHandler encryption;

        /// <summary>
        /// Sends take the read lock and Dispose the write lock, so no encrypted message can follow
        /// the goodbye and encryption is not disposed mid-use. Recursion is needed because
        /// ProcessHandshake holds the read lock while Establish sends.
        /// </summary>
        private readonly ReaderWriterLockSlim sessionEndLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly TaskCompletionSource<bool> goodbyeReceived = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<bool> isReady = new TaskCompletionSource<bool>();
        internal TimeSpan HeartbeatTimeout;
        internal TimeSpan LifeTime;

        private Timer connectionLost;

        private bool sessionEnded;
        /// <summary>
        /// Set atomically so the sessionEnding callback runs at most once.
        /// </summary>
        private int sessionEndingSignaled;
        protected bool stopReconnecting;

        public Task<bool> IsReady => isReady.Task;

        public string RemotePeerName { get; protected set; }
        public string RemotePeerType { get; protected set; }

        protected readonly Dictionary<SessionMessage, Action<List<byte[]>>> messageProcessors = new Dictionary<SessionMessage, Action<List<byte[]>>>();

        ///<summary>Create a new session.</summary>
        protected Session(ConnectionSettings settings, Action<string, List<byte[]>> receive, Action<string, ISession> sessionEnding)
        {
            this.settings = settings;
            this.sessionEnding = sessionEnding;
            this.receive = receive;

            messageProcessors[SessionMessage.Message] = ProcessMessageBeforeReady;
            messageProcessors[SessionMessage.Goodbye] = ProcessGoodbye;
        }

        ///<summary>Complete the session once the handshake is done.</summary>
        protected abstract void Establish(List<byte[]> handshake, byte[][] reply);

        ///<summary>Process message received from the socket this session is connected to.</summary>
        public void Receive(List<byte[]> frames)
        {
            // The first frame names the session message type; the rest are its payload.
            if (frames.Count < 1)
            {
                Error("Received a message with 0 session frames, message dropped.");
                return;
            }

            SessionMessage messageType;
            Action<List<byte[]>> process;

            var sessionMessageString = frames.Pop().String();
            if (!Enum.TryParse(sessionMessageString, true, out messageType) || !messageProcessors.TryGetValue(messageType, out process))
            {
                Error($"Unexpected [{sessionMessageString}] session message received, message dropped.");
                return;
            }
            
            // If this is not a goodbye message, change connection timeout to HeartbeatTimeout from now
            if (messageType != SessionMessage.Goodbye) connectionLost?.Change(HeartbeatTimeout, Timeout.InfiniteTimeSpan);
            
            process(frames);
        }

        ///<summary>Log the specified error message and quit the session, ending the session if there was a sockets connection and the app's supplied callbacks.</summary>
        protected void Error(string message, Exception exception = null)
        {
            // Use Warn level logging if the handshake was successful
            var logLevel = (protocol?.HandshakeDone == true) ? LogLevel.Warn : LogLevel.Info;
            
            // Before the handshake completes, errors are reported as handshake mismatches; the
            // first letter of the message is lowercased to fit after the prefix.
            if (protocol?.HandshakeDone == false) message = (protocol.Name == "" ? "Handshake mismatch, " : protocol.Name + " handshake mismatch, ") + char.ToLowerInvariant(message[0]) + message.Substring(1);

            if (exception != null)
            {
                logger.Log(logLevel, exception, $"[{logInfo}] {message}");
                message += " Exception message: " + exception.Message;
            }
            else
            {
                logger.Log(logLevel, $"[{logInfo}] {message}");
            }
            
            Quit(message, true);
        }

        ///<summary>Quit the session, ending it if there was a sockets connection and notifying the app's supplied callback.</summary>
        internal void Quit(string reason, bool isError = false)
        {
            // Disposing first guarantees IsReady is complete before NotifyContainer reads its
            // Result.
            Dispose(reason, isError);
            NotifyContainer();
        }

        ///<summary>Dispose the session locally, sending a goodbye message to the remote peer.</summary>
        protected virtual void Dispose(string message, bool isError = false)
        {
            connectionLost?.Dispose();
            connectionLost = null;

            // Acquire a write lock for the session, so that no other messages are sent (encrypted) after we send the goodbye message
            sessionEndLock.EnterWriteLock();
            // Only the first Dispose sends a goodbye; later calls just release the socket and
            // ready state.
            if (!sessionEnded)
            {
                var sendGoodbye = socket.TrySend(remoteSocketId, SessionMessages.Bytes(SessionMessage.Goodbye), 
                    SessionMessages.Bytes(SessionMessage.Error), isError.Bytes(),
                    SessionMessages.Bytes(SessionMessage.Message), message.Bytes(),
                    SessionMessages.Bytes(SessionMessage.StopReconnecting), stopReconnecting.Bytes());

                // Give the goodbye message some time to reach the remote peer, but return
                // early if the sending peer has received a goodbye message as well

                if (isReady.Task.IsCompleted && isReady.Task.Result)
                {
                    // After a ready session, waiting also for the peer's goodbye lets both sides
                    // close together; either way the wait is capped at GoodbyeTimeout.
                    Task.WhenAll(sendGoodbye, goodbyeReceived.Task).Wait(settings.GoodbyeTimeout);
                }
                else
                {
                    sendGoodbye.Wait(settings.GoodbyeTimeout);
                }
                
                bool goodbyeSent = sendGoodbye.IsCompleted && sendGoodbye.Result;
                logger.Debug($"[{logInfo}] Session ending, goodbye message [{(isError ? "error: " : "")}{message}{(stopReconnecting ? " Stop reconnecting." : "")}] {(goodbyeSent ? "" : "could not be ")}sent.");

                sessionEnded = true;
                (encryption as IDisposable)?.Dispose();
                encryption = null;
            }
            
            sessionEndLock.ExitWriteLock();

            socket?.ReceiverDisposing(remoteSocketId);

            lock (IsReady)
            {
                if (!IsReady.IsCompleted) isReady.SetResult(false);
            }
        }

        ///<summary>Notify the app's supplied session ending event handler that this session is ending.</summary>
        private void NotifyContainer()
        {
            // Only sessions that became ready report their end, so failed handshakes never reach
            // the app's sessionEnding callback.
            if (IsReady.Result && Interlocked.Exchange(ref sessionEndingSignaled, 1) == 0) sessionEnding?.Invoke(remotePeer, this);
        }

        ///<summary>Log fatal error and quit the session, preventing the creation of a new session on the same connection attempt.</summary>
        protected void FatalError(string message, Exception exception)
        {
            stopReconnecting = true;
            Error(message, exception);
        }

        ///<summary>Abort the session if we receive a message before the session is ready.
        /// We can not decrypt any messages before the whole handshake is complete,
        /// which means we should only receive messages after the session is ready.</summary>
        private async void ProcessMessageBeforeReady(List<byte[]> frames)
        {
            
            if (protocol?.HandshakeDone == false)
            {
                Error($"A message was received before session handshake was complete, message dropped. Message frames: {frames.FrameString()}");
            }
            else if (await IsReady.ConfigureAwait(false))
            {
                ProcessMessage(frames);
            }
        }

        ///<summary>Process a session message by decrypting the message and process it, unless the session's connection has already ended.</summary>
        private void ProcessMessage(List<byte[]> frames)
        {
            // At least a header frame and one payload frame are required.
            if (frames.Count < 2)
            {
                Error($"Invalid message received, message dropped. Frames: {frames.FrameString()}");
                return;
            }

            sessionEndLock.EnterReadLock();
            
            // Frames that are application payload are encrypted - decrypt and pass on to app if there are no errors
            bool validDecryption = encryption != null && encryption.TryUnwrap(frames);

            sessionEndLock.ExitReadLock();

            if (validDecryption)
            {
                receive?.Invoke(remotePeer, frames);
            }
            else
            {
                logger.Debug($"[{logInfo}] An incoming message could not be processed, {(sessionEnded ? "session has already ended" : "message decryption failed")}. Frames: {frames.FrameString()}");
            }
        }

        ///<summary>Quit the session when a goodbye message is received.</summary>
        private void ProcessGoodbye(List<byte[]> goodbyeFrames)
        {
            try
            {
                var goodbye = goodbyeFrames.KeyValuePairs();

                string reason = "Session ended by remote peer.";
                if (goodbye["stopReconnecting"].Bool()) 
                {
                    stopReconnecting = true;
                    reason += " No reconnect attempts should be made.";
                }
                reason += " Message from peer: " + goodbye["message"].String();

                var logLevel = goodbye["error"].Bool() ? (reason.IndexOf("handshake mismatch", StringComparison.OrdinalIgnoreCase) >= 0 ? LogLevel.Info : LogLevel.Error) : LogLevel.Debug;
                logger.Log(logLevel, $"[{logInfo}] {reason}");
            }
            catch (Exception e)
            {
                logger.Error(e, $"[{logInfo}] Invalid goodbye message received. Frames: {goodbyeFrames.FrameString()}");
            }

            // Set before Quit so a Dispose waiting on the peer's goodbye can return early.
            goodbyeReceived.TrySetResult(true);
            Quit("Goodbye received.");
        }

        ///<summary>Send a Evnefen encrypted application message to the remote peer, if the session has not ended.</summary>
        public Task<bool> TrySend(byte[] header, params byte[][] payload)
        {
            var message = new byte[payload.Length + 2][];
            message[0] = SessionMessages.Bytes(SessionMessage.Message); // All session messages begin with these bytes
            message[1] = header;
            payload.CopyTo(message, 2);

            Task<bool> result = Task.FromResult(false);
            
            sessionEndLock.EnterReadLock();

            // Encrypt the payload before sending it to the remote peer, but only if the connection can
            // still be used to send the message to the remote peer, which we will check with a read lock
            if (!sessionEnded && encryption.TryWrap(message, 1))
            {
                result = socket.TrySend(remoteSocketId, message);
            }
            else
            {
                logger.Debug($"[{logInfo}] A message could be sent, {(sessionEnded ? "session has already ended" : "message encryption failed")}. Payload: {payload.FrameString()}");
            }

            sessionEndLock.ExitReadLock();
            
            return result;
        }

        ///<summary>Send a session message to the remote peer, if the session has not ended.</summary>
        protected Task<bool> TrySendMessage(params byte[][] frames)
        {
            sessionEndLock.EnterReadLock();
            var result = sessionEnded ? Task.FromResult(false) : socket.TrySend(remoteSocketId, frames);
            if (sessionEnded) logger.Trace($"[{logInfo}] A session message could be sent, because session has already ended. Frames: {frames.FrameString()}");
            sessionEndLock.ExitReadLock();
            return result;
        }

        ///<summary>Evaluate the connection handshake protocol and try to send its next message to the peer.</summary>
        protected void ProcessHandshake(byte[] message, List<byte[]> frames)
        {
            try
            {
                sessionEndLock.EnterReadLock();
                if (sessionEnded)
                {
                    // Every path out of this method must release the read lock exactly once,
                    // including both catch blocks.
                    sessionEndLock.ExitReadLock();
                    logger.Trace($"[{logInfo}] A handshake message could be sent, because session has already ended. Payload: {frames.FrameString()}");
                    return;
                }

                var reply = protocol.Evaluate(message, frames);

                if (protocol.HandshakeDone)
                {
                    encryption = protocol.EncryptionHandler;
                    // Pings are answered with the same payload frame once the handshake is done.
                    messageProcessors[SessionMessage.Ping] = data => TrySendMessage(SessionMessages.Bytes(SessionMessage.Pong), data[0]);
                    messageProcessors[SessionMessage.Pong] = data => { };
                    Establish(frames, reply);
                }
                else
                {
                    TrySendMessage(reply);
                }
                
                sessionEndLock.ExitReadLock();
            }
            catch (HandshakeMismatch e)
            {
                sessionEndLock.ExitReadLock();
                Error(e.Message);
            }
            catch (Exception e) 
            {
                sessionEndLock.ExitReadLock();
                FatalError("Fatal error - security problem or session socket creation failed. No reconnect attempts allowed.", e);
            }
        }

        ///<summary>Accept and process messages.</summary>
        protected void SetReady()
        {
            messageProcessors[SessionMessage.Message] = ProcessMessage;
            
            // Quit runs on a separate task so the timer callback does not block while Dispose
            // waits for the goodbye.
            connectionLost = new Timer(_ => Task.Run(() => Quit($"No messages received for {HeartbeatTimeout}, remote peer presumed unavailable.")),
                null, HeartbeatTimeout, Timeout.InfiniteTimeSpan);

            // Throws if IsReady is already complete, so callers check it under the IsReady lock
            // first.
            isReady.SetResult(true);
        }

        ///<summary>Dispose the session, optionally preventing reconnect attempts.</summary>
        public void Kill(string reason, bool permanently = false)
        {
            if (permanently) stopReconnecting = true;
            Dispose(reason);
        }

        public void Dispose()
        {
            Dispose("Session is being disposed.");
        }
    }
}
