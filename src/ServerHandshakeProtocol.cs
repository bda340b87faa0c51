using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Evnefen
{
    /// <summary>
    /// A handshake protocol for the server side.
    /// 
    /// Client:  Hello(name, version)
    /// </summary>
    internal class ServerHandshakeProtocol : HandshakeProtocol
    {
        /// <summary>
        /// Lazy iterators; a body runs only when StartHandshakeReply calls ToList on the selected
        /// entry.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>> protocols = new Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>>();
        public ServerHandshakeProtocol(SecuritySettings settings) : base(settings)
        {
            // register the supported handshake implementations
            protocols[SecurityProtocol.symmetricKey] = SecureHandshake();
            protocols[SecurityProtocol.plain] = PlainHandshake();

            // start the handshake
            handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Hello), HelloReply));
            // Both stages are queued up front; the protocol's remaining stages are appended inside
            // StartHandshakeReply.
            handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Handshake), StartHandshakeReply));
        }

        /// <summary>
        /// The server announces its security protocol to start the handshake.
        /// 
        /// Client:  Hello(name, version)
        /// Server:  Welcome(security_proto_name)
        /// 
        /// Welcome with plain indicates no security protocol and it will only wait for success or fail.
        /// </summary>
        /// <param name="frames">Request frames.</param>
        /// <returns>Welcome reply to the client.</returns>
        private byte[][] HelloReply(List<byte[]> frames)
        {
            // Expects at least two frames; fewer frames make the indexer throw instead of raising
            // a mismatch.
            if (!frames[0].IsEqual(name) || !frames[1].IsEqual(version))
            {
                throw new HandshakeMismatch("Handshake protocol [" + frames[0].FrameString() + "] version [" + frames[1].FrameString() + "] is not supported.");
            }

            // The server dictates the protocol, taken from its own settings.
            return new[] { SessionMessages.Bytes(SessionMessage.Welcome), settings.Protocol.ToString().Bytes() };
        }

        /// <summary>
        /// The security protocol will send the next message that continue the handshake.
        /// 
        /// Client:  Handshake(security_proto_name, [proto_specific_message]...)
        /// </summary>
        /// <param name="frames">Handshake frames.</param>
        private byte[][] StartHandshakeReply(List<byte[]> frames)
        {
            // Pop removes the name so that only the protocol-specific frames, such as the client
            // nonce, are left.
            Name = frames.Pop().String();
            if (!Enum.TryParse(Name, out SecurityProtocol protocol) || protocol != settings.Protocol)
            {
                //abort handshake, the other side wants another security protocol implementation
                throw new SecurityException($"Security protocol [{Name}] requested by client is not supported, only [{settings.Protocol}] is supported.");
            }

            // ToList runs the iterator body: certificates are loaded, the nonce is created, and
            // for plain the handler is set.
            var handshake = protocols[protocol].ToList();
            // The first protocol stage expects an empty message and is answered at once with the
            // frames of this same Handshake message, so it is never queued.
            var sequenceInit = handshake.Pop();
            handshakeStages.AddRange(handshake);
            return sequenceInit.GetReply(frames);
        }

        /// <summary>
        /// The clear text communication just removes any buffers and does no encryption.
        /// </summary>
        private IEnumerable<HandshakeStage> PlainHandshake()
        {
            EncryptionHandler = new NoEncryptionHandler();

            // Its expected message is never compared, because this stage is popped and answered
            // directly.
            yield return new HandshakeStage(new byte[0], _ => new[] { SessionMessages.Bytes(SessionMessage.Success) });
        }

        /// <summary>
        /// A secure handshake protocol in which certificates are exchanged and a symmetric secret key generated.
        /// The server sends its nonce, and waits for signed nonce and certificate chain signature.
        /// It replies with its own chain and waits for the key exchange and proof of possession.
        /// Sends success or fail message.
        /// 
        /// Client:  Hello(name, version)
        /// Server:  Welcome(symmetricKey)
        /// Client:  Handshake("symmetricKey")
        /// Client:  Nonce()
        /// Server:  Challenge(ClientNonceSig, ServerCertChain, ServerNonce).
        /// Client:  Response(ClientCertChain).
        /// Server:  Challenge(SessionKeySig, PublicSessionKey).
        /// Client:  Response(ProofOfPossessionSig, PublicSessionKey).
        /// Server:  Success() | Fail().
        /// </summary>
        private IEnumerable<HandshakeStage> SecureHandshake()
        {
            // Runs when StartHandshakeReply lists the stages, so certificate failures surface as a
            // Handshake error.
            logger.Trace("Loading certificate chain for server certificate with thumbprint " + settings.CertificateThumbprint + ".");
            var serverHandshake = new HandshakeData
            {
                Chain = Security.GetVerifiedCertificateChain(settings.CertificateStoreName, settings.CertificateThumbprint)
            };
            // Element 0 is taken as the server's own certificate; the cast requires an RSA CSP
            // key.
            serverHandshake.PrivateKey = (RSACryptoServiceProvider) serverHandshake.Chain.ChainElements[0].Certificate.PrivateKey;

            // 16 random bytes that the client must sign.
            serverHandshake.Nonce = new byte[16];
            using (var rnd = new RNGCryptoServiceProvider())
            {
                rnd.GetBytes(serverHandshake.Nonce);
            }

            var clientHandshake = new HandshakeData();
            // Called directly with the Handshake frames; frame 0 is the client nonce.
            yield return new HandshakeStage(new byte[0], nonceFrames => NonceSignature(nonceFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Response), certificateFrames => CertificateValidation(certificateFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Response), keyExchangeFrames => KeyExchange(keyExchangeFrames, clientHandshake, serverHandshake));
        }

        /// <summary>
        /// Reply layout is [Challenge, signature over client nonce, chain certs..., server nonce];
        /// a 2-certificate chain gives 5 frames.
        /// </summary>
        private static byte[][] NonceSignature(List<byte[]> nonceFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            logger.Trace("Signing client nonce and server certificate chain.");
            clientHandshake.Nonce = nonceFrames[0];

            var reply = new byte[serverHandshake.Chain.ChainElements.Count + 3][];
            reply[0] = SessionMessages.Bytes(SessionMessage.Challenge);
            reply[1] = serverHandshake.PrivateKey.SignData(clientHandshake.Nonce, "SHA256");

            for (var i = 0; i < serverHandshake.Chain.ChainElements.Count; i++)
            {
                reply[i + 2] = serverHandshake.Chain.ChainElements[i].Certificate.RawData;
            }
            reply[reply.Length - 1] = serverHandshake.Nonce;

            return reply;
        }

        private static byte[][] CertificateValidation(List<byte[]> certificateFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            logger.Trace("Verifying client certificate chain and nonce signature.");
            // Removes the first frame whose contents equal our nonce, if one is there.
            certificateFrames.Remove(serverHandshake.Nonce);
            // Arguments are evaluated left to right, so the frame list is passed first and Pop
            // then takes a frame from it; this assumes Pop returns the signature frame, leaving
            // only certificates.
            clientHandshake.PublicKey = Security.VerifyRemoteCertificateAndSignature(certificateFrames, serverHandshake.Nonce, certificateFrames.Pop(), "");

            logger.Trace("Client certificate chain and nonce signature verified, starting key exchange.");
            // A fresh ephemeral key per session; KeyExchange below reuses it to derive the secret.
            serverHandshake.KeyExchange = new KeyExchange();
            var serverPublicKey = serverHandshake.KeyExchange.PublicKey;
            // Signed together with the client nonce so the client can bind this key to the
            // session.
            var keyExchangeSig = serverHandshake.PrivateKey.SignData(serverPublicKey.Append(clientHandshake.Nonce), "SHA256");

            return new[] { SessionMessages.Bytes(SessionMessage.Challenge), keyExchangeSig, serverPublicKey };
        }
        private byte[][] KeyExchange(List<byte[]> keyExchangeFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            var clientPublicKey = keyExchangeFrames[1];
            // The client's ephemeral key counts only if it was signed by the verified client
            // certificate together with our nonce.
            if (!clientHandshake.PublicKey.VerifyData(clientPublicKey.Append(serverHandshake.Nonce), "SHA256", keyExchangeFrames[0]))
            {
                throw new SecurityException("Invalid session key signature.");
            }

            // encrypt rest of the communication
            EncryptionHandler = new SymmetricEncryptionHandler(serverHandshake.KeyExchange.SharedSecretKey(clientPublicKey, (byte)settings.Encryption));
            // Success is built after the handler swap, so whether it goes out encrypted depends on
            // the caller.
            return new[] { SessionMessages.Bytes(SessionMessage.Success) };
        }

    }
}
