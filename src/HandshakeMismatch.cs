using System;

namespace Evnefen
{
    /// <summary>
    /// Exception thrown in case the security handshake messages do not match the progression of the protocol.
    /// </summary>
    internal class HandshakeMismatch : Exception
    {
        /// <summary>
        /// Raised when a message arrives out of step with the protocol or after the handshake is
        /// over.
        /// </summary>
        public HandshakeMismatch(string message) : base(message)
        {
        }
    }
}
