using System.Collections.Generic;
using System.Security.Cryptography;
using NLog;

namespace Evnefen
{
    /// <summary>
    /// A state machine that processes a sequence of expected messages.
    /// 
    /// This protocol does not handle messages mismatch, or message timeout. These situations should be handled
    /// in a higher level to determine session lifetime.
    /// </summary>
    internal class HandshakeProtocol
    {
        /// <summary>
        /// Shared by both sides, and its messages are tagged with the base class name.
        /// </summary>
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected readonly SecuritySettings settings;
        /// <summary>
        /// Index into handshakeStages; it only ever moves forward.
        /// </summary>
        private int currentHandshakeStage = 0;

        public bool HandshakeDone { get; private set; } = false;

        /// <summary>
        /// Stays null until a protocol's stages are enumerated or its key exchange completes.
        /// </summary>
        public IEncryptionHandler EncryptionHandler
        {
            get;
            protected set;
        }

        /// <summary>
        /// A state machine of the handshakes in the protocol.
        /// Every step has an expected message and produces a message and potentially
        /// changes the communication properties.
        /// </summary>
        protected List<HandshakeStage> handshakeStages = new List<HandshakeStage>(4);
        /// <summary>
        /// Compared byte for byte by the server in Hello.
        /// </summary>
        protected readonly byte[] name = "session".Bytes();
        protected readonly byte[] version = "1".Bytes();
        public string Name = "";
        public byte[][] InitialMessage = { };

        public HandshakeProtocol(SecuritySettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Evaluates received messages and either returns with nothing or the
        /// appropriate reply along with the configuration of communication protocols.
        /// The protocol expects a certain sequence with hello and welcome messages 
        /// (as opposed to ready/subscribe that are almost interchangeable) and throws
        /// an exception in case of mismatch.
        /// </summary>
        /// <param name="message">Message received, first frame, serves as the key to the state.</param>
        /// <param name="frames">Rest of the frames in the message.</param>
        /// <returns>Reply to be sent to the other side of the communication.</returns>
        public byte[][] Evaluate(byte[] message, List<byte[]> frames)
        {
            // Evaluate is serialized per instance; stages appended during GetReply are counted
            // before the done check.
            lock (handshakeStages)
            {
                if (HandshakeDone)
                {
                    //done after the last stage
                    throw new HandshakeMismatch("No more handshake messages were expected.");
                }
                // Stages added by the previous reply are already in the list, which is why this
                // index lookup stays valid.
                var stage = handshakeStages[currentHandshakeStage];
                if (!message.IsEqual(stage.ExpectedMessage))
                {
                    throw new HandshakeMismatch("Received [" + message.FrameString() + "] message, [" + stage.ExpectedMessage.String() + "] was expected.");
                }

                var reply = stage.GetReply(frames);
                // Advances only if GetReply succeeded; after an exception the same stage is
                // expected again.
                currentHandshakeStage++;

                // Checked after the reply, so a stage that appends further stages keeps the
                // handshake going.
                if (currentHandshakeStage >= handshakeStages.Count)
                {
                    HandshakeDone = true;
                }
                return reply;
            }
        }

        /// <summary>
        /// Per-side handshake state, shared across stage closures.
        /// </summary>
        protected class HandshakeData
        {
            public System.Security.Cryptography.X509Certificates.X509Chain Chain;
            public byte[] Nonce;
            public RSACryptoServiceProvider PrivateKey;
            public RSACryptoServiceProvider PublicKey;
            public KeyExchange KeyExchange;
        }
    }
}
