using System;

namespace Evnefen
{
    /// <summary>
    /// Disposing ends all clients, servers and sockets created from this instance.
    /// </summary>
    public interface IEvnefen : IDisposable
    {
        IServices Services { get; }

        /// <summary>
        /// Creates an EVNEFEN client and binds it to a EVNEFEN server hosted at the specified address.
        /// </summary>
        /// <param name="serverAddress">An "address" of the EVNEFEN server to connect to, example "tcp://localhost:7030"</param>
        /// <param name="connectionLost">Called when connection to server is intterupted and reconnection is attempted. False
        /// is returned when a pending connection attempt should be stopped, otherwise true.</param>
        /// <param name="settings">Security settings</param>
        /// <param name="heartbeatTimeout">Timeout after which the client will seek a connection with the server, starting from the last
        /// time a message, even an actual heartbeat message, has been received from the server over the connection.
        /// Null value turns heartbeating off.</param>
        /// <returns></returns>
        IClient CreateClient(string serverAddress, ConnectionLost connectionLost = null,
            ConnectionSettings settings = null, TimeSpan? heartbeatTimeout = null);

        /// <summary>
        /// Creates a client that is connected to one of the provided servers and switches to another when connection is
        /// down.
        /// </summary>
        /// <param name="serverAddresses">List of server addresses.</param>
        /// <param name="serverAddressChanged">Called when a client switches the connection to another server.</param>
        /// <param name="randomizeServers">Randomize the server addresses collection. By default collection is not
        /// randomized.</param>
        /// <param name="connectionLost">Called when connection to server is intterupted and reconnection is attempted. False
        /// is returned when a pending connection attempt should be stopped, otherwise true.</param>
        /// <param name="settings">Security settings</param>
        IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> serverAddressChanged = null,
            bool randomizeServers = true, ConnectionLost connectionLost = null, ConnectionSettings settings = null);

        /// <summary>
        /// Creates and starts a EVNEFEN server, enabling it to accept clients.
        /// </summary>
        /// <param name="address">Address where the server will listen on, example "tcp://localhost:7030", and
        /// localhost must resolve to a local IP address and port (7030 in example above) must not be already allocated by
        /// another process, otherwise the EVNEFEN server won't be created.</param>
        /// <param name="clientConnected">Optional parameter that receives a callback from a client
        /// when a client successfully connected and was added to the list of clients. A single argument is the ID of the
        /// client connected.</param>
        /// <param name="clientDisconnected">Optional parameter that receives a callback from a client
        /// when a client has disconnected and was removed from the list of clients. A single argument is the ID of the
        /// client disconnected.</param> 
        /// <param name="settings">Security settings</param>
        /// <param name="sessionLifeTime">Timeout after which the session is discarded due to inactivity. Session expects a
        /// reconnection attempt after a failure. If a client isn't reconnecting or a new client attempts to connect the
        /// session is discarded by the server.
        /// Null value turns session keep alive off. When off, sessions will never time out.</param>
        IServer CreateServer(string address, Action<string> clientConnected = null,
            Action<string> clientDisconnected = null,
            ConnectionSettings settings = null, TimeSpan? sessionLifeTime = null);

        string FormatServerAddress(string host, int port, Protocol protocol = Protocol.tcp);
    }
}
