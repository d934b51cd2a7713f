/*
 * Protocol Buffers message holding a map from unsigned keys to ResultItem messages, plus a head
 * value, a status enum and two counts. The map has no setter, so protobuf-net fills it through the
 * getter. Unknown fields go to extension data.
 */
using ProtoBuf;
using System.Collections.Generic;
namespace center
{
	[global::ProtoBuf.ProtoContract()]
	public class ResultList : global::ProtoBuf.IExtensible
	{
		private global::ProtoBuf.IExtension __pbn__extensionData;
		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Created once and never reassigned, so deserialisation and callers add entries to this
		/// same instance.
		/// </summary>
		private readonly global::System.Collections.Generic.Dictionary<uint, center.ResultItem> _resultItems = new global::System.Collections.Generic.Dictionary<uint, center.ResultItem>();
		[global::ProtoBuf.ProtoMember(1)]
		[global::ProtoBuf.ProtoMap]
		public global::System.Collections.Generic.Dictionary<uint, center.ResultItem> resultItems { get => _resultItems; }

		[global::ProtoBuf.ProtoMember(3)]
		public uint head { get; set; }

		[global::ProtoBuf.ProtoContract()]
		public enum ResultListStatus
		{
			/// <summary>
			/// This is the zero value, so a status that was never set or is absent from the input
			/// stays Undefined.
			/// </summary>
			[
				global::ProtoBuf.ProtoEnum(Name = @"undefined")]
			Undefined = 0,
			[global::ProtoBuf.ProtoEnum(Name = @"live")]
			Live = 1,
			[global::ProtoBuf.ProtoEnum(Name = @"provisional")]
			Provisional = 2,
			[global::ProtoBuf.ProtoEnum(Name = @"finalised")]
			Finalised = 3,
		}

		[global::ProtoBuf.ProtoMember(5)]
		public ResultList.ResultListStatus status { get; set; }

		[global::ProtoBuf.ProtoMember(7)]
		public uint resultItemCount { get; set; }

		[global::ProtoBuf.ProtoMember(9)]
		public uint resultItemMaxCount { get; set; }
	}
}
