/*
 * Serializes values as JSON text with Newtonsoft.Json, encoded as UTF-8, and reads them back into
 * the type that is asked for.
 */
using System;
using Newtonsoft.Json;

namespace Evnefen
{
    /// <summary>
    /// The default serializer: JSON text in UTF-8.
    /// </summary>
    internal class JsonSerializer : IDataSerializer
    {
        public byte[] Serialize(object data) => JsonConvert.SerializeObject(data).Bytes();

        public object Deserialize(byte[] data, Type type) => JsonConvert.DeserializeObject(data.String(), type);

        public T Deserialize<T>(byte[] data) => JsonConvert.DeserializeObject<T>(data.String());
    }
}
