/*
 * Runs a server and a client from the same Evnefen container in one process. It registers a
 * one-way "greeting" handler and a "double" request handler, starts the server, connects the
 * client, sends one message, waits until its handler has run, then sends one request and prints
 * the reply.
 */
using System;
using System.Threading.Tasks;

namespace Evnefen.Example
{
    /// <summary>
    /// Starts a server and a client in one process, sends a message and a request, and prints
    /// what the handlers received and the reply. Arguments: [host] [port].
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Returns 1 when the server cannot start or the client cannot connect within 5 seconds,
        /// and 0 otherwise.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "127.0.0.1";
            // int.Parse throws on a port argument that is not a number.
            var port = args.Length > 1 ? int.Parse(args[1]) : 7030;
            // The greeting handler completes this source, and Main awaits it after sending, so the
            // handler's line is printed before the request goes out.
            var messageHandled = new TaskCompletionSource<bool>();

            // Disposing the container at the end of this block also stops the server, because
            // Server.Start subscribes Stop to the container's Disposing event.
            using (var evnefen = new Evnefen(new ConnectionSettings("example-server", "server")))
            {
                evnefen.Services.Register<string>("greeting", text =>
                {
                    Console.WriteLine($"Message handler received: {text}");
                    messageHandled.SetResult(true);
                });
                evnefen.Services.Register<int, int>("double", number =>
                {
                    Console.WriteLine($"Request handler received: {number}");
                    return 2 * number;
                });

                var address = evnefen.FormatServerAddress(host, port);
                if (!evnefen.CreateServer(address).Start())
                {
                    Console.WriteLine($"Could not start a server at {address}.");
                    return 1;
                }

                // The client gets its own settings, so its peer name differs from the server's.
                var client = evnefen.CreateClient(address, settings: new ConnectionSettings("example-client", "client"));
                if (!await client.Connect(TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine($"Could not connect to {address}.");
                    return 1;
                }

                Console.WriteLine($"Client connected to {client.ServerName} at {address}.");
                await client.TrySend("greeting", "Hello, server!");
                await messageHandled.Task;

                var request = await client.TryRequest<int, int>("double", 21, TimeSpan.FromSeconds(5));
                // With 21 sent, a succeeded request carries 42; otherwise Reply is the default
                // value and Result says why.
                Console.WriteLine($"Reply: {request.Reply} ({request.Result})");
            }

            return 0;
        }
    }
}
