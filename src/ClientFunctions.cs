/*
 * Delegate type for a lost-connection callback, which gets a task reporting whether reconnection
 * succeeded.
 */
using System.Threading.Tasks;

namespace Evnefen
{
    public delegate void ConnectionLost(Task<bool> reconnecting);
}
