using System.Collections.Generic;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// A dictionary stored inside the protobuf blobs; protobuf-net writes it as a map.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
