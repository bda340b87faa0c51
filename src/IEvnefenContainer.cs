/*
 * Holds the shared handler lookup, socket factory and serializer, plus a settable callback that
 * runs on disposal.
 */
using System;

namespace Evnefen
{
    internal interface IEvnefenContainer { 
        Action Disposing { get; set; }

        IMessageHandlerProvider HandlerProvider { get; }
        IThreadSafeSocketFactory SocketFactory { get; }
        IDataSerializer Serializer { get; }
    }
}
