/*
 * Wraps a NetMQ ROUTER or DEALER socket so that many threads can send through it and receive from
 * it, by running every socket operation on a shared NetMQPoller thread. Creation, sending and
 * disposal are tasks started with the poller as their scheduler. Incoming messages are read on the
 * poller thread and handed to the thread pool for the subclass to process. Each message has an
 * empty delimiter frame, and on ROUTER sockets the remote socket id comes before it. socketLock
 * guards the socket field, which becomes null on disposal. pollerLock guards the poller field,
 * which is cleared once disposal ends so that later sends fail at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NetMQ;
using NetMQ.Sockets;
using NLog;

namespace Evnefen
{
    internal abstract class Socket : IThreadSafeSocket
    {
        /// <summary>
        /// Shared zero-length frame used as the delimiter on outgoing messages and as the default
        /// SwitchReceiverSocketId result.
        /// </summary>
        private static readonly byte[] emptyFrame = new byte[0];

        private readonly string id;
        protected readonly string address;
        private readonly object socketLock = new object();
        private readonly object pollerLock = new object();
        
        private NetMQSocket socket;
        private NetMQPoller poller;
        protected readonly bool isRouterSocket;

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected Socket(string address, NetMQPoller poller, bool isServerSocket, byte[] id = null)
        {
            this.address = address;
            this.poller = poller;
            // Whether this is a ROUTER depends only on whether an id was given, not on
            // isServerSocket; DEALER sockets get a GUID-based identity instead.
            isRouterSocket = id != null;
            id = id ?? Guid.NewGuid().ToString().Bytes();
            this.id = id.String();
            // Creation runs on the poller thread, and Wait blocks the constructor until it ends,
            // so an exception from Create reaches the caller wrapped in an AggregateException.
            var task = new Task(() => Create(id, isServerSocket));
            task.Start(poller);
            task.Wait();
        }

        private void Create(byte[] id, bool isServerSocket)
        {
            socket = isRouterSocket ? (NetMQSocket)new RouterSocket() : new DealerSocket();
            socket.Options.Identity = id;
            // RouterHandover lets a peer that reconnects with an identity already in use take over
            // that identity instead of being refused.
            if (isRouterSocket)
                socket.Options.RouterHandover = true;
            
            socket.ReceiveReady += Receive;

            try
            {
                if (isServerSocket)
                    socket.Bind(address);
                else
                    socket.Connect(address);

                poller.Add(socket);
            }
            catch (Exception exception)
            {
                if (exception is NetMQException netMQException)
                    logger.Error($"[{address}] Failed to create/connect NetMQ socket or start polling it for messages, error code {netMQException.ErrorCode}.");

                // On failure the half-built socket is disposed and the field is set to null, so
                // later sends return false and receives read nothing.
                socket?.Dispose();
                socket = null;
                throw;
            }
        }

        private void Receive(object sender, NetMQSocketEventArgs args)
        {
            List<byte[]> message;
            try
            {
                // The socket may have become null after Dispose, in which case message is null and
                // the event is ignored.
                lock (socketLock)
                    message = socket?.ReceiveMultipartBytes();
            }
            catch (Exception e)
            {
                logger.Error(e, $"[{id}]<-[{address}] Failed to receive a message.");
                return;
            }

            if (message == null) return;

            // Processing moves to the thread pool so that slow handlers do not block the poller
            // thread, which every socket shares.
            Task.Run(() => ReceiveMessage(message));
        }

        private void ReceiveMessage(List<byte[]> message)
        {
            // Index of the delimiter frame. A ROUTER message must look like [id][][data...] and a
            // DEALER message like [][data...], with at least one data frame, so for a ROUTER 3
            // frames pass and 2 are rejected.
            int i = isRouterSocket ? 1 : 0;
            if (message.Count <= (i + 1) || message[i].Length != 0)
            {
                logger.Error($"[{(isRouterSocket && message.Count > 0 ? message[0].String() : address)}] Invalid message received, message dropped. Expected frames:{(isRouterSocket ? "[remoteSocketId]" : "")}[][data]; actual:{message.FrameString()}.");
                return;
            }
            // The remote id is taken off first, then the delimiter, so only data frames reach
            // ProcessMessage.
            var remoteSocketId = isRouterSocket ? message.Pop() : null;
            message.Pop();

            if (logger.IsTraceEnabled)
                logger.Trace($"[{id}]<-[{address}({ remoteSocketId?.String() })] Received frames: {message.FrameString()}.");
            
            ProcessMessage(remoteSocketId, message);
        }

        public Task<bool> TrySend(byte[] remoteSocketId, params byte[][] frames)
        {
            var message = new List<byte[]>();
            // A ROUTER needs the destination id as its first frame to know which peer gets the
            // message; a DEALER ignores remoteSocketId.
            if (isRouterSocket)
                message.Add(remoteSocketId);
            message.Add(emptyFrame);
            foreach (var frame in frames)
                message.Add(frame);

            if (logger.IsTraceEnabled)
                logger.Trace($"[{id}]->[{address}({remoteSocketId?.String()})] Sending frames: {frames.FrameString()}.");
            
            var task = new Task<bool>(() =>
            {
                var result = false;

                try
                {
                    // A null socket or a send that cannot finish at once makes result false;
                    // exceptions are logged and also give false.
                    lock (socketLock)
                        result = socket != null && socket.TrySendMultipartBytes(message);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"[{id}]->[{address}] TrySendMultipartBytes failed.");
                }

                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"[{id}]->[{address}({remoteSocketId?.String()})] {(result ? "Sent" : "Failed sending")} frames: {message.Skip(isRouterSocket ? 2 : 1).FrameString()}.");
                }

                return result;
            });

            // The poller is checked and used under pollerLock, so a send cannot be scheduled on a
            // poller that Dispose has already cleared.
            lock (pollerLock)
            {
                if (poller != null)
                {
                    task.Start(poller);
                    return task;
                }
            }

            logger.Debug($"[{id}]->[{address}({remoteSocketId?.String()})] Socket is disposed, these frames will not be sent: {message.Skip(isRouterSocket ? 2 : 1).FrameString()}.");
            return Task.FromResult(false);
        }

        protected abstract void ProcessMessage(byte[] remoteSocketId, List<byte[]> frames);

        /// <summary>
        /// Returns the shared empty frame; only ServerSocket gives a real new id.
        /// </summary>
        public virtual byte[] SwitchReceiverSocketId(byte[] oldSocketId) => emptyFrame;
        public abstract void ReceiverDisposing(byte[] socketId);

        public virtual void Dispose()
        {
            logger.Trace($"[{address}] disposing socket [{id}]");
            // Removal and disposal run on the poller thread because the NetMQ socket belongs to
            // that thread.
            var task = new Task(() =>
            {
                try
                {
                    poller.Remove(socket);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Failed to remove socket [{id}] from poller.");
                }

                socket.ReceiveReady -= Receive;

                lock (socketLock)
                {
                    try
                    {
                        socket.Dispose();
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, $"Failed to dispose socket [{id}].");
                    }
                    finally
                    {
                        socket = null;
                    }
                }
            });

            // A second Dispose sees a null poller and returns. Clearing poller only after the task
            // ends makes concurrent sends return false rather than be scheduled behind disposal.
            lock (pollerLock)
            {
                if (poller == null) return;

                task.Start(poller);
                task.Wait();
                poller = null;
            }
        }
    }
}
