/*
 * Runs the bound server side of a socket and passes each incoming message to a receiver kept for
 * its remote socket id. A receiver is built through the supplied factory when an id first sends a
 * message. Keying receivers by id lets a reconnecting client get a fresh id while keeping its
 * receiver. An entry is dropped when its receiver reports that it is being disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NetMQ;

namespace Evnefen
{
    internal class ServerSocket : Socket
    {
        private readonly Func<byte[], IReceiver> createReceiver;
        private readonly ConcurrentDictionary<string, IReceiver> receivers = new ConcurrentDictionary<string, IReceiver>();
        private readonly object receiversLock = new object();

        /// <summary>
        /// Passes true as isServerSocket so the base binds to the address; the socket is a ROUTER
        /// only when id is non-null.
        /// </summary>
        public ServerSocket(string address, byte[] id, NetMQPoller poller, Func<byte[], IReceiver> createReceiver)
         : base(address, poller, true, id: id)
        {
            this.createReceiver = createReceiver;
        }

        protected override void ProcessMessage(byte[] socketId, List<byte[]> frames)
        {
            var stringSocketId = socketId.String();
            // The first lookup takes no lock. The second lookup, inside the lock, stops two racing
            // messages from a new peer from building two receivers for the same id.
            if (!receivers.TryGetValue(stringSocketId, out var receiver))
            {
                lock (receiversLock)
                {
                    if (!receivers.TryGetValue(stringSocketId, out receiver))
                        receivers[stringSocketId] = receiver = createReceiver(socketId);
                }
            }

            receiver.Receive(frames);
        }

        public override byte[] SwitchReceiverSocketId(byte[] oldSocketId)
        {
            // The receiver removed under the old id is stored again under the new id, so frames
            // that arrive with the new id reach the same receiver.
            if (!receivers.TryRemove(oldSocketId.String(), out var receiver))
                logger.Error($"[{address}] No receiver found for socket id [{oldSocketId.String()}].");
            
            byte[] newSocketId;
            // Makes a new GUID-based id and tries again until TryAdd finds the id unused in the
            // map.
            do
            {
                newSocketId = Guid.NewGuid().ToString().Bytes();
            } while (!receivers.TryAdd(newSocketId.String(), receiver));
            return newSocketId;
        }

        /// <summary>
        /// After this, a later message with the same id makes createReceiver build a new receiver.
        /// </summary>
        public override void ReceiverDisposing(byte[] socketId) => receivers.TryRemove(socketId.String(), out _);
    }
}
