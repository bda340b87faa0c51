namespace Evnefen
{
    /// <summary>
    /// Values equal the AES key length in bytes (16 and 32).
    /// </summary>
    public enum Encryption
    {
        /// <summary>
        /// Protocol that does not encrypt messages at all. This is useful if the communication occurs only on a secure
        /// internal network and protection against eavesdropping is not needed.
        /// </summary>
        Plain = 0,

        /// <summary>
        /// Encrypt each message using 128 bit AES in Galois/Counter mode (GCM). 128 bit key is agreed upon using
        /// Diffie-Hellman protocol, then it is used to encrypt continuously all the following messages.
        /// </summary>
        Aes128 = 16,

        /// <summary>
        /// Encrypt each message using 256 bit AES in Galois/Counter mode (GCM). 256 bit key is agreed upon using
        /// Diffie-Hellman protocol, then it is used to encrypt continuously all the following messages.
        /// </summary>
        Aes256 = 32
    }
}
