/*
 * Exercises unencrypted server and client pairs made by the shared Evnefen: starting, connecting,
 * disconnecting, one-way messages, requests and the results reported when they fail. xUnit builds
 * a new instance per test, so the address, the completion sources and the server and client are
 * fresh each time. The server's connect and disconnect callbacks complete those sources, and tests
 * await them through Soon so a lost event fails instead of hanging. Handlers are registered on
 * evnefen.Services before Connect; server and client come from the same Evnefen, so that one
 * registry also serves requests the server sends to the client.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Evnefen.Tests
{
    /// <summary>
    /// Plain class payload, used to check that object fields survive as message and request values.
    /// </summary>
    public class Note
    {
        public string Text;
    }

    public class PlainTests : PeersTest
    {
        private readonly string address = FreeAddress();
        /// <summary>
        /// Not readonly: UnreadableFrames replaces both sources to watch a second connection, since
        /// TrySetResult keeps only the first id.
        /// </summary>
        private TaskCompletionSource<string> connected = new TaskCompletionSource<string>();
        private TaskCompletionSource<string> disconnected = new TaskCompletionSource<string>();
        private readonly IServer server;
        private readonly IClient client;

        public PlainTests()
        {
            // Both callbacks receive the client's name, which comes from its settings ("client").
            server = evnefen.CreateServer(address, id => connected.TrySetResult(id), id => disconnected.TrySetResult(id));
            // The client is named by its own settings, while the server side takes the Evnefen's
            // settings name "server", which ServerName reports.
            client = evnefen.CreateClient(address, settings: Settings("client"));
        }

        private async Task Connect()
        {
            // Awaiting the server's callback as well as client.Connect lets tests use the server's
            // view (IsConnected, Clients, server sends) at once.
            Assert.True(server.Start());
            Assert.True(await client.Connect());
            await Soon(connected.Task);
        }

        [Fact]
        public void Start_GivesFalse_OnTakenPortOrMalformedAddress()
        {
            // Port 0 lets the OS pick a free port; the listener stays open so Start must fail to
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var taken = $"tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
                Assert.False(evnefen.CreateServer(taken).Start());
                // A non-numeric port makes the address malformed, which Start also reports as
                // false.
                Assert.False(evnefen.CreateServer("tcp://127.0.0.1:port").Start());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ConnectAndDisconnect_AreSeenByTheServer()
        {
            await Connect();

            Assert.Equal("client", await connected.Task);
            Assert.Equal("server", client.ServerName);
            Assert.True(server.IsConnected("client"));
            Assert.Equal(new[] { "client" }, server.Clients.ToArray());

            // Disconnect should raise the server's disconnect callback with the same client name.
            client.Disconnect();
            Assert.Equal("client", await Soon(disconnected.Task));
            Assert.False(server.IsConnected("client"));
        }

        [Fact]
        public async Task Connect_GivesFalseWithinItsTimeout_WhenNoServerListens()
        {
            // No server was started here, so nothing listens at the address and the 300 ms
            // argument alone bounds the attempt.
            var watch = Stopwatch.StartNew();
            Assert.False(await client.Connect(TimeSpan.FromMilliseconds(300)));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));

            // Settings with a 0.3 second attempt time cover Connect called without a timeout
            // argument.
            var quick = evnefen.CreateClient(address, settings: Settings("quick", attemptSeconds: 0.3));
            Assert.False(await quick.Connect());
        }

        [Fact]
        public async Task Messages_ReachTheirHandlers()
        {
            var note = new TaskCompletionSource<Note>();
            var bytes = new TaskCompletionSource<byte[]>();
            // One type argument registers a one-way message handler; TrySetResult keeps the first
            // value received.
            evnefen.Services.Register<Note>("note", n => note.TrySetResult(n));
            evnefen.Services.Register<byte[]>("bytes", b => bytes.TrySetResult(b));
            await Connect();

            Assert.True(await client.TrySend("note", new Note { Text = "hello" }));
            // The bytes 0, 1 and 255 check that a raw byte array arrives unchanged at both ends of
            // the byte range.
            Assert.True(await client.TrySend("bytes", new byte[] { 0, 1, 255 }));

            Assert.Equal("hello", (await Soon(note.Task)).Text);
            Assert.Equal(new byte[] { 0, 1, 255 }, await Soon(bytes.Task));
        }

        [Fact]
        public async Task Requests_AreAnsweredBySyncAndAsyncHandlers()
        {
            // Two type arguments register a request handler; one returns its reply directly, the
            // other returns it through a Task.
            evnefen.Services.Register<int, string>("sync", n => $"sync {n}");
            evnefen.Services.Register<Note, Note>("async", async n =>
            {
                await Task.Delay(10);
                return new Note { Text = n.Text.ToUpper() };
            });
            await Connect();

            var sync = await client.TryRequest<int, string>("sync", 7, Patience);
            var async = await client.TryRequest<Note, Note>("async", new Note { Text = "abc" }, Patience);

            Assert.Equal(RequestResult.Succeeded, sync.Result);
            Assert.Equal("sync 7", sync.Reply);
            Assert.Equal(RequestResult.Succeeded, async.Result);
            Assert.Equal("ABC", async.Reply.Text);
        }

        [Fact]
        public async Task Requests_CouldNotReply_ForUnknownServiceOrThrowingHandler()
        {
            // Positive input throws, so the request with 1 reaches the throw and its exception
            // message returns as Error.
            evnefen.Services.Register<int, int>("throws", n => n > 0 ? throw new InvalidOperationException("no answer") : n);
            await Connect();

            var unknown = await client.TryRequest<int, int>("unknown", 1, Patience);
            var throws = await client.TryRequest<int, int>("throws", 1, Patience);

            Assert.Equal(RequestResult.CouldNotReply, unknown.Result);
            // A request to an unregistered service gives CouldNotReply with an error naming that
            // service.
            Assert.Contains("unknown", unknown.Error);
            Assert.Equal(RequestResult.CouldNotReply, throws.Result);
            Assert.Equal("no answer", throws.Error);
        }

        [Fact]
        public async Task Requests_Fail_OnTimeoutOrUnreadableReply()
        {
            // The 2 second handler outlasts the 200 ms request timeout, so the result must come
            // back as Failed well within 1.5 seconds.
            evnefen.Services.Register<int, int>("slow", async n =>
            {
                await Task.Delay(2000);
                return n;
            });
            // This handler replies with a string that the client tries to read as int, giving
            // Failed rather than CouldNotReply.
            evnefen.Services.Register<int, string>("text", n => "not a number");
            await Connect();

            var watch = Stopwatch.StartNew();
            Assert.Equal(RequestResult.Failed, (await client.TryRequest<int, int>("slow", 1, TimeSpan.FromMilliseconds(200))).Result);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1.5));
            Assert.Equal(RequestResult.Failed, (await client.TryRequest<int, int>("text", 1, Patience)).Result);
        }

        [Fact]
        public async Task Sends_GiveCouldNotSend_WithoutASession()
        {
            // The server is started but the client never connects, so neither side has a session
            // and every send stops before any handler is looked up.
            Assert.True(server.Start());

            Assert.False(await client.TrySend("note", 1));
            Assert.Equal(RequestResult.CouldNotSend, (await client.TryRequest<int, int>("sync", 1, Patience)).Result);
            Assert.False(await server.TrySend("client", "note", 1));
            Assert.Equal(RequestResult.CouldNotSend, (await server.TryRequest<int, int>("client", "sync", 1, Patience)).Result);
        }

        [Fact]
        public async Task Server_SendsMessagesAndRequestsToAClient()
        {
            var note = new TaskCompletionSource<Note>();
            evnefen.Services.Register<Note>("toClient", n => note.TrySetResult(n));
            evnefen.Services.Register<int, int>("double", n => 2 * n);
            await Connect();

            Assert.True(await server.TrySend("client", "toClient", new Note { Text = "hi" }));
            var reply = await server.TryRequest<int, int>("client", "double", 21, Patience);

            Assert.Equal("hi", (await Soon(note.Task)).Text);
            Assert.Equal(RequestResult.Succeeded, reply.Result);
            Assert.Equal(42, reply.Reply);
        }

        [Fact]
        public async Task UnreadableFrames_EndTheConnection()
        {
            // Raw frames go through the client's Session, bypassing TrySend's usual framing to
            // send deliberately incomplete content.
            await Connect();

            // A request without its id and data: the server answers Failure and the client drops.
            Assert.True(await ((Client)client).Session.TrySend("1".Bytes(), "service".Bytes()));
            Assert.Equal("client", await Soon(disconnected.Task));
            // Once the server ends the session, the client no longer reports a server name.
            Assert.Null(client.ServerName);

            // A Failure from the client: the server ends its session.
            connected = new TaskCompletionSource<string>();
            // Fresh sources, since the old ones already hold the first connect and drop.
            disconnected = new TaskCompletionSource<string>();
            // The same client can reconnect after being dropped.
            Assert.True(await client.Connect());
            await Soon(connected.Task);
            Assert.True(await ((Client)client).Session.TrySend("4".Bytes(), "reason".Bytes()));
            Assert.Equal("client", await Soon(disconnected.Task));
        }
    }
}
