/*
 * Public entry point that owns one shared container and hands it to every client, cluster and
 * server it creates, falling back to the default settings when none are given. Construction sets
 * NetMQ limits and logs the library version and referenced assemblies. Dispose tears things down
 * in order. First, subscribers to the container's Disposing action, such as connected clients,
 * drop their connections. Then the socket factory is disposed, and finally NetMQ cleanup blocks
 * until its internal threads end.
 */
using System;
using System.Reflection;
using NetMQ;
using NLog;

namespace Evnefen
{
    public class Evnefen : IEvnefen
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ConnectionSettings defaultSettings;
        private readonly EvnefenContainer container;
        public IServices Services => container.Services;

        /// <summary>
        /// NetMQConfig is process-wide, so these values also apply to every other Evnefen instance.
        /// </summary>
        public Evnefen(ConnectionSettings defaultSettings, IDataSerializer serializer = null)
        {
            NetMQConfig.Linger = TimeSpan.FromMilliseconds(100);
            NetMQConfig.MaxSockets = 65536;
            this.defaultSettings = defaultSettings;
            // All peers created here share this container, and with it one serializer, one socket
            // factory and one service registry.
            container = new EvnefenContainer { Serializer = serializer ?? new JsonSerializer() };
            logger.Info($"Evnefen version {Assembly.GetExecutingAssembly().GetName().Version} initialized with settings [{defaultSettings}].");
            LogUsedPackages();
        }

        private void LogUsedPackages()
        {
            var assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

            logger.Info("Used assemblies:");

            foreach (var assembly in assemblies)
                logger.Info($"{assembly.Name} {assembly.Version}");
        }

        public IClient CreateClient(string serverAddress, ConnectionLost connectionLost = null, ConnectionSettings settings = null,
            TimeSpan? heartbeatTimeout = null)
        {
            // A standalone client passes true as its last argument, which a cluster does only when
            // it has a single address.
            return new Client(container, serverAddress, settings ?? defaultSettings, connectionLost, heartbeatTimeout, true);
        }

        public IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> serverAddressChanged = null, bool randomizeServers = true,
            ConnectionLost connectionLost = null, ConnectionSettings settings = null)
        {
            return new ClientCluster(container, serverAddresses, settings ?? defaultSettings,
                serverAddressChanged, randomizeServers, connectionLost);
        }

        public IServer CreateServer(string address, Action<string> clientConnected = null, Action<string> clientDisconnected = null,
            ConnectionSettings settings = null, TimeSpan? sessionLifeTime = null)
        {
            return new Server(container, address, settings ?? defaultSettings, clientConnected, clientDisconnected, sessionLifeTime);
        }

        public string FormatServerAddress(string host, int port, Protocol protocol = Protocol.tcp)
            => $"{protocol}://{host}:{port}";

        public void Dispose()
        {
            container.Disposing?.Invoke();
            container.SocketFactory.Dispose();
            logger.Debug("Disposing poller and cleaning up all internal NetMQ threads.");
            NetMQConfig.Cleanup(block: true);
        }
    }
}
