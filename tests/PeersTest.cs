using System;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Evnefen.Dispose cleans up NetMQ for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evnefen.Tests
{
    /// <summary>
    /// One Evnefen a test, disposed after it. Servers and clients use loopback addresses only.
    /// </summary>
    public abstract class PeersTest : IDisposable
    {
        protected static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
        protected readonly Evnefen evnefen = new Evnefen(Settings("server"));

        protected static ConnectionSettings Settings(string name, SecuritySettings security = null, double attemptSeconds = 5)
            => new ConnectionSettings(name, "test", security, TimeSpan.FromSeconds(attemptSeconds), TimeSpan.FromMilliseconds(500));

        protected static string FreeAddress(string host = "127.0.0.1")
        {
            var listener = new TcpListener(IPAddress.Parse(host), 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"tcp://{host}:{port}";
        }

        /// <summary>
        /// The task's result, failing the test when it does not complete in time.
        /// </summary>
        protected static async Task<T> Soon<T>(Task<T> task)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(Patience)) == task, "Timed out.");
            return await task;
        }

        protected static T Next<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out var item, Patience), "Timed out.");
            return item;
        }

        protected static T Field<T>(object target, Type type, string name)
            => (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public virtual void Dispose() => evnefen.Dispose();
    }
}
