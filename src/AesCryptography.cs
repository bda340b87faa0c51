using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Evnefen
{
    /// <summary>
    /// AES in GCM mode. Each message gets a fresh nonce, sent in front of the cipher text, and a
    /// 128-bit tag, so Decrypt throws on a changed message or one made under another key.
    /// </summary>
    internal class AesCryptography : IDisposable
    {
        private const int nonceLength = 12;
        private const int tagBits = 128;
        private static readonly SecureRandom random = new SecureRandom();
        private readonly byte[] key;

        public AesCryptography(byte[] key)
        {
            this.key = key;
        }

        public byte[] Encrypt(byte[] message)
        {
            var nonce = new byte[nonceLength];
            random.NextBytes(nonce);
            var cipher = Cipher(true, nonce);

            var encrypted = new byte[nonceLength + cipher.GetOutputSize(message.Length)];
            nonce.CopyTo(encrypted, 0);
            var length = cipher.ProcessBytes(message, 0, message.Length, encrypted, nonceLength);
            cipher.DoFinal(encrypted, nonceLength + length);
            return encrypted;
        }

        public byte[] Decrypt(byte[] encrypted)
        {
            var nonce = new byte[nonceLength];
            Array.Copy(encrypted, nonce, nonceLength);
            var cipher = Cipher(false, nonce);

            var message = new byte[cipher.GetOutputSize(encrypted.Length - nonceLength)];
            var length = cipher.ProcessBytes(encrypted, nonceLength, encrypted.Length - nonceLength, message, 0);
            cipher.DoFinal(message, length);
            return message;
        }

        /// <summary>
        /// A cipher per message, so sessions may encrypt from several threads at once.
        /// </summary>
        private GcmBlockCipher Cipher(bool forEncryption, byte[] nonce)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(forEncryption, new AeadParameters(new KeyParameter(key), tagBits, nonce));
            return cipher;
        }

        public void Dispose()
        {
            Array.Clear(key, 0, key.Length);
        }
    }
}
