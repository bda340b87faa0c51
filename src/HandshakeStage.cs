using System;
using System.Collections.Generic;

namespace Evnefen
{
    /// <summary>
    /// Defines the transition in the stages of the sequence.
    ///
    /// It is a state machine for the sequence:
    ///    Handshake: Hello > Welcome > Handshake > Challenge > Response > Challenge > Response > Success
    /// </summary>
    internal class HandshakeStage
    {
        /// <summary>
        /// Compared byte for byte against the first frame of the incoming message.
        /// </summary>
        public byte[] ExpectedMessage;
        /// <summary>
        /// Builds the reply from the remaining frames; an empty array means nothing is sent.
        /// </summary>
        public Func<List<byte[]>, byte[][]> GetReply;

        public HandshakeStage(byte[] expectedMessage, Func<List<byte[]>, byte[][]> getReply)
        {
            ExpectedMessage = expectedMessage;
            GetReply = getReply;
        }
    }
}
