/*
 * Passes messages through unchanged for sessions on the plain protocol. Both single-message
 * methods return the same array, and the frame methods leave every frame as it is and always
 * report success.
 */
using System.Collections.Generic;

namespace Evnefen
{
    /// <summary>
    /// Handler that does not perform any encryption.
    /// </summary>
    internal class NoEncryptionHandler : IEncryptionHandler
    {
        public byte[] Wrap(byte[] message)
        {
            return message;
        }

        public byte[] Unwrap(byte[] message)
        {
            return message;
        }

        public bool TryWrap(byte[][] frames, int startIndex)
        {
            return true;
        }

        public bool TryUnwrap(List<byte[]> frames)
        {
            return true;
        }

        public void Dispose()
        {
            // nop
        }
    }
}
