/*
 * Takes the data frames of one incoming message after the socket has stripped its own routing
 * frames.
 */
using System.Collections.Generic;

namespace Evnefen
{
    internal interface IReceiver
    {
        void Receive(List<byte[]> frames);
    }
}
