/*
 * Certificate handling for secured connections. SecuritySettings selects the protocol: the
 * parameterless constructor gives plain traffic, and the other gives symmetric-key encryption tied
 * to a certificate. Security loads the local certificate chain from the machine store and verifies
 * a remote peer's chain and its signature over a nonce. It can also check that the remote
 * certificate names the expected host. Each failed check throws SecurityException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Evnefen
{
    public class SecuritySettings
    {
        public readonly StoreName CertificateStoreName;
        public readonly bool ValidateServerCertificateHost;
        public readonly string CertificateThumbprint;
        public readonly Encryption Encryption;
        internal readonly SecurityProtocol Protocol;

        public SecuritySettings()
        {
            Protocol = SecurityProtocol.plain;
        }

        public SecuritySettings(string certificateThumbprint, StoreName certificateStoreName,
            bool validateServerCertificateHost, Encryption encryption = Encryption.Aes128)
        {
            CertificateThumbprint = certificateThumbprint;
            CertificateStoreName = certificateStoreName;
            ValidateServerCertificateHost = validateServerCertificateHost;
            Encryption = encryption;
            Protocol = SecurityProtocol.symmetricKey;
        }

        public override string ToString()
            => Encryption == Encryption.Plain ?
                $"{Encryption}" :
                $"{nameof(CertificateThumbprint)} [{CertificateThumbprint}]" +
                $", {nameof(CertificateStoreName)} [{CertificateStoreName}]" +
                $", {nameof(ValidateServerCertificateHost)} [{ValidateServerCertificateHost}]" +
                $", {nameof(Encryption)} [{Encryption}]";
    }

    internal static class Security
    {
        public static X509Chain GetVerifiedCertificateChain(StoreName storeName, string thumbprint)
        {
            // Only the LocalMachine location is searched, in the given store.
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            // With validOnly false, expired or untrusted matches are returned as well; the chain
            // build below decides validity.
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
            if (certificates.Count == 0)
                throw new SecurityException($"Certificate with thumbprint {thumbprint} not found.");

            var certificate = certificates[0];
            // The private key is required because this side signs with this certificate.
            if (!certificate.HasPrivateKey)
                throw new SecurityException("Certificate has no private key and cannot perform signatures.");

            // Revocation status is not checked; only the chain itself must build.
            var certificateChain = new X509Chain() { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };

            if (!certificateChain.Build(certificate))
                throw new SecurityException($"Invalid certificate chain: {string.Join(", ", certificateChain.ChainStatus.Select(s => $"status {s.Status} + : {s.StatusInformation}"))}.");

            return certificateChain;
        }

        public static RSACryptoServiceProvider VerifyRemoteCertificateAndSignature(
            List<byte[]> certificateChain, byte[] nonce, byte[] nonceSignature, string host = "")
        {
            var publicKey = (RSACryptoServiceProvider)VerifyRemoteCertificate(certificateChain, host).PublicKey.Key;

            // The peer shows it holds the certificate's private key by signing the nonce, and the
            // signature is checked with SHA-256.
            if (!publicKey.VerifyData(nonce, "SHA256", nonceSignature))
                throw new SecurityException("Invalid nonce signature.");

            return publicKey;
        }

        private static X509Certificate2 VerifyRemoteCertificate(List<byte[]> certificateChain, string host)
        {
            // The first entry is the peer's own certificate; the rest are intermediates, given to
            // the chain builder as extra candidates.
            var certificate = new X509Certificate2(certificateChain[0]);
            // An empty host, the default of VerifyRemoteCertificateAndSignature, skips the name
            // check.
            if (!string.IsNullOrEmpty(host))
                VerifyCertificateHost(certificate, host);

            var chain = new X509Chain() { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
            chain.ChainPolicy.ExtraStore.AddRange(certificateChain.Skip(1).Select(c => new X509Certificate2(c)).ToArray());

            if (!chain.Build(certificate))
                throw new SecurityException($"Invalid certificate chain: {string.Join(", ", chain.ChainStatus.Select(s => $"status {s.Status} + : {s.StatusInformation}"))}.");

            return certificate;
        }

        internal static void VerifyCertificateHost(X509Certificate2 certificate, string host)
        {
            // Standard object identifier of the subject alternative name extension.
            const string subjectAlternativeName = "2.5.29.17";
            var alternativeName = certificate.Extensions[subjectAlternativeName]?.Format(multiLine: false);
            var subjectName = certificate.SubjectName.Format(multiLine: false);

            // The common name is consulted only when there is no alternative name; if an
            // alternative name exists, CN is ignored.
            if (alternativeName == null)
            {
                ValidateCommonName(subjectName, host);
                return;
            }

            ValidateAlternativeName(alternativeName, host);
        }

        private static void ValidateCommonName(string subjectName, string host)
        {
            // The host is escaped so that dots match literally, and the lookahead requires a comma
            // or the end after it. With subject "CN=example.com, O=Org", host "example.com" passes
            // and host "example" fails.
            var commonNameRegex = new Regex($@"\bCN={Regex.Escape(host)}(?=,|$)", RegexOptions.IgnoreCase);

            if (!commonNameRegex.IsMatch(subjectName))
                throw new SecurityException($"Invalid [{subjectName}] host/IP in certificate's subject name, expected: [{host}].");
        }

        private static void ValidateAlternativeName(string alternativeName, string host)
        {
            // Accepts any entry of the form name=host, such as a DNS or IP entry, with the same
            // escaping and end rule as the common name check.
            var alternativeNameRegex = new Regex($@"\b[^=]+={Regex.Escape(host)}(?=,|$)", RegexOptions.IgnoreCase);

            if (!alternativeNameRegex.IsMatch(alternativeName))
                throw new SecurityException($"Invalid [{alternativeName}] host/IP in certificate's subject alternative name, expected: [{host}].");
        }
    }
}
