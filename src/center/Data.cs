/*
 * Defines protobuf-net message contracts that convert between these C# objects and the protobuf
 * binary form; they store values and contain no other logic. CompetitorDatabase holds a list of
 * Competitor records, each with an optional nested PersonalData, plus a list of raw byte-array
 * ids. Results is the larger root: it nests one EventDefinition, whose uint-keyed maps hold
 * control, section, class, course, map, result-list and link-type definitions. Results also holds
 * its own uint-keyed maps of Entry, IndividualResult and ResultList values, plus an optional
 * Remove of packed uint arrays. Every class keeps unknown fields through IExtensible, so they
 * survive a decode-then-encode round trip. Wire compatibility rests on the ProtoMember numbers,
 * not on member names or declaration order.
 */
namespace center
{
  using global::System;
  using global::System.Collections.Generic;
  using global::ProtoBuf;

  /// <summary>
  /// Message carrying a list of Competitor records along with counters and timestamps. It uses
  /// field numbers 1, 3, 5, 6, 9, 10, 11 and 15. Any other number met while decoding goes into the
  /// extension data instead of being dropped.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class CompetitorDatabase : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Raw bytes with no length or format check. The field starts null and stays null unless it is
    /// assigned or decoded.
    /// </summary>
    private byte[] __pbn__uuid;
    [global::ProtoBuf.ProtoMember(1)]
    public byte[] uuid
    {
      get => __pbn__uuid;
      set => __pbn__uuid = value;
    }

    /// <summary>
    /// The initializer and DefaultValue agree on the empty string. An empty value is therefore not
    /// written, and a missing field decodes as empty rather than null. The same pattern is repeated
    /// on every string member in this namespace.
    /// </summary>
    private string __pbn__type = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string type
    {
      get => __pbn__type;
      set => __pbn__type = value;
    }

    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    /// <summary>
    /// Signed int encoded as a protobuf varint. A negative value such as -1 is sign-extended and
    /// takes ten bytes, while 5 takes one. Zero is the implicit default and is omitted.
    /// </summary>
    private int __pbn__competitorsTotalCount;
    [global::ProtoBuf.ProtoMember(6)]
    public int competitorsTotalCount
    {
      get => __pbn__competitorsTotalCount;
      set => __pbn__competitorsTotalCount = value;
    }

    /// <summary>
    /// Unsigned varint. Because zero is not written, a reader cannot tell an explicit 0 from an
    /// absent field.
    /// </summary>
    private ulong __pbn__filteredByModifiedSince;
    [global::ProtoBuf.ProtoMember(9)]
    public ulong filteredByModifiedSince
    {
      get => __pbn__filteredByModifiedSince;
      set => __pbn__filteredByModifiedSince = value;
    }

    /// <summary>
    /// Read-only and created up front, so it is never null. Decoding appends each field-10
    /// submessage in wire order, so the sender's ordering is kept. Reusing one instance for a
    /// second decode adds to the items already present.
    /// </summary>
    private readonly global::System.Collections.Generic.List<center.Competitor> __pbn__competitors = new global::System.Collections.Generic.List<center.Competitor>();
    [global::ProtoBuf.ProtoMember(10)]
    public List<center.Competitor> competitors => __pbn__competitors;

    /// <summary>
    /// Repeated bytes cannot be packed, so each id goes on the wire with its own field-11 tag and
    /// length prefix. Duplicates are kept as separate list items.
    /// </summary>
    private readonly global::System.Collections.Generic.List<byte[]> __pbn__deletedUuids = new global::System.Collections.Generic.List<byte[]>();
    [global::ProtoBuf.ProtoMember(11)]
    public List<byte[]> deletedUuids => __pbn__deletedUuids;

    /// <summary>
    /// Field 15 is the highest number whose tag still fits in one byte: (15 &lt;&lt; 3) | 0 = 120,
    /// which is below 128.
    /// </summary>
    private ulong __pbn__lastModification;
    [global::ProtoBuf.ProtoMember(15)]
    public ulong lastModification
    {
      get => __pbn__lastModification;
      set => __pbn__lastModification = value;
    }

