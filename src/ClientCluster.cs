/*
 * Presents several server addresses as one client: a Client is built for each distinct address,
 * and connecting walks through them in turn until one connects, which becomes the active member.
 * Sends, requests and session lookups all go to that member. When a member reports a lost
 * connection, the cluster drops it and restarts the walk, skipping the lost member in the first
 * round, while a single-address cluster adopts that member's own reconnection. The address list
 * can be replaced at run time, and member objects whose address survives are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evnefen
{
    internal class ClientCluster : ClientBase, IClientCluster
    {
        private readonly Action<string> serverAddressChanged;
        private List<Client> clients;
        private string address;
        private readonly bool randomizeServers;
        private Client Client => activeClient >= 0 && activeClient < clients.Count ? clients[activeClient] : null;
        public override string ServerAddress => Client?.ServerAddress ?? address;
        public override string ServerName => Client?.ServerName;
        /// <summary>
        /// -1 means no active member, and Client then yields null.
        /// </summary>
        private int activeClient = -1;

        internal ClientCluster(IEvnefenContainer container, IEnumerable<string> serverAddresses, ConnectionSettings settings,
            Action<string> serverAddressChanged = null, bool randomizeServers = true,  ConnectionLost connectionLost = null)
            : base(container, settings, connectionLost)
        {
            this.serverAddressChanged = serverAddressChanged;
            serverAddresses = serverAddresses.Distinct();
            this.randomizeServers = randomizeServers;

            if (randomizeServers)
            {
                var random = new Random();
                serverAddresses = serverAddresses.OrderBy(x => random.Next());
            }

            // ToArray fixes the shuffled order once, so the member list and the joined address
            // string agree; the lazy OrderBy would otherwise reshuffle on each enumeration.
            var addresses = serverAddresses.ToArray();
            clients = addresses
                .Select(address => new Client(container, address, Settings, ConnectionLost,
                    null, addresses.Length == 1))
                .ToList();
            this.address = string.Join(",", addresses);
        }

        protected override Task<bool> TryConnect() => TryConnect(-1);

        /// <summary>
        /// lastActiveClient is skipped in the first round and tried again from the second. Example
        /// with 3 clients and lastActiveClient 0: round one tries 1 and 2, round two tries 0, 1, 2.
        /// With more than one client this only returns once a client connects or the cluster's
        /// connection is dropped.
        /// </summary>
        private async Task<bool> TryConnect(int lastActiveClient)
        {
            var dropped = disconnecting.Task;
            activeClient = -1;

            // A single member is tried once and its result returned, with no retry loop here.
            if (clients.Count == 1)
                return await TryConnectClient(0, dropped).ConfigureAwait(false);

            for (var i = 0; !dropped.IsCompleted;)
            {
                if (i == lastActiveClient)
                    lastActiveClient = -1; // try once again if the client has been down
                else
                    if (await TryConnectClient(i, dropped).ConfigureAwait(false) == true)
                        return true;

                logger.Trace($"Could not connect to [{clients[i].ServerAddress}] in time, trying to connect the next client.");

                // Wraps around: with 3 members, i goes 0, 1, 2, 0.
                i = i == clients.Count - 1 ? 0 : i + 1;

                if (i == 0) // called after a full round of failures
                    connectionLost?.Invoke(Connecting);
            }

            return false;
        }

        private async Task<bool> TryConnectClient(int newClient, Task dropped)
        {
            if (await clients[newClient].Connect().ConfigureAwait(false) == false)
                return false;

            // A member that connects after the cluster's connection was dropped is given back.
            if (dropped.IsCompleted)
            {
                clients[newClient].Disconnect();
                return false;
            }

            activeClient = newClient;
            Connected();
            // The address-changed callback runs on the thread pool, so it cannot block the
            // connecting path.
            Task.Run(() => serverAddressChanged?.Invoke(ServerAddress));
            return true;
        }

        /// <summary>
        /// Handed to every member as its connection-lost callback; reconnecting is that member's
        /// own reconnection task.
        /// </summary>
        private void ConnectionLost(Task<bool> reconnecting)
        {
            if (clients.Count > 1)
            {
                logger.Trace($"Connection to [{ServerAddress}] was lost, trying to connect other clients.");
                Client.Disconnect();
            }

            // An attempt already in progress is reused instead of starting a second walk. Passing
            // activeClient makes the lost member the one skipped in the first round.
            lock (connectionLock)
            {
                connected = false;
                if (clients.Count > 1)
                    Connecting = Connecting ?? TryConnect(activeClient); // try to connect other clients
                else
                    Connecting = reconnecting; // directly reconnect the single client
            }

            // The user's callback receives the task that now stands for reconnection.
            connectionLost?.Invoke(Connecting);
        }

        public void UpdateServerAddresses(IEnumerable<string> serverAddresses)
        {
            var addresses = serverAddresses.Distinct().ToArray();

            // The comparison ignores order, so the same set of addresses in another order changes
            // nothing.
            if (addresses.OrderBy(a => a).SequenceEqual(clients.Select(c => c.ServerAddress).OrderBy(a => a)))
                return;

            var newClients = addresses
                .Select(a =>
                {
                    // The lambda reads the clients field lazily, when ToList runs below; that
                    // happens before the field is assigned, so it still searches the old list and
                    // reuses existing members.
                    var client = clients.FirstOrDefault(c => c.ServerAddress == a);

                    if (client == null)
                        client = new Client(container, a, Settings, ConnectionLost,
                            null, addresses.Length == 1);

                    return client;
                });

            if (randomizeServers)
            {
                var random = new Random();
                newClients = newClients.OrderBy(x => random.Next());
            }

            var currentClient = Client;
            clients = newClients.ToList();
            address = string.Join(",", clients.Select(c => c.ServerAddress));

            logger.Trace($"Updated addresses to [{address}].");

            if (currentClient == null)
                return;

            // The active member keeps its role if its address survives; its index is looked up
            // again because the new order may differ.
            activeClient = clients.IndexOf(currentClient);

            if (activeClient >= 0)
                return;

            logger.Trace($"Update of addresses ruled out current client connected at [{currentClient.ServerAddress}]," +
                         $" disconnecting it and initiating a new connection.");

            lock (connectionLock)
                Connecting = TryConnect(); // initiate a new connection
            currentClient.Disconnect(); // dispose current
        }

        /// <summary>
        /// With no active member, sends and requests fail at once (false, or CouldNotSend) instead
        /// of waiting for a connection.
        /// </summary>
        public override Task<bool> TrySend<TMessage>(string service, TMessage data)
            => Client?.TrySend(service, data) ?? Task.FromResult(false);

        /// <summary>
        /// remotePeer is ignored, because the only session is the active member's.
        /// </summary>
        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            session = Client?.Session;
            return session != null;
        }

        public override Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
            => Client?.TryRequest<TRequest, TReply>(service, data, timeout) ?? Task.FromResult(Request<TReply>.CouldNotSend);

        internal override void SessionEnding(string remotePeer, ISession session) => Client?.SessionEnding(remotePeer, session);

        /// <summary>
        /// The active member is disconnected before activeClient is cleared, since Client resolves
        /// through that index.
        /// </summary>
        protected override void DropConnection()
        {
            Client?.Disconnect();
            activeClient = -1;
            base.DropConnection();
        }
    }
}
