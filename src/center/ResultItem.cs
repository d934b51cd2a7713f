/*
 * Protocol Buffers message with two unsigned integers on field numbers 1 and 3.
 */
using ProtoBuf;
namespace center
{
	[global::ProtoBuf.ProtoContract()]
	public class ResultItem : global::ProtoBuf.IExtensible
	{
		/// <summary>
		/// Unmatched input fields land here and are written back on reserialisation.
		/// </summary>
		private global::ProtoBuf.IExtension __pbn__extensionData;
		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		[global::ProtoBuf.ProtoMember(1)]
		public uint next { get; set; }

		[global::ProtoBuf.ProtoMember(3)]
		public uint nextPosDiff { get; set; }
	}
}
