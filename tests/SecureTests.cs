/*
 * Covers sessions secured by certificates. Certificates is an xUnit class fixture, built once and
 * shared by the tests here: it runs certificates.sh through bash for each certificate and keeps
 * the thumbprint the script prints. SecureTests turns those thumbprints into SecuritySettings and
 * checks that messages and requests pass both ways encrypted, that plain and secure peers refuse
 * each other quickly, that host validation follows the certificate's names, that missing or
 * untrusted certificates are refused, and that each session has its own key. Reflection reads
 * Session's private encryption field to test wrapping directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Evnefen.Tests
{
    /// <summary>
    /// Test certificates in Mono's machine store, made by certificates.sh under a fresh test CA.
    /// </summary>
    public class Certificates
    {
        /// <summary>
        /// Random temporary directory handed to the script; the constructor deletes it with its
        /// contents once every certificate is made.
        /// </summary>
        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Each field holds the thumbprint that certificates.sh printed for that certificate.
        /// </summary>
        public readonly string Server, Named, Other, LongerName, LongerAlternative, Client, Untrusted;

        public Certificates()
        {
            Server = Make("server", "/CN=Evnefen Test Server", "DNS:127.0.0.2");
            Named = Make("named", "/CN=127.0.0.2");
            Other = Make("other", "/CN=elsewhere.test");
            LongerName = Make("longer-name", "/CN=127.0.0.2.elsewhere.test");
            LongerAlternative = Make("longer-alternative", "/CN=Evnefen Test Longer", "DNS:127.0.0.2.elsewhere.test");
            Client = Make("client", "/CN=Evnefen Test Client");
            // Untrusted passes "self" where the others pass alternative names;
            // MissingOrUntrustedCertificates expects a server using it to be refused.
            Untrusted = Make("untrusted", "/CN=Evnefen Untrusted", "self");
            // The CA stays trusted, so its key goes as soon as nothing more is signed with it.
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// certmgr now and then stores a certificate without its key; that one is made again.
        /// </summary>
        private string Make(string name, string subject, string alternativeNames = "")
        {
            // No loop condition: it returns once the key is found or on the fifth attempt, which
            // returns the thumbprint even without a key.
            for (var attempt = 1; ; attempt++)
            {
                // Quoting keeps subjects with spaces as single arguments; the script is found
                // relative to the test output directory.
                var script = Process.Start(new ProcessStartInfo("bash", $"certificates.sh \"{directory}\" {name} \"{subject}\" \"{alternativeNames}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the script.
                var thumbprint = script.StandardOutput.ReadToEnd().Trim();
                script.WaitForExit();
                // A nonzero exit fails the fixture, and every test in the class with it.
                Assert.Equal(0, script.ExitCode);

                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so the certificate is found whether or not its chain is
                // trusted.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                store.Close();
                // && binds tighter than ||, so this reads: (found with a private key) or last
                // attempt.
                if (found.Count > 0 && found[0].HasPrivateKey || attempt == 5)
                    return thumbprint;
            }
        }
    }

    public class SecureTests : PeersTest, IClassFixture<Certificates>
    {
        private readonly Certificates certificates;
        private readonly string address = FreeAddress();

        public SecureTests(Certificates certificates)
        {
            this.certificates = certificates;
        }

        private static ConnectionSettings Secure(string name, string thumbprint, Encryption encryption = Encryption.Aes128,
            bool validateServerCertificateHost = false, double attemptSeconds = 5)
            => Settings(name, new SecuritySettings(thumbprint, StoreName.My, validateServerCertificateHost, encryption), attemptSeconds);

        private IServer StartServer(string at, ConnectionSettings settings, Action<string> clientConnected = null)
        {
            var server = evnefen.CreateServer(at, clientConnected, settings: settings);
            Assert.True(server.Start());
            return server;
        }

        /// <summary>
        /// Reads the private encryption field of the client's Session to call its wrap and unwrap
        /// directly.
        /// </summary>
        private static IEncryptionHandler EncryptionOf(IClient client)
            => Field<IEncryptionHandler>(((Client)client).Session, typeof(Session), "encryption");

        [Theory]
        [InlineData(Encryption.Aes128)]
        [InlineData(Encryption.Aes256)]
        public async Task SecureSessions_CarryMessagesAndRequests_Encrypted(Encryption encryption)
        {
            // Captures messages from the Evnefen.Socket logger at every level to inspect what was
            // logged about the wire.
            var wire = new MemoryTarget { Layout = "${message}" };
            var logging = new LoggingConfiguration();
            logging.AddRule(LogLevel.Trace, LogLevel.Fatal, wire, "Evnefen.Socket");
            LogManager.Configuration = logging;
            try
            {
                // Handlers run off the test thread, so values go through blocking collections that
                // Next takes with a Patience limit.
                var received = new BlockingCollection<string>();
                var connected = new BlockingCollection<string>();
                // One note handler serves both directions because server and client share
                // evnefen.Services.
                evnefen.Services.Register<string>("note", received.Add);
                evnefen.Services.Register<string, string>("echo", text => text + " back");
                var server = StartServer(address, Secure("server", certificates.Server, encryption), connected.Add);
                var client = evnefen.CreateClient(address, settings: Secure("client", certificates.Client, encryption));

                Assert.True(await client.Connect());
                Assert.Equal("client", Next(connected));
                Assert.True(await client.TrySend("note", "secret to server"));
                Assert.Equal("secret to server", Next(received));
                Assert.Equal("secret request back", (await client.TryRequest<string, string>("echo", "secret request", Patience)).Reply);
                Assert.True(await server.TrySend("client", "note", "secret to client"));
                Assert.Equal("secret to client", Next(received));
                Assert.Equal("secret question back", (await server.TryRequest<string, string>("client", "echo", "secret question", Patience)).Reply);

                // Requiring some "Sending frames" lines keeps the next check from passing on an
                // empty log.
                Assert.Contains(wire.Logs, line => line.Contains("Sending frames"));
                Assert.DoesNotContain(wire.Logs, line => line.Contains("secret"));
            }
            finally
            {
                // Clearing the configuration stops later tests from logging into this target.
                LogManager.Configuration = null;
            }
        }

        [Fact]
        public async Task OtherProtocols_AreRefusedWithoutHanging()
        {
            // A plain server and a secure one on separate addresses; each client below tries the
            // opposite kind.
            var plainServer = StartServer(address, Settings("plain"));
            var secureAddress = FreeAddress();
            var secureServer = StartServer(secureAddress, Secure("secure", certificates.Server));

            var watch = Stopwatch.StartNew();
            // With 30 second attempt times, only prompt refusals, not timeouts, can finish both
            // within 10 seconds.
            Assert.False(await evnefen.CreateClient(secureAddress, settings: Settings("client", attemptSeconds: 30)).Connect());
            Assert.False(await evnefen.CreateClient(address, settings: Secure("client", certificates.Client, attemptSeconds: 30)).Connect());
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"Refusals took {watch.Elapsed}.");
            Assert.Empty(plainServer.Clients);
            Assert.Empty(secureServer.Clients);
        }

        [Fact]
        public async Task ServerHost_MustBeNamedByItsCertificate()
        {
            foreach (var (thumbprint, accepted) in new[] { (certificates.Server, true), (certificates.Named, true), (certificates.Other, false),
                (certificates.LongerName, false), (certificates.LongerAlternative, false) })
            {
                var at = FreeAddress("127.0.0.2");
                StartServer(at, Secure("server", thumbprint));
                var client = evnefen.CreateClient(at, settings: Secure("client", certificates.Client, validateServerCertificateHost: true));
                Assert.Equal(accepted, await client.Connect());
            }
        }

        [Fact]
        public async Task MissingOrUntrustedCertificates_AreRefused()
        {
            StartServer(address, Secure("server", certificates.Server));
            // The client names a thumbprint the fixture never made, so connecting must give false.
            Assert.False(await evnefen.CreateClient(address, settings: Secure("client", "00112233445566778899AABBCCDDEEFF00112233")).Connect());

            var untrusted = FreeAddress();
            // A server presenting the untrusted certificate must be refused by a client that has a
            // valid one.
            StartServer(untrusted, Secure("server", certificates.Untrusted));
            Assert.False(await evnefen.CreateClient(untrusted, settings: Secure("client", certificates.Client)).Connect());
        }

        [Fact]
        public async Task Frames_DecryptOnlyUnderTheirSessionsKey()
        {
            StartServer(address, Secure("server", certificates.Server));
            var one = evnefen.CreateClient(address, settings: Secure("one", certificates.Client));
            var two = evnefen.CreateClient(address, settings: Secure("two", certificates.Client));
            Assert.True(await one.Connect());
            Assert.True(await two.Connect());

            var frames = new[] { "payload".Bytes() };
            // TryWrap encrypts frames[0] in place, so the array now holds one session's
            // ciphertext.
            Assert.True(EncryptionOf(one).TryWrap(frames, 0));
            var changed = (byte[])frames[0].Clone();
            // Flipping the lowest bit of the last byte makes a tampered copy.
            changed[changed.Length - 1] ^= 1;
            var own = new List<byte[]> { frames[0] };

            // The second client's session must reject the first session's ciphertext.
            Assert.False(EncryptionOf(two).TryUnwrap(new List<byte[]> { frames[0] }));
            Assert.False(EncryptionOf(one).TryUnwrap(new List<byte[]> { changed }));
            // Unwrapping under its own key succeeds and replaces the list's element with the
            // plaintext.
            Assert.True(EncryptionOf(one).TryUnwrap(own));
            Assert.Equal("payload", own[0].String());
        }
    }
}
