/*
 * Lists the states an individual can have, as a protobuf-net enum whose numeric values are what
 * get serialized.
 */
namespace center
{
    [global::ProtoBuf.ProtoContractAttribute()]
    public enum IndividualStatus {
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="undefined")]
        Undefined = 0,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="inactive")]
        Inactive = 1,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="active")]
        Active = 2,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="finished")]
        Finished = 3,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="ok")]
        Ok = 4,
        /// <summary>
        /// These members have no ProtoEnum name attribute, but their numbers are still written.
        /// Renumbering any member would make existing data read back as a different status.
        /// </summary>
        didNotStart = 5,
        didNotFinish = 6,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="disqualified")]
        Disqualified = 7,
        missingPunch = 8,
        
        [global::ProtoBuf.ProtoEnumAttribute(Name="overtime")]
        Overtime = 9,
        notCompeting = 10,
        sportingWithdrawal = 11,
        
        /// <summary>
        /// The jump after 11 leaves 12 to 98 unassigned, so those numbers match no named member.
        /// </summary>
        [global::ProtoBuf.ProtoEnumAttribute(Name="expected")]
        Expected = 99,
    }
}
