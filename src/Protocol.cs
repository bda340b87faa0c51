/*
 * Transport kinds, tcp and ipc, that can be used when formatting a server address.
 */
namespace Evnefen
{
    public enum Protocol
    {
        tcp,
        ipc,
    }
}
