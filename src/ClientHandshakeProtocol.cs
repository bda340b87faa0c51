using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Evnefen
{
    /// <summary>
    /// A handshake protocol for the client side.
    /// 
    /// Client:  Hello(name, version)
    /// </summary>
    internal class ClientHandshakeProtocol : HandshakeProtocol
    {
        /// <summary>
        /// Each entry is a lazy iterator, so its body (loading certificates, creating nonces,
        /// setting EncryptionHandler) runs only when the server's Welcome picks that protocol and
        /// the stages are enumerated.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>> protocols = new Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>>();
        /// <summary>
        /// Extra frame appended to the Handshake message for a protocol; only the secure handshake
        /// fills it, and only once its iterator has started running.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, byte[]> initialResponse = new Dictionary<SecurityProtocol, byte[]>();
        /// <summary>
        /// Stays null when host validation is off or the server is local, and is then passed on as
        /// the expected host.
        /// </summary>
        private readonly string serverHost;
        
        public ClientHandshakeProtocol(SecuritySettings settings, string serverAddress) : base(settings)
        {
            // Uri throws on an address that is not absolute, so a malformed server address fails
            // here when host validation is on.
            if (settings.ValidateServerCertificateHost)
            {
                var host = new Uri(serverAddress).Host;
                // do not force validation from localhost so clusters can run locally
                if (host != "127.0.0.1" && host != "localhost")
                {
                    serverHost = host;
                }
            }

            // register the supported handshake implementations
            protocols[SecurityProtocol.plain] = PlainHandshake();
            // Registered after plain, yet nothing runs until WelcomeReply enumerates the chosen
            // entry.
            protocols[SecurityProtocol.symmetricKey] = SecureHandshake();
            
            // start the handshake
            InitialMessage = new[] {SessionMessages.Bytes(SessionMessage.Hello), name, version};
            // Only Welcome is expected first; the protocol stages are appended once the server
            // names its protocol.
            handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Welcome), WelcomeReply));
        }

        /// <summary>
        /// The security protocol is announced by the server in the initial welcome reply.
        /// 
        /// Server:  Welcome(security_proto_name)
        /// </summary>
        /// <param name="frames">Request frames.</param>
        /// <returns>Reply from the security protocol.</returns>
        private byte[][] WelcomeReply(List<byte[]> frames)
        {
            Name = frames[0].String();
            // Aborts unless the server's name parses to the configured protocol, so the two sides
            // can never negotiate down to a different mode.
            if (!Enum.TryParse(Name, out SecurityProtocol protocol) || protocol != settings.Protocol)
            {
                //abort handshake, the other side wants another security protocol implementation
                throw new SecurityException($"Security protocol [{Name}] requested by server is not supported, only [{settings.Protocol}] is supported.");
            }
            
            // continue the handshake
            handshakeStages.AddRange(protocols[protocol]);

            //the secure handshake also sends a nonce
            if (initialResponse.ContainsKey(protocol))
            {
                // The AddRange above must run first: enumerating the secure iterator is what
                // creates the nonce and fills initialResponse.
                return new[] { SessionMessages.Bytes(SessionMessage.Handshake), Name.Bytes(), initialResponse[protocol] };
            }

            // Plain mode sends only the protocol name.
            return new[] { SessionMessages.Bytes(SessionMessage.Handshake), Name.Bytes() };
        }

        /// <summary>
        /// If there is no secure protocol, the client just waits for success or fail.
        ///
        /// Server:  Success()
        /// </summary>
        private IEnumerable<HandshakeStage> PlainHandshake()
        {
            // Runs on first enumeration, when Welcome chooses plain, not at construction time.
            EncryptionHandler = new NoEncryptionHandler();

            // Success carries no reply, and an empty frame array means nothing is sent back.
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success), _ => new byte[0][]);
        }

        /// <summary>
        /// A secure handshake protocol in which certificates are exchanged and a symmetric secret key generated.
        /// The client waits for nonce and server certificate chain signature, which it validates and
        /// replies with its own chain and nonce signature.
        /// It waits again for the key exchange elements, which it validates and decrypts the secret key.
        /// It waits for success or fail message.
        /// 
        /// Client:  Nonce()
        /// Server:  Challenge(ServerNonceSig, ServerCertChain, ClientNonce).
        /// Client:  Response(ClientCertChain).
        /// Server:  Challenge(SessionKeySig, PublicSessionKey).
        /// Client:  Response(ProofOfPossessionSig, PublicSessionKey).
        /// Server:  Success() | Fail().
        /// </summary>
        private IEnumerable<HandshakeStage> SecureHandshake()
        {
            // Everything up to the first yield runs inside AddRange in WelcomeReply, so a missing
            // certificate or key throws during the Welcome stage.
            logger.Trace("Loading certificate chain for client certificate with thumbprint " + settings.CertificateThumbprint + ".");
            var clientHandshake = new HandshakeData
            {
                Chain = Security.GetVerifiedCertificateChain(settings.CertificateStoreName, settings.CertificateThumbprint)
            };
            // The first chain element is taken as the client's own certificate; the cast fails if
            // its private key is not an RSACryptoServiceProvider.
            clientHandshake.PrivateKey = (RSACryptoServiceProvider) clientHandshake.Chain.ChainElements[0].Certificate.PrivateKey;

            // 16 random bytes that the server must sign, which ties its signature to this session.
            clientHandshake.Nonce = new byte[16];
            using (var rnd = new RNGCryptoServiceProvider())
            {
                rnd.GetBytes(clientHandshake.Nonce);
            }

            // indicate that the client nonce is expected to be returned in the initial handshake message
            initialResponse[SecurityProtocol.symmetricKey] = clientHandshake.Nonce;

            // Filled in by CertificateValidation and then read by KeyExchange; both lambdas
            // capture the same instance.
            var serverHandshake = new HandshakeData();
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge), certificateFrames => CertificateValidation(certificateFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge), keyExchangeFrames => KeyExchange(keyExchangeFrames, clientHandshake, serverHandshake));
            // Success after the key exchange ends the handshake with nothing sent back.
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success), _ => new byte[0][]);
        }

        /// <summary>
        /// Expected frames: [server nonce signature, chain certificates..., server nonce]. With a
        /// 3-certificate chain that is 5 frames, and GetRange(1, 3) picks out the certificates.
        /// </summary>
        private byte[][] CertificateValidation(List<byte[]> certificateFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            logger.Trace("Verifying server certificate chain and nonce signature.");
            var chainFrames = certificateFrames.GetRange(1, certificateFrames.Count - 2);
            serverHandshake.Nonce = certificateFrames.Last();
            var nonceSignature = certificateFrames.First();

            // Verifies the chain and the signature over our nonce, and checks the host when
            // serverHost is set; returns the key used to verify the next stage.
            serverHandshake.PublicKey = Security.VerifyRemoteCertificateAndSignature(chainFrames, clientHandshake.Nonce, nonceSignature, serverHost);

            logger.Debug("Server certificate chain and nonce signature verified, replying with client certificate chain and nonce signature.");
            // Two header slots followed by one slot per certificate: a 2-element chain gives 4
            // frames.
            var reply = new byte[clientHandshake.Chain.ChainElements.Count + 2][];
            reply[0] = SessionMessages.Bytes(SessionMessage.Response);
            // Signing the server's nonce proves we hold the private key for the chain we send.
            reply[1] = clientHandshake.PrivateKey.SignData(serverHandshake.Nonce, "SHA256");

            for (var i = 0; i < clientHandshake.Chain.ChainElements.Count; i++)
            {
                reply[i+2] = clientHandshake.Chain.ChainElements[i].Certificate.RawData;
            }

            return reply;
        }

        /// <summary>
        /// Frames: [signature over serverPublicKey followed by client nonce, serverPublicKey].
        /// </summary>
        private byte[][] KeyExchange(List<byte[]> keyExchangeFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            var keyExchange = new KeyExchange();
            var serverPublicKey = keyExchangeFrames[1];
            // The server key is accepted only if it is signed together with our nonce, which binds
            // it to this session and this server certificate.
            if (!serverHandshake.PublicKey.VerifyData(serverPublicKey.Append(clientHandshake.Nonce), "SHA256", keyExchangeFrames[0]))
            {
                throw new SecurityException("Invalid session key signature.");
            }

            // encrypt rest of the communication
            EncryptionHandler = new SymmetricEncryptionHandler(keyExchange.SharedSecretKey(serverPublicKey, (byte)settings.Encryption));

            // The client's ephemeral key is signed together with the server nonce so the server
            // can tie it to the verified client certificate.
            var proofOfPossession = clientHandshake.PrivateKey.SignData(keyExchange.PublicKey.Append(serverHandshake.Nonce), "SHA256");

            // Sent in clear, but encryption is already switched on above, so the caller has to
            // decide whether this frame gets wrapped.
            return new[] {SessionMessages.Bytes(SessionMessage.Response), proofOfPossession, keyExchange.PublicKey};
        }

    }
}
