using System;
using System.IO;
using ProtoBuf;
using SQLite;

namespace MiniReader.Entities
{
    /// <summary>
    /// Base of every SQLite row. The Guid id is stored as its byte array in the primary key Uuid,
    /// and nested objects are stored as protobuf blobs.
    /// </summary>
    public abstract class Record : IRecord
    {
        /// <summary>
        /// Every new record gets a fresh id; a row loaded from the database overwrites it.
        /// </summary>
        [PrimaryKey]
        public byte[] Uuid { get; set; } = Guid.NewGuid().ToByteArray();

        [Ignore]
        public Guid Id
        {
            get
            {
                return new Guid(Uuid);
            }
            set
            {
                Uuid = value.ToByteArray();
            }
        }

        /// <summary>
        /// Serializes any protobuf contract, or a plain value such as a Guid, with protobuf-net.
        /// </summary>
        public static byte[] SerializeObjectToByteArray<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static T DeserializeObjectFromByteArray<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return Serializer.Deserialize<T>(stream);
            }
        }

        /// <summary>
        /// Turns a stored enum name back into the value; an unknown name throws.
        /// </summary>
        protected static T GetEnumValueFromText<T>(string text) where T : struct
        {
            return (T)Enum.Parse(typeof(T), text);
        }
    }
}
