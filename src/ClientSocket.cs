using System.Collections.Generic;
using NetMQ;

namespace Evnefen
{
    ///<summary>Socket for sending and receiving EVNEFEN messages to and from a server.</summary>
    internal class ClientSocket : Socket
    {
        private readonly IReceiver receiver;

        ///<summary>Create a new client socket.</summary>
        public ClientSocket(string address, NetMQPoller poller, IReceiver receiver, byte[] id = null) : base(address, poller, false, id)
        {
            this.receiver = receiver;
        }

        /// <summary>
        /// Every frame goes to the single receiver; the remote socket ID is ignored because a
        /// client socket talks to one server.
        /// </summary>
        protected override void ProcessMessage(byte[] remoteSocketId, List<byte[]> frames)
        {
            receiver.Receive(frames);
        }

        /// <summary>
        /// Nothing to unregister: the client socket serves only one receiver.
        /// </summary>
        public override void ReceiverDisposing(byte[] socketId)
        {
        }
    }
}
