/*
 * An IClient that works over several servers and whose list of server addresses can be replaced
 * later.
 */
using System.Collections.Generic;

namespace Evnefen
{
    public interface IClientCluster : IClient
    {
        void UpdateServerAddresses(IEnumerable<string> serverAddresses);
    }
}
