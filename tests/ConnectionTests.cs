/*
 * Integration tests of connecting, losing and regaining connections between real servers and
 * clients made by the shared evnefen container, each on a fresh free address. Server connect and
 * disconnect callbacks and client connection-lost tasks are gathered in blocking collections, from
 * which the assertions take the next value. Some tests reach private fields through Field to
 * silence a session's pings or to stop its ping timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evnefen.Tests
{
    public class ConnectionTests : PeersTest
    {
        private readonly string address = FreeAddress();
        private readonly BlockingCollection<string> connected = new BlockingCollection<string>();
        private readonly BlockingCollection<string> disconnected = new BlockingCollection<string>();
        private readonly BlockingCollection<Task<bool>> lost = new BlockingCollection<Task<bool>>();

        private IServer StartServer(string at, string name = "server", TimeSpan? sessionLifeTime = null)
        {
            // The collections' Add methods serve as the server's connected and disconnected
            // callbacks.
            var server = evnefen.CreateServer(at, connected.Add, disconnected.Add, Settings(name), sessionLifeTime);
            Assert.True(server.Start());
            return server;
        }

        private IClient CreateClient(string name = "client", TimeSpan? heartbeatTimeout = null)
            => evnefen.CreateClient(address, lost.Add, Settings(name), heartbeatTimeout);

        [Fact]
        public async Task Connections_AreCounted()
        {
            StartServer(address);
            var client = CreateClient();

            // Two Connect calls need two Disconnect calls: after the first, the client can still
            // send and no server disconnect is reported.
            Assert.True(await client.Connect());
            Assert.True(await client.Connect());
            client.Disconnect();
            Assert.True(await client.TrySend("any", 1));
            Assert.Empty(disconnected);

            client.Disconnect();
            Assert.Equal("client", Next(disconnected));
            // After the drop Session is null, so TrySend returns false.
            Assert.False(await client.TrySend("any", 1));
        }

        [Fact]
        public async Task Client_Reconnects_WhenTheServerComesBack()
        {
            var received = new BlockingCollection<int>();
            evnefen.Services.Register<int>("number", received.Add);
            var server = StartServer(address);
            var client = CreateClient();
            Assert.True(await client.Connect());

            server.Stop();
            // The lost callback receives the Reconnect task, the same one that Connecting exposes.
            var reconnecting = Next(lost);
            Assert.Same(reconnecting, client.Connecting);
            await Task.Delay(300);
            // With no server running, Reconnect keeps trying, so the task is still pending after
            // 300 ms.
            Assert.False(reconnecting.IsCompleted);

            // The same Server object starts again, because Start resets stopped.
            Assert.True(server.Start());
            Assert.True(await Soon(reconnecting));
            Assert.True(await client.TrySend("number", 5));
            Assert.Equal(5, Next(received));
        }

        [Fact]
        public async Task SilentPeers_AreGivenUp()
        {
            var server = StartServer(address);
            var client = (Client)CreateClient(heartbeatTimeout: TimeSpan.FromSeconds(1));
            Assert.True(await client.Connect());
            Next(connected);

            // The server stops answering pings: the client gives up after its heartbeat timeout.
            var serverSession = Field<ConcurrentDictionary<string, Session>>(server, typeof(Server), "sessions")["client"];
            // Replacing the server session's Ping processor with a no-op stops the server from
            // answering pings. The client's 1-second heartbeat then ends the session, reconnects
            // with true, and the server reports a disconnect followed by a new connect.
            Field<Dictionary<SessionMessage, Action<List<byte[]>>>>(serverSession, typeof(Session), "messageProcessors")[SessionMessage.Ping] = _ => { };
            Assert.True(await Soon(Next(lost)));
            Assert.Equal("client", Next(disconnected));
            Assert.Equal("client", Next(connected));

            // The client stops pinging, and would not give up by itself: the server gives up after
            // twice the ping interval.
            client.Session.HeartbeatTimeout = Timeout.InfiniteTimeSpan;
            await Task.Delay(700);
            Field<Timer>(client.Session, typeof(ClientSession), "ping").Dispose();
            Assert.Equal("client", Next(disconnected));
        }

        [Fact]
        public async Task Sessions_EndAfterTheirLifeTime_AndTheClientReconnects()
        {
            StartServer(address, sessionLifeTime: TimeSpan.FromSeconds(1));
            var client = CreateClient();
            Assert.True(await client.Connect());
            Assert.Equal("client", Next(connected));

            // With a 1-second life time the server ends the session by itself; the client's lost
            // task completes true and the server sees it connect again.
            Assert.Equal("client", Next(disconnected));
            Assert.True(await Soon(Next(lost)));
            Assert.Equal("client", Next(connected));
        }

        [Fact]
        public async Task SessionSettings_AreRead_UnderACommaDecimalCulture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // A comma-decimal default culture for new threads; the asserts check that a 1.5-second
            // life time set on the server and a 1-second heartbeat timeout set on the client
            // arrive intact at the other side.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                var server = StartServer(address, sessionLifeTime: TimeSpan.FromSeconds(1.5));
                var client = (Client)CreateClient(heartbeatTimeout: TimeSpan.FromSeconds(1));
                Assert.True(await client.Connect());
                Next(connected);

                Assert.Equal(TimeSpan.FromSeconds(1.5), client.Session.LifeTime);
                Assert.Equal(TimeSpan.FromSeconds(1), Field<ConcurrentDictionary<string, Session>>(server, typeof(Server), "sessions")["client"].HeartbeatTimeout);
            }
            finally
            {
                // Restored so that later tests run under the previous culture.
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public async Task Client_StopsReconnecting_WhenItsSessionIsKilledForGood()
        {
            var server = StartServer(address);
            var first = CreateClient("twin");
            Assert.True(await first.Connect());

            // The same client id connects again: the server kills the older session for good.
            var second = CreateClient("twin");
            // The second client with the same id replaces the first at the server.
            Assert.True(await second.Connect());

            // The first client's lost task is false and Connecting is null, so it neither
            // reconnects nor can send.
            Assert.False(await Soon(Next(lost)));
            Assert.Null(first.Connecting);
            Assert.False(await first.TrySend("any", 1));
            Assert.True(await second.TrySend("any", 1));
            Assert.True(server.IsConnected("twin"));
        }

        [Fact]
        public async Task Cluster_FailsOverAndFollowsItsAddresses()
        {
            var addresses = new[] { address, FreeAddress(), FreeAddress() };
            var servers = addresses.Select((at, i) => StartServer(at, $"s{i}")).ToArray();
            evnefen.Services.Register<int, int>("double", n => 2 * n);
            var changed = new BlockingCollection<string>();
            // The cluster starts with only the first two addresses; changed receives each address
            // the cluster moves to.
            var cluster = evnefen.CreateClientCluster(addresses.Take(2).ToArray(), changed.Add, false, settings: Settings("client"));

            Assert.True(await cluster.Connect());
            Assert.Equal(addresses[0], Next(changed));
            Assert.Equal("s0", cluster.ServerName);
            Assert.Equal(42, (await cluster.TryRequest<int, int>("double", 21, Patience)).Reply);

            // The active server stops: the cluster moves to the other one.
            servers[0].Stop();
            Assert.Equal(addresses[1], Next(changed));
            Assert.Equal(42, (await cluster.TryRequest<int, int>("double", 21, Patience)).Reply);

            // A server is added, then the active one is removed: the cluster moves to one still listed.
            cluster.UpdateServerAddresses(addresses.Skip(1));
            cluster.UpdateServerAddresses(new[] { addresses[2], addresses[0] });
            Assert.Equal(addresses[2], Next(changed));
            Assert.Equal("s2", cluster.ServerName);
            Assert.True(await cluster.TrySend("any", 1));

            // Disconnect drops the active member; every server has then lost the client once.
            cluster.Disconnect();
            // Three losses: s0 when stopped, s1 when dropped from the list, s2 on Disconnect.
            Assert.Equal(new[] { "client", "client", "client" }, new[] { Next(disconnected), Next(disconnected), Next(disconnected) });
            Assert.DoesNotContain(servers, s => s.IsConnected("client"));
        }

        [Fact]
        public async Task Cluster_StopsTrying_WhenItsConnectTimesOut()
        {
            var addresses = new[] { address, FreeAddress() };
            // Attempts of 0.3 s each against two addresses with nothing listening, within an
            // overall 0.5 s limit.
            var cluster = evnefen.CreateClientCluster(addresses, settings: Settings("client", attemptSeconds: 0.3));
            Assert.False(await cluster.Connect(TimeSpan.FromSeconds(0.5)));
            await Task.Delay(500);

            StartServer(addresses[0]);
            StartServer(addresses[1]);
            // Servers started after the failed Connect see no client within 2 seconds, so the
            // cluster did not keep trying.
            Assert.False(connected.TryTake(out _, TimeSpan.FromSeconds(2)));
            Assert.Null(cluster.ServerName);
        }

        [Fact]
        public async Task ClusterOfOneAddress_ReconnectsIt()
        {
            var server = StartServer(address);
            // A cluster with a single address reconnects it like a reconnecting client, handing
            // the same task to lost and to Connecting.
            var cluster = evnefen.CreateClientCluster(new[] { address }, connectionLost: lost.Add, settings: Settings("client"));
            Assert.True(await cluster.Connect());

            server.Stop();
            var reconnecting = Next(lost);
            Assert.Same(reconnecting, cluster.Connecting);
            Assert.True(server.Start());
            Assert.True(await Soon(reconnecting));
            Assert.True(await cluster.TrySend("any", 1));
        }

        [Fact]
        public async Task Dispose_EndsClientsAndServers()
        {
            var server = StartServer(address);
            var client = CreateClient();
            Assert.True(await client.Connect());
            Next(connected);

            var watch = Stopwatch.StartNew();
            // Dispose raises Disposing, which runs the server's Stop; the whole call must take
            // under 3 seconds.
            evnefen.Dispose();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3), $"Dispose took {watch.Elapsed}.");
            Assert.Equal("client", Next(disconnected));
            Assert.Empty(server.Clients);
            // After dispose the client has no session, so sending fails.
            Assert.False(await client.TrySend("any", 1));
        }
    }
}
