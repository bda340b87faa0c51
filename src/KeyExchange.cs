/*
 * Elliptic-curve Diffie-Hellman on secp256r1 using BouncyCastle. Each instance creates a fresh key
 * pair, exposes the public half as DER-encoded SubjectPublicKeyInfo and keeps the private half
 * only inside the agreement object. SharedSecretKey combines that private key with the peer's
 * public key to produce key material of the requested length.
 */
using System;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ECDomainParameters = Org.BouncyCastle.Crypto.Parameters.ECDomainParameters;

namespace Evnefen
{
    internal class KeyExchange
    {
        public readonly byte[] PublicKey;
        private readonly Org.BouncyCastle.Crypto.IBasicAgreement keyAgreement;

        public KeyExchange()
        {
            var keyParamGenerator = GeneratorUtilities.GetKeyPairGenerator("ECDH");
            var curve = SecNamedCurves.GetByName("secp256r1");
            var parameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());

            keyParamGenerator.Init(new ECKeyGenerationParameters(parameters, new SecureRandom()));
            var keyPair = keyParamGenerator.GenerateKeyPair();

            PublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetDerEncoded();

            keyAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
            keyAgreement.Init(keyPair.Private);
        }

        public byte[] SharedSecretKey(byte[] otherPartyPublicKey, byte keyLength)
        {
            // The peer key must be DER SubjectPublicKeyInfo, the encoding PublicKey uses;
            // ToByteArrayUnsigned drops leading zero bytes, which is why the secret can be shorter
            // than 32 bytes.
            var secret = keyAgreement.CalculateAgreement(PublicKeyFactory.CreateKey(otherPartyPublicKey)).ToByteArrayUnsigned();
            // A shorter secret is left-padded with zeros. Secret 31 bytes, keyLength 32: offset 1,
            // copies 31 bytes to key[1..31]. Secret 32 bytes, keyLength 16: offset 0, copies the
            // first 16 bytes.
            var offset = 32 - secret.Length; // secret might be shorter than key length
            var key = new byte[keyLength];
            Array.Copy(secret, 0, key, offset, keyLength - offset);
            return key;
        }
    }
}