    /// <summary>
    /// Holds fields this contract does not declare. GetExtensionObject creates the store lazily,
    /// and only when createIfMissing is true, so a message with no unknown fields keeps this null.
    /// </summary>
    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// One record in CompetitorDatabase.competitors. Its names live directly on the record, and its
  /// further details are in the optional PersonalData submessage.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Competitor : global::ProtoBuf.IExtensible
  {
    private byte[] __pbn__uuid;
    [global::ProtoBuf.ProtoMember(1)]
    public byte[] uuid
    {
      get => __pbn__uuid;
      set => __pbn__uuid = value;
    }

    /// <summary>
    /// Text rather than a number, so leading zeros and non-digit characters are kept exactly as
    /// given.
    /// </summary>
    private string __pbn__cardNumber = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string cardNumber
    {
      get => __pbn__cardNumber;
      set => __pbn__cardNumber = value;
    }

    private string __pbn__firstName = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string firstName
    {
      get => __pbn__firstName;
      set => __pbn__firstName = value;
    }

    private string __pbn__lastName = "";
    [global::ProtoBuf.ProtoMember(7)]
    [global::System.ComponentModel.DefaultValue("")]
    public string lastName
    {
      get => __pbn__lastName;
      set => __pbn__lastName = value;
    }

    /// <summary>
    /// Nested message that stays null unless it is set or present on the wire. Readers must check
    /// for null before using its members.
    /// </summary>
    private PersonalData __pbn__personalData;
    [global::ProtoBuf.ProtoMember(9)]
    public PersonalData personalData
    {
      get => __pbn__personalData;
      set => __pbn__personalData = value;
    }

    /// <summary>
    /// Same tag number and type as CompetitorDatabase.lastModification. The two members are encoded
    /// independently, and nothing links their values.
    /// </summary>
    private ulong __pbn__lastModification;
    [global::ProtoBuf.ProtoMember(15)]
    public ulong lastModification
    {
      get => __pbn__lastModification;
      set => __pbn__lastModification = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// All five members are strings with tags 1, 3, 5, 7 and 11. Each decodes to empty when absent,
  /// so an all-empty instance is indistinguishable from one whose fields were never sent.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class PersonalData : global::ProtoBuf.IExtensible
  {
    private string __pbn__memberId = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string memberId
    {
      get => __pbn__memberId;
      set => __pbn__memberId = value;
    }

    private string __pbn__sex = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string sex
    {
      get => __pbn__sex;
      set => __pbn__sex = value;
    }

    /// <summary>
    /// Held as text, so no range or numeric format is enforced. By contrast,
    /// ClassDefinition.yobFrom and yobTo are uints, so comparing them with this value needs parsing
    /// first.
    /// </summary>
    private string __pbn__yearOfBirth = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string yearOfBirth
    {
      get => __pbn__yearOfBirth;
      set => __pbn__yearOfBirth = value;
    }

    private string __pbn__city = "";
    [global::ProtoBuf.ProtoMember(7)]
    [global::System.ComponentModel.DefaultValue("")]
    public string city
    {
      get => __pbn__city;
      set => __pbn__city = value;
    }

    private string __pbn__organisation = "";
    [global::ProtoBuf.ProtoMember(11)]
    [global::System.ComponentModel.DefaultValue("")]
    public string organisation
    {
      get => __pbn__organisation;
      set => __pbn__organisation = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Root message that combines event metadata, per-key entry and result maps, and paging and
  /// revision counters. Its members are independent on the wire, and the class itself enforces no
  /// relation between revision, isDiff, part and partCount.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Results : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Unsigned varint. A zero value is omitted and decodes as zero.
    /// </summary>
    private uint __pbn__fileFormat;
    [global::ProtoBuf.ProtoMember(1)]
    public uint fileFormat
    {
      get => __pbn__fileFormat;
      set => __pbn__fileFormat = value;
    }

    private uint __pbn__revision;
    [global::ProtoBuf.ProtoMember(2)]
    public uint revision
    {
      get => __pbn__revision;
      set => __pbn__revision = value;
    }

    /// <summary>
    /// Plain flag. Nothing here requires diffFromRevision to be set when this is true, or to stay
    /// unset when it is false.
    /// </summary>
    private bool __pbn__isDiff;
    [global::ProtoBuf.ProtoMember(3)]
    public bool isDiff
    {
      get => __pbn__isDiff;
      set => __pbn__isDiff = value;
    }

    /// <summary>
    /// Stored as given, with no check against revision.
    /// </summary>
    private uint __pbn__diffFromRevision;
    [global::ProtoBuf.ProtoMember(4)]
    public uint diffFromRevision
    {
      get => __pbn__diffFromRevision;
      set => __pbn__diffFromRevision = value;
    }

    /// <summary>
    /// Nested message that stays null unless it is set or decoded.
    /// </summary>
    private EventDefinition __pbn__eventDefinition;
    [global::ProtoBuf.ProtoMember(5)]
    public EventDefinition eventDefinition
    {
      get => __pbn__eventDefinition;
      set => __pbn__eventDefinition = value;
    }

    /// <summary>
    /// Protobuf map field: each key/value pair is written as its own nested message, with the key
    /// as field 1 and the Entry as field 2. The dictionary is read-only and preallocated, so
    /// decoding adds into it.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, Entry> __pbn__entries = new global::System.Collections.Generic.Dictionary<uint, Entry>();
    [global::ProtoBuf.ProtoMember(7)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, Entry> entries => __pbn__entries;

    /// <summary>
    /// Declared after entries but tagged 6. protobuf-net orders the output by tag number, so moving
    /// declarations here does not change the bytes.
    /// </summary>
    private uint __pbn__part;
    [global::ProtoBuf.ProtoMember(6)]
    public uint part
    {
      get => __pbn__part;
      set => __pbn__part = value;
    }

    /// <summary>
    /// Stored independently of part. The class does not check that part is below or equal to
    /// partCount.
    /// </summary>
    private uint __pbn__partCount;
    [global::ProtoBuf.ProtoMember(8)]
    public uint partCount
    {
      get => __pbn__partCount;
      set => __pbn__partCount = value;
    }

    /// <summary>
    /// Same map encoding as entries. The values are IndividualResult messages, each holding its own
    /// section map.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, IndividualResult> __pbn__individualResults = new global::System.Collections.Generic.Dictionary<uint, IndividualResult>();
    [global::ProtoBuf.ProtoMember(9)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, IndividualResult> individualResults => __pbn__individualResults;

    /// <summary>
    /// Optional submessage that stays null unless it is set or decoded.
    /// </summary>
    private Remove __pbn__remove;
    [global::ProtoBuf.ProtoMember(10)]
    public Remove remove
    {
      get => __pbn__remove;
      set => __pbn__remove = value;
    }

    /// <summary>
    /// Map from uint key to ResultList, encoded like entries.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, ResultList> __pbn__resultLists = new global::System.Collections.Generic.Dictionary<uint, ResultList>();
    [global::ProtoBuf.ProtoMember(11)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, ResultList> resultLists => __pbn__resultLists;

    /// <summary>
    /// 64-bit unsigned varint. Values up to 127 take one byte, and the full range takes up to ten.
    /// </summary>
    private ulong __pbn__createdTimeUnix;
    [global::ProtoBuf.ProtoMember(13)]
    public ulong createdTimeUnix
    {
      get => __pbn__createdTimeUnix;
      set => __pbn__createdTimeUnix = value;
    }

    /// <summary>
    /// String held as given. Nothing here validates its form.
    /// </summary>
    private string __pbn__resultsFilesUrl = "";
    [global::ProtoBuf.ProtoMember(15)]
    [global::System.ComponentModel.DefaultValue("")]
    public string resultsFilesUrl
    {
      get => __pbn__resultsFilesUrl;
      set => __pbn__resultsFilesUrl = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Three optional packed uint arrays that share the uint key type of the three Results maps. Each
  /// array starts null, and an absent field leaves it null after decoding, so readers must check
  /// before iterating.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Remove : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Packed encoding writes one tag, one length, then the varints back to back. For example, {1,
    /// 2, 300} gives a length of 4: one byte each for 1 and 2, and two bytes for 300 (0xAC 0x02).
    /// </summary>
    private uint[] __pbn__entries;
    [global::ProtoBuf.ProtoMember(1, IsPacked = true)]
    public uint[] entries
    {
      get => __pbn__entries;
      set => __pbn__entries = value;
    }

    private uint[] __pbn__individualResults;
    [global::ProtoBuf.ProtoMember(3, IsPacked = true)]
    public uint[] individualResults
    {
      get => __pbn__individualResults;
      set => __pbn__individualResults = value;
    }

    private uint[] __pbn__resultLists;
    [global::ProtoBuf.ProtoMember(5, IsPacked = true)]
    public uint[] resultLists
    {
      get => __pbn__resultLists;
      set => __pbn__resultLists = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Groups the event's static setup. Seven uint-keyed maps hold the definitions, and two single
  /// submessages hold event info and frontend settings.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class EventDefinition : global::ProtoBuf.IExtensible
  {
    private EventInfo __pbn__eventInfo;
    [global::ProtoBuf.ProtoMember(1)]
    public EventInfo eventInfo
    {
      get => __pbn__eventInfo;
      set => __pbn__eventInfo = value;
    }

    /// <summary>
    /// Plain string. Nothing here compares it between messages.
    /// </summary>
    private string __pbn__coursesRevisionId = "";
    [global::ProtoBuf.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue("")]
    public string coursesRevisionId
    {
      get => __pbn__coursesRevisionId;
      set => __pbn__coursesRevisionId = value;
    }

    /// <summary>
    /// SectionDefinition, ClassDefinition, CourseDefinition and ResultListDefinition hold uint
    /// members whose names match these maps. None of these classes checks that those values exist
    /// as keys here.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, ControlDefinition> __pbn__controls = new global::System.Collections.Generic.Dictionary<uint, ControlDefinition>();
    [global::ProtoBuf.ProtoMember(3)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, ControlDefinition> controls => __pbn__controls;

    /// <summary>
    /// Map of SectionDefinition keyed by uint. CourseDefinition.sections is a uint array whose name
    /// matches this map.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, SectionDefinition> __pbn__sections = new global::System.Collections.Generic.Dictionary<uint, SectionDefinition>();
    [global::ProtoBuf.ProtoMember(5)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, SectionDefinition> sections => __pbn__sections;

    private readonly global::System.Collections.Generic.Dictionary<uint, ClassDefinition> __pbn__classes = new global::System.Collections.Generic.Dictionary<uint, ClassDefinition>();
    [global::ProtoBuf.ProtoMember(7)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, ClassDefinition> classes => __pbn__classes;

    private readonly global::System.Collections.Generic.Dictionary<uint, CourseDefinition> __pbn__courses = new global::System.Collections.Generic.Dictionary<uint, CourseDefinition>();
    [global::ProtoBuf.ProtoMember(9)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, CourseDefinition> courses => __pbn__courses;

    private readonly global::System.Collections.Generic.Dictionary<uint, MapDefinition> __pbn__maps = new global::System.Collections.Generic.Dictionary<uint, MapDefinition>();
    [global::ProtoBuf.ProtoMember(10)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, MapDefinition> maps => __pbn__maps;

    private readonly global::System.Collections.Generic.Dictionary<uint, ResultListDefinition> __pbn__resultLists = new global::System.Collections.Generic.Dictionary<uint, ResultListDefinition>();
    [global::ProtoBuf.ProtoMember(11)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, ResultListDefinition> resultLists => __pbn__resultLists;

    private readonly global::System.Collections.Generic.Dictionary<uint, LinkTypeDefinition> __pbn__linkTypes = new global::System.Collections.Generic.Dictionary<uint, LinkTypeDefinition>();
    [global::ProtoBuf.ProtoMember(13)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, LinkTypeDefinition> linkTypes => __pbn__linkTypes;

    /// <summary>
    /// Single nested message that stays null unless it is set or decoded.
    /// </summary>
    private FrontendConfiguration __pbn__frontendConfiguration;
    [global::ProtoBuf.ProtoMember(15)]
    public FrontendConfiguration frontendConfiguration
    {
      get => __pbn__frontendConfiguration;
      set => __pbn__frontendConfiguration = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Flat event metadata made of strings, two unsigned numbers and one enum.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class EventInfo : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__location = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string location
    {
      get => __pbn__location;
      set => __pbn__location = value;
    }

    /// <summary>
    /// Plain string, separate from the maps dictionary in EventDefinition.
    /// </summary>
    private string __pbn__map = "";
    [global::ProtoBuf.ProtoMember(4)]
    [global::System.ComponentModel.DefaultValue("")]
    public string map
    {
      get => __pbn__map;
      set => __pbn__map = value;
    }

    private string __pbn__organisation = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string organisation
    {
      get => __pbn__organisation;
      set => __pbn__organisation = value;
    }

    /// <summary>
    /// Dates are kept as text with no parsing, so their format is whatever the writer supplied.
    /// startDate and endDate are not compared.
    /// </summary>
    private string __pbn__startDate = "";
    [global::ProtoBuf.ProtoMember(7)]
    [global::System.ComponentModel.DefaultValue("")]
    public string startDate
    {
      get => __pbn__startDate;
      set => __pbn__startDate = value;
    }

    private string __pbn__endDate = "";
    [global::ProtoBuf.ProtoMember(8)]
    [global::System.ComponentModel.DefaultValue("")]
    public string endDate
    {
      get => __pbn__endDate;
      set => __pbn__endDate = value;
    }

    /// <summary>
    /// Unsigned 64-bit varint. A zero value is both the default and what an absent field decodes
    /// to.
    /// </summary>
    private ulong __pbn__zeroTimeUnix;
    [global::ProtoBuf.ProtoMember(9)]
    public ulong zeroTimeUnix
    {
      get => __pbn__zeroTimeUnix;
      set => __pbn__zeroTimeUnix = value;
    }

    /// <summary>
    /// Free text. No parsing or validation happens in this class.
    /// </summary>
    private string __pbn__timeFormat = "";
    [global::ProtoBuf.ProtoMember(11)]
    [global::System.ComponentModel.DefaultValue("")]
    public string timeFormat
    {
      get => __pbn__timeFormat;
      set => __pbn__timeFormat = value;
    }

    /// <summary>
    /// Plain uint. A zero value is not written, and an absent field decodes as zero.
    /// </summary>
    private uint __pbn__timeFieldMultiplier;
    [global::ProtoBuf.ProtoMember(15)]
    public uint timeFieldMultiplier
    {
      get => __pbn__timeFieldMultiplier;
      set => __pbn__timeFieldMultiplier = value;
    }

    /// <summary>
    /// ProtoEnum Name sets the identifier used for each member in schema text. Only the numeric
    /// value goes on the wire, so renaming a member keeps existing data readable, while renumbering
    /// does not.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum SpeedUnit
    {
      [global::ProtoBuf.ProtoEnum(Name = @"undefined")]
      Undefined = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"minpkm")]
      Minpkm = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"kmph")]
      Kmph = 2,
    }

    /// <summary>
    /// Tagged 13 although it is declared after the tag-15 member. Output follows tag order.
    /// Undefined (0) is the default and is not written.
    /// </summary>
    private SpeedUnit __pbn__speedUnit;
    [global::ProtoBuf.ProtoMember(13)]
    public SpeedUnit speedUnit
    {
      get => __pbn__speedUnit;
      set => __pbn__speedUnit = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Two settings for a frontend. Both are omitted when they hold their defaults of 0 and empty.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class FrontendConfiguration : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Unsigned, with no unit or minimum enforced here.
    /// </summary>
    private uint __pbn__pollingInterval;
    [global::ProtoBuf.ProtoMember(1)]
    public uint pollingInterval
    {
      get => __pbn__pollingInterval;
      set => __pbn__pollingInterval = value;
    }

    private string __pbn__redirectUrl = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string redirectUrl
    {
      get => __pbn__redirectUrl;
      set => __pbn__redirectUrl = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// One control definition. The internal code numbers are a packed array, and the position is an
  /// optional Coordinates submessage.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class ControlDefinition : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Packed uint array that starts null. An empty or absent field leaves it null after decoding,
    /// not an empty array.
    /// </summary>
    private uint[] __pbn__internalCodeNumbers;
    [global::ProtoBuf.ProtoMember(1, IsPacked = true)]
    public uint[] internalCodeNumbers
    {
      get => __pbn__internalCodeNumbers;
      set => __pbn__internalCodeNumbers = value;
    }

    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__description = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string description
    {
      get => __pbn__description;
      set => __pbn__description = value;
    }

    /// <summary>
    /// Nested Coordinates that stays null unless it is set or decoded.
    /// </summary>
    private Coordinates __pbn__coordinates;
    [global::ProtoBuf.ProtoMember(7)]
    public Coordinates coordinates
    {
      get => __pbn__coordinates;
      set => __pbn__coordinates = value;
    }

    /// <summary>
    /// Bool encoded as a varint 0 or 1. False is the default and is omitted.
    /// </summary>
    private bool __pbn__live;
    [global::ProtoBuf.ProtoMember(11)]
    public bool live
    {
      get => __pbn__live;
      set => __pbn__live = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Section between two uint control values, with a mode and a distance. The class does not check
  /// that fromControl and toControl differ.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class SectionDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__description = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string description
    {
      get => __pbn__description;
      set => __pbn__description = value;
    }

    private uint __pbn__fromControl;
    [global::ProtoBuf.ProtoMember(5)]
    public uint fromControl
    {
      get => __pbn__fromControl;
      set => __pbn__fromControl = value;
    }

    private uint __pbn__toControl;
    [global::ProtoBuf.ProtoMember(7)]
    public uint toControl
    {
      get => __pbn__toControl;
      set => __pbn__toControl = value;
    }

    /// <summary>
    /// Numeric values 0 to 2 go on the wire, and the ProtoEnum names are used only in schema text.
    /// Undefined (0) is what an absent field decodes to.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum EvaluationMode
    {
      [global::ProtoBuf.ProtoEnum(Name = @"undefined")]
      Undefined = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"mandatory")]
      Mandatory = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"optional")]
      Optional = 2,
    }

    private EvaluationMode __pbn__evaluationMode;
    [global::ProtoBuf.ProtoMember(9)]
    public EvaluationMode evaluationMode
    {
      get => __pbn__evaluationMode;
      set => __pbn__evaluationMode = value;
    }

    /// <summary>
    /// Unsigned, so no negative distance can be stored. No unit is enforced here.
    /// </summary>
    private uint __pbn__distance;
    [global::ProtoBuf.ProtoMember(11)]
    public uint distance
    {
      get => __pbn__distance;
      set => __pbn__distance = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Class setup with a type selector, an optional course reference, a start value and a
  /// year-of-birth range.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class ClassDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__description = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string description
    {
      get => __pbn__description;
      set => __pbn__description = value;
    }

    /// <summary>
    /// These members have no ProtoEnum attributes, so their own identifiers are used as names. Zero
    /// is defaultClass rather than an Undefined member, so an absent type field decodes as
    /// defaultClass.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum Type
    {
      defaultClass = 0,
      courseClass = 1,
      ageClass = 2,
      overallClass = 3,
      genderClass = 4,
    }

    private Type __pbn__type;
    [global::ProtoBuf.ProtoMember(5)]
    public Type type
    {
      get => __pbn__type;
      set => __pbn__type = value;
    }

    /// <summary>
    /// Plain uint whose name matches the EventDefinition.courses map. Zero is the default and is
    /// omitted.
    /// </summary>
    private uint __pbn__course;
    [global::ProtoBuf.ProtoMember(7)]
    public uint course
    {
      get => __pbn__course;
      set => __pbn__course = value;
    }

    private uint __pbn__scheduledStartTime;
    [global::ProtoBuf.ProtoMember(9)]
    public uint scheduledStartTime
    {
      get => __pbn__scheduledStartTime;
      set => __pbn__scheduledStartTime = value;
    }

    /// <summary>
    /// yobFrom and yobTo are independent uints. The class does not check that yobFrom is at most
    /// yobTo, and a value of 0 is omitted on the wire.
    /// </summary>
    private uint __pbn__yobFrom;
    [global::ProtoBuf.ProtoMember(11)]
    public uint yobFrom
    {
      get => __pbn__yobFrom;
      set => __pbn__yobFrom = value;
    }

    private uint __pbn__yobTo;
    [global::ProtoBuf.ProtoMember(13)]
    public uint yobTo
    {
      get => __pbn__yobTo;
      set => __pbn__yobTo = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Course with a name, an ordered list of section keys, numeric distance and climb values, and a
  /// map reference.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class CourseDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__description = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string description
    {
      get => __pbn__description;
      set => __pbn__description = value;
    }

    /// <summary>
    /// Packed uint array that preserves order, so the same key may appear more than once. It starts
    /// null, and an absent field leaves it null.
    /// </summary>
    private uint[] __pbn__sections;
    [global::ProtoBuf.ProtoMember(5, IsPacked = true)]
    public uint[] sections
    {
      get => __pbn__sections;
      set => __pbn__sections = value;
    }

    /// <summary>
    /// Unsigned fields 9 and 10. Field numbers 6 to 8 are not used by this class, and any such
    /// field decodes into the extension data.
    /// </summary>
    private uint __pbn__distance;
    [global::ProtoBuf.ProtoMember(9)]
    public uint distance
    {
      get => __pbn__distance;
      set => __pbn__distance = value;
    }

    private uint __pbn__climb;
    [global::ProtoBuf.ProtoMember(10)]
    public uint climb
    {
      get => __pbn__climb;
      set => __pbn__climb = value;
    }

    /// <summary>
    /// Plain uint whose name matches EventDefinition.maps. No key check happens here.
    /// </summary>
    private uint __pbn__mapId;
    [global::ProtoBuf.ProtoMember(12)]
    public uint mapId
    {
      get => __pbn__mapId;
      set => __pbn__mapId = value;
    }

    private string __pbn__fileName = "";
    [global::ProtoBuf.ProtoMember(14)]
    [global::System.ComponentModel.DefaultValue("")]
    public string fileName
    {
      get => __pbn__fileName;
      set => __pbn__fileName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Map image size plus four optional corner Coordinates. Each corner stays null unless it is set
  /// or decoded, so a reader cannot assume all four are present.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class MapDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    /// <summary>
    /// Float members use protobuf's fixed 32-bit encoding, so each non-zero value takes four bytes
    /// plus a one-byte tag.
    /// </summary>
    private float __pbn__widthMm;
    [global::ProtoBuf.ProtoMember(5)]
    public float widthMm
    {
      get => __pbn__widthMm;
      set => __pbn__widthMm = value;
    }

    private float __pbn__heightMm;
    [global::ProtoBuf.ProtoMember(6)]
    public float heightMm
    {
      get => __pbn__heightMm;
      set => __pbn__heightMm = value;
    }

    private Coordinates __pbn__topLeft;
    [global::ProtoBuf.ProtoMember(9)]
    public Coordinates topLeft
    {
      get => __pbn__topLeft;
      set => __pbn__topLeft = value;
    }

    private Coordinates __pbn__topRight;
    [global::ProtoBuf.ProtoMember(10)]
    public Coordinates topRight
    {
      get => __pbn__topRight;
      set => __pbn__topRight = value;
    }

    private Coordinates __pbn__bottomLeft;
    [global::ProtoBuf.ProtoMember(11)]
    public Coordinates bottomLeft
    {
      get => __pbn__bottomLeft;
      set => __pbn__bottomLeft = value;
    }

    private Coordinates __pbn__bottomRight;
    [global::ProtoBuf.ProtoMember(12)]
    public Coordinates bottomRight
    {
      get => __pbn__bottomRight;
      set => __pbn__bottomRight = value;
    }

    private string __pbn__fileName = "";
    [global::ProtoBuf.ProtoMember(14)]
    [global::System.ComponentModel.DefaultValue("")]
    public string fileName
    {
      get => __pbn__fileName;
      set => __pbn__fileName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Two single-precision floats tagged 1 (lng) and 2 (lat). Each holds about seven significant
  /// decimal digits, so the fractional part of a value such as 123.456789 is rounded to about four
  /// digits.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Coordinates : global::ProtoBuf.IExtensible
  {
    private float __pbn__lng;
    [global::ProtoBuf.ProtoMember(1)]
    public float lng
    {
      get => __pbn__lng;
      set => __pbn__lng = value;
    }

    private float __pbn__lat;
    [global::ProtoBuf.ProtoMember(2)]
    public float lat
    {
      get => __pbn__lat;
      set => __pbn__lat = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Result-list definition with a type selector and three uint members named for a class, a
  /// section and a control. The class does not tie these members to the chosen type.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class ResultListDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    private string __pbn__description = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string description
    {
      get => __pbn__description;
      set => __pbn__description = value;
    }

    /// <summary>
    /// Only Undefined carries a ProtoEnum name. The other members use their own identifiers, and
    /// numbers 0 to 5 go on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum Type
    {
      [global::ProtoBuf.ProtoEnum(Name = @"undefined")]
      Undefined = 0,
      classResult = 1,
      sectionResult = 2,
      cumulativeSectionResult = 3,
      controlPassingList = 4,
      preliminaryResult = 5,
    }

    private Type __pbn__type;
    [global::ProtoBuf.ProtoMember(5)]
    public Type type
    {
      get => __pbn__type;
      set => __pbn__type = value;
    }

    /// <summary>
    /// False is the default and is not written.
    /// </summary>
    private bool __pbn__showInOverview;
    [global::ProtoBuf.ProtoMember(7)]
    public bool showInOverview
    {
      get => __pbn__showInOverview;
      set => __pbn__showInOverview = value;
    }

    /// <summary>
    /// classId, sectionId and controlId are stored independently. Zero for each is the default and
    /// is omitted on the wire.
    /// </summary>
    private uint __pbn__classId;
    [global::ProtoBuf.ProtoMember(9)]
    public uint classId
    {
      get => __pbn__classId;
      set => __pbn__classId = value;
    }

    private uint __pbn__sectionId;
    [global::ProtoBuf.ProtoMember(11)]
    public uint sectionId
    {
      get => __pbn__sectionId;
      set => __pbn__sectionId = value;
    }

    private uint __pbn__controlId;
    [global::ProtoBuf.ProtoMember(13)]
    public uint controlId
    {
      get => __pbn__controlId;
      set => __pbn__controlId = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Two strings: a name and a base URL. Nothing in this class joins the URL with anything.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class LinkTypeDefinition : global::ProtoBuf.IExtensible
  {
    private string __pbn__name = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get => __pbn__name;
      set => __pbn__name = value;
    }

    /// <summary>
    /// Stored as given, with no URL validation.
    /// </summary>
    private string __pbn__baseUrl = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string baseUrl
    {
      get => __pbn__baseUrl;
      set => __pbn__baseUrl = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Pair of strings tagged 1 and 2, used as list items in Entry.externalIds.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Id : global::ProtoBuf.IExtensible
  {
    private string __pbn__value = "";
    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string value
    {
      get => __pbn__value;
      set => __pbn__value = value;
    }

    private string __pbn__type = "";
    [global::ProtoBuf.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue("")]
    public string type
    {
      get => __pbn__type;
      set => __pbn__type = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// One entry, which can be an athlete or a team according to its Type. It holds card numbers,
  /// names, external ids, team data, links, class keys and track fields. No member is required or
  /// checked against type.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class Entry : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Undefined (0) is the default and is not written, so an entry whose type was never set
    /// decodes as Undefined.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum Type
    {
      [global::ProtoBuf.ProtoEnum(Name = @"undefined")]
      Undefined = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"athlete")]
      Athlete = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"team")]
      Team = 2,
    }

    private Type __pbn__type;
    [global::ProtoBuf.ProtoMember(1)]
    public Type type
    {
      get => __pbn__type;
      set => __pbn__type = value;
    }

    /// <summary>
    /// Packed uint array that starts null. Several cards may be listed in order.
    /// </summary>
    private uint[] __pbn__cards;
    [global::ProtoBuf.ProtoMember(2, IsPacked = true)]
    public uint[] cards
    {
      get => __pbn__cards;
      set => __pbn__cards = value;
    }

    /// <summary>
    /// Text with no format check.
    /// </summary>
    private string __pbn__plate = "";
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string plate
    {
      get => __pbn__plate;
      set => __pbn__plate = value;
    }

    private string __pbn__firstName = "";
    [global::ProtoBuf.ProtoMember(4)]
    [global::System.ComponentModel.DefaultValue("")]
    public string firstName
    {
      get => __pbn__firstName;
      set => __pbn__firstName = value;
    }

    private string __pbn__lastName = "";
    [global::ProtoBuf.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue("")]
    public string lastName
    {
      get => __pbn__lastName;
      set => __pbn__lastName = value;
    }

    /// <summary>
    /// Read-only, preallocated list of Id submessages. Decoding appends each field-6 item, and no
    /// de-duplication happens.
    /// </summary>
    private readonly global::System.Collections.Generic.List<Id> __pbn__externalIds = new global::System.Collections.Generic.List<Id>();
    [global::ProtoBuf.ProtoMember(6)]
    public List<Id> externalIds => __pbn__externalIds;

    private string __pbn__teamName = "";
    [global::ProtoBuf.ProtoMember(7)]
    [global::System.ComponentModel.DefaultValue("")]
    public string teamName
    {
      get => __pbn__teamName;
      set => __pbn__teamName = value;
    }

    /// <summary>
    /// Plain uint. Zero is the default and is omitted.
    /// </summary>
    private uint __pbn__teamId;
    [global::ProtoBuf.ProtoMember(9)]
    public uint teamId
    {
      get => __pbn__teamId;
      set => __pbn__teamId = value;
    }

    /// <summary>
    /// Packed uint array, null when it is absent. It has no tie to type at this level.
    /// </summary>
    private uint[] __pbn__teamMembers;
    [global::ProtoBuf.ProtoMember(10, IsPacked = true)]
    public uint[] teamMembers
    {
      get => __pbn__teamMembers;
      set => __pbn__teamMembers = value;
    }

    /// <summary>
    /// Map from uint to string, written as one nested key/value message per pair. The uint key type
    /// matches the EventDefinition.linkTypes map.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, string> __pbn__links = new global::System.Collections.Generic.Dictionary<uint, string>();
    [global::ProtoBuf.ProtoMember(14)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, string> links => __pbn__links;

    /// <summary>
    /// Kept as text, unlike the uint year range in ClassDefinition.
    /// </summary>
    private string __pbn__yearOfBirth = "";
    [global::ProtoBuf.ProtoMember(15)]
    [global::System.ComponentModel.DefaultValue("")]
    public string yearOfBirth
    {
      get => __pbn__yearOfBirth;
      set => __pbn__yearOfBirth = value;
    }

    /// <summary>
    /// Tags 16 and above need two bytes: (17 &lt;&lt; 3) | 2 = 138 is at least 128, so this field's
    /// tag costs one byte more than the tags of fields 1 to 15.
    /// </summary>
    private string __pbn__city = "";
    [global::ProtoBuf.ProtoMember(17)]
    [global::System.ComponentModel.DefaultValue("")]
    public string city
    {
      get => __pbn__city;
      set => __pbn__city = value;
    }

    private string __pbn__country = "";
    [global::ProtoBuf.ProtoMember(18)]
    [global::System.ComponentModel.DefaultValue("")]
    public string country
    {
      get => __pbn__country;
      set => __pbn__country = value;
    }

    /// <summary>
    /// Field 20 also needs a two-byte tag.
    /// </summary>
    private string __pbn__club = "";
    [global::ProtoBuf.ProtoMember(20)]
    [global::System.ComponentModel.DefaultValue("")]
    public string club
    {
      get => __pbn__club;
      set => __pbn__club = value;
    }

    /// <summary>
    /// Declared here but tagged 12, so it is written between field 10 and field 14. Packed, and
    /// null when absent.
    /// </summary>
    private uint[] __pbn__classes;
    [global::ProtoBuf.ProtoMember(12, IsPacked = true)]
    public uint[] classes
    {
      get => __pbn__classes;
      set => __pbn__classes = value;
    }

    /// <summary>
    /// Tags 30 and 31 leave room below them. A field number this class does not declare is kept as
    /// extension data.
    /// </summary>
    private ulong __pbn__trackId;
    [global::ProtoBuf.ProtoMember(30)]
    public ulong trackId
    {
      get => __pbn__trackId;
      set => __pbn__trackId = value;
    }

    /// <summary>
    /// Plain uint that is not checked against trackId.
    /// </summary>
    private uint __pbn__trackRevision;
    [global::ProtoBuf.ProtoMember(31)]
    public uint trackRevision
    {
      get => __pbn__trackRevision;
      set => __pbn__trackRevision = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Result for one entry: a uint-keyed map of SectionResult plus an overall status of type
  /// IndividualStatus.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class IndividualResult : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Map field with a preallocated dictionary. Each pair is a nested message holding the uint key
    /// and a SectionResult.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<uint, SectionResult> __pbn__sectionResults = new global::System.Collections.Generic.Dictionary<uint, SectionResult>();
    [global::ProtoBuf.ProtoMember(1)]
    [global::ProtoBuf.ProtoMap]
    public Dictionary<uint, SectionResult> sectionResults => __pbn__sectionResults;

    /// <summary>
    /// Zero is the default and is not written, so an absent status decodes as the zero value.
    /// </summary>
    private IndividualStatus __pbn__status;
    [global::ProtoBuf.ProtoMember(3)]
    public IndividualStatus status
    {
      get => __pbn__status;
      set => __pbn__status = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Per-section figures, all stored as plain uints. Nothing here derives one from another, so
  /// cumulative values must be kept consistent by whoever writes them.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class SectionResult : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Unsigned, so a negative time cannot be represented. Zero is omitted on the wire.
    /// </summary>
    private uint __pbn__time;
    [global::ProtoBuf.ProtoMember(1)]
    public uint time
    {
      get => __pbn__time;
      set => __pbn__time = value;
    }

    /// <summary>
    /// Stored separately from time. For example, setting time to 30 does not change this value.
    /// </summary>
    private uint __pbn__cumulativeTime;
    [global::ProtoBuf.ProtoMember(2)]
    public uint cumulativeTime
    {
      get => __pbn__cumulativeTime;
      set => __pbn__cumulativeTime = value;
    }

    private uint __pbn__points;
    [global::ProtoBuf.ProtoMember(3)]
    public uint points
    {
      get => __pbn__points;
      set => __pbn__points = value;
    }

    private uint __pbn__cumulativePoints;
    [global::ProtoBuf.ProtoMember(4)]
    public uint cumulativePoints
    {
      get => __pbn__cumulativePoints;
      set => __pbn__cumulativePoints = value;
    }

    /// <summary>
    /// Same IndividualStatus type as IndividualResult.status, but set per section and
    /// independently.
    /// </summary>
    private IndividualStatus __pbn__status;
    [global::ProtoBuf.ProtoMember(5)]
    public IndividualStatus status
    {
      get => __pbn__status;
      set => __pbn__status = value;
    }

    /// <summary>
    /// actualStartTime, actualFinishTime and scheduledStartTime are independent uints. No ordering
    /// between them is checked.
    /// </summary>
    private uint __pbn__actualStartTime;
    [global::ProtoBuf.ProtoMember(6)]
    public uint actualStartTime
    {
      get => __pbn__actualStartTime;
      set => __pbn__actualStartTime = value;
    }

    private uint __pbn__actualFinishTime;
    [global::ProtoBuf.ProtoMember(7)]
    public uint actualFinishTime
    {
      get => __pbn__actualFinishTime;
      set => __pbn__actualFinishTime = value;
    }

    private uint __pbn__scheduledStartTime;
    [global::ProtoBuf.ProtoMember(8)]
    public uint scheduledStartTime
    {
      get => __pbn__scheduledStartTime;
      set => __pbn__scheduledStartTime = value;
    }

    /// <summary>
    /// Unsigned penalty, tag 10. Tags 9 and 11 are not used in this class.
    /// </summary>
    private uint __pbn__penalty;
    [global::ProtoBuf.ProtoMember(10)]
    public uint penalty
    {
      get => __pbn__penalty;
      set => __pbn__penalty = value;
    }

    /// <summary>
    /// Plain uint. It is not checked against Entry.teamMembers.
    /// </summary>
    private uint __pbn__teamMember;
    [global::ProtoBuf.ProtoMember(12)]
    public uint teamMember
    {
      get => __pbn__teamMember;
      set => __pbn__teamMember = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }
}
