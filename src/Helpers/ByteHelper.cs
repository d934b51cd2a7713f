/*
 * Provides a bit test on bytes, protobuf deserialization, and conversion between a .NET Guid and a
 * 16-byte UUID. The two UUID methods are inverses: they reverse bytes 0–3, swap bytes 4–5 and 6–7,
 * and copy bytes 8–15 as they are.
 */
using System;
using System.IO;
using ProtoBuf;

namespace MiniReader.Helpers
{
	internal static class ByteHelper
	{
		public static bool GetBit(this byte b, int bit)
		{
			// Bit 0 is the least significant bit, so byte 0x05 tests true for bits 0 and 2.
			return (b & (1 << bit)) != 0;
		}
		
		public static T ToObject<T>(this byte[] data) where T : IExtensible, new()
		{
			// Null or empty input returns default(T) without calling the serializer.
			if ((data == null) || data.Length == 0) return default;
			using (var memoryStream = new MemoryStream(data))
			{
                return Serializer.Deserialize<T>(memoryStream); 
			}
		}

		public static Guid CenterUuidToGuid(byte[] uuid)
		{
			var byteGuid = new byte[16];
			// The UUID must have at least 16 bytes, otherwise Array.Copy throws. For example,
			// uuid[0] ends up at Guid byte 3.
			Array.Copy(uuid, 0, byteGuid, 3, 1);
			Array.Copy(uuid, 1, byteGuid, 2, 1);
			Array.Copy(uuid, 2, byteGuid, 1, 1);
			Array.Copy(uuid, 3, byteGuid, 0, 1);
			Array.Copy(uuid, 4, byteGuid, 5, 1);
			Array.Copy(uuid, 5, byteGuid, 4, 1);
			Array.Copy(uuid, 6, byteGuid, 7, 1);
			Array.Copy(uuid, 7, byteGuid, 6, 1);
			Array.Copy(uuid, 8, byteGuid, 8, 8); 
			return new Guid(byteGuid);
		}

		public static byte[] GuidToCenterUuid(Guid guid)
		{
			var translatedId = new byte[16];
			var byteGuid = guid.ToByteArray();
			Array.Copy(byteGuid, 0, translatedId, 3, 1);
			Array.Copy(byteGuid, 1, translatedId, 2, 1);
			Array.Copy(byteGuid, 2, translatedId, 1, 1);
			Array.Copy(byteGuid, 3, translatedId, 0, 1);
			Array.Copy(byteGuid, 4, translatedId, 5, 1);
			Array.Copy(byteGuid, 5, translatedId, 4, 1);
			Array.Copy(byteGuid, 6, translatedId, 7, 1);
			Array.Copy(byteGuid, 7, translatedId, 6, 1);
			Array.Copy(byteGuid, 8, translatedId, 8, 8);
			return translatedId;
		}
	}
}
