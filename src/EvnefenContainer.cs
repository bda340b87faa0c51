/*
 * Shared state for one Evnefen instance; the handler provider and the Services registry are the
 * same object.
 */
using System;

namespace Evnefen
{
    internal class EvnefenContainer : IEvnefenContainer
    {
        public Action Disposing { get; set; }
        public IMessageHandlerProvider HandlerProvider => Services;
        public IThreadSafeSocketFactory SocketFactory { get; } = new SocketFactory();
        public readonly Services Services = new Services();
        public IDataSerializer Serializer { get; internal set; }
    }
}
