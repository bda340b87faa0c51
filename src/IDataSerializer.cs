/*
 * Turns objects into bytes and back, taking the target type either as an argument or as a type
 * parameter.
 */
using System;

namespace Evnefen
{
    public interface IDataSerializer
    {
        byte[] Serialize(object data);
        object Deserialize(byte[] data, Type type);
        T Deserialize<T>(byte[] data);
    }
}
