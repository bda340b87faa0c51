/*
 * Encrypts and decrypts session traffic with the key the secure handshake derives at the end of
 * its key exchange. One AES instance, built from that key, serves every call until Dispose. The
 * frame methods rewrite the given array or list in place and turn any exception into a logged
 * warning and a false result, so callers must check the return value.
 */
using NLog;
using System;
using System.Collections.Generic;

namespace Evnefen
{
    /// <summary>
    /// Symmetric key encryption with the session key agreed during the handshake, used for all
    /// messages that the client and server exchange afterwards.
    /// </summary>
    internal class SymmetricEncryptionHandler : IEncryptionHandler, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly AesCryptography aes;
        public SymmetricEncryptionHandler(byte[] key)
        {
            aes = new AesCryptography(key);
        }

        public byte[] Wrap(byte[] message)
        {
            return aes.Encrypt(message);
        }

        public byte[] Unwrap(byte[] message)
        {
            return aes.Decrypt(message);
        }

        /// <summary>
        /// Frames before startIndex are left as they are. If one frame fails, the frames before it
        /// are already encrypted in the array.
        /// </summary>
        public bool TryWrap(byte[][] frames, int startIndex)
        {
            try
            {
                for (int i = startIndex; i < frames.Length; i++)
                {
                    frames[i] = Wrap(frames[i]);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Warn(e, "Encryption error.");
                return false;
            }
        }

        /// <summary>
        /// Every frame is decrypted, starting at index zero. A failure leaves the earlier entries
        /// already replaced.
        /// </summary>
        public bool TryUnwrap(List<byte[]> frames)
        {
            try
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    frames[i] = Unwrap(frames[i]);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Warn(e, "Decryption error.");
                return false;
            }
        }

        public void Dispose()
        {
            aes?.Dispose();
        }
    }
}
