/*
 * Converts a SportidentCard to and from a plain protobuf contract through two implicit operators.
 * protobuf-net calls the first when writing a card and the second when reading one back. Writing
 * copies each member as it is. Reading builds a fresh card and fills it member by member, in an
 * order that matters for Siid and CardType.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using SPORTident;
using SPORTident.supportclasses;

namespace MiniReader.Entities.Surrogates
{
    /// <summary>
    /// Stores a SportidentCard for protobuf; registered in MiniReaderApp.OnCreate. Punches, personal
    /// data and versions go through their own registered surrogates.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class SportidentCardSurrogate
    {
        /// <summary>
        /// The numbers 1 to 18 are the stored format. Renumbering or reusing one makes cards that
        /// were already saved read back into the wrong members.
        /// </summary>
        [ProtoMember(1)]
        public string Siid { get; set; }

        [ProtoMember(2)]
        public CardType CardType { get; set; }

        [ProtoMember(3)]
        public DateTime ReadoutDateTime { get; set; }

        [ProtoMember(4)]
        public CardPersonalData PersonalData { get; set; }

        [ProtoMember(5)]
        public CardPunchData ClearPunch { get; set; }

        [ProtoMember(6)]
        public CardPunchData ClearPunchReserve { get; set; }

        [ProtoMember(7)]
        public CardPunchData CheckPunch { get; set; }

        [ProtoMember(8)]
        public CardPunchData StartPunch { get; set; }

        [ProtoMember(9)]
        public CardPunchData StartPunchReserve { get; set; }

        [ProtoMember(10)]
        public CardPunchData FinishPunch { get; set; }

        [ProtoMember(11)]
        public CardPunchData FinishPunchReserve { get; set; }

        /// <summary>
        /// Starts as an empty list, so a surrogate made during reading still has a list when the
        /// stream holds no punches for member 12.
        /// </summary>
        [ProtoMember(12)]
        public List<CardPunchData> ControlPunchList { get; set; } = new List<CardPunchData>();

        [ProtoMember(13)]
        public DateTime BatteryDate { get; set; }

        [ProtoMember(14)]
        public DateTime ProductionDate { get; set; }

        [ProtoMember(15)]
        public double BatteryVoltage { get; set; }

        [ProtoMember(16)]
        public Version SoftwareVersion { get; set; }

        [ProtoMember(17)]
        public Version HardwareVersion { get; set; }

        [ProtoMember(18)]
        public int ClearCounter { get; set; }

        /// <summary>
        /// Used when writing. A null card gives a null surrogate instead of failing on the member
        /// reads below.
        /// </summary>
        public static implicit operator SportidentCardSurrogate(SportidentCard card)
        {
            if (card == null)
            {
                return null;
            }

            return new SportidentCardSurrogate
            {
                Siid = card.Siid,
                CardType = card.CardType,
                ReadoutDateTime = card.ReadoutDateTime,
                PersonalData = card.PersonalData,
                ClearPunch = card.ClearPunch,
                ClearPunchReserve = card.ClearPunchReserve,
                CheckPunch = card.CheckPunch,
                StartPunch = card.StartPunch,
                StartPunchReserve = card.StartPunchReserve,
                FinishPunch = card.FinishPunch,
                FinishPunchReserve = card.FinishPunchReserve,
                ControlPunchList = card.ControlPunchList,
                BatteryDate = card.BatteryDate,
                ProductionDate = card.ProductionDate,
                BatteryVoltage = card.BatteryVoltage,
                SoftwareVersion = card.SoftwareVersion,
                HardwareVersion = card.HardwareVersion,
                ClearCounter = card.ClearCounter,
            };
        }

        /// <summary>
        /// Used when reading. It reverses the operator above, and a null surrogate gives a null
        /// card.
        /// </summary>
        public static implicit operator SportidentCard(SportidentCardSurrogate surrogate)
        {
            if (surrogate == null)
            {
                return null;
            }

            // Members that were not stored keep the new card's empty values. CardType is set after
            // Siid, because setting Siid derives a CardType.
            var card = new SportidentCard();
            card.Siid = surrogate.Siid;
            card.CardType = surrogate.CardType;
            card.ReadoutDateTime = surrogate.ReadoutDateTime;
            // Reference members take the stored value only when it is not null. For example, if
            // FinishPunch was null when stored, the surrogate's FinishPunch reads back null, and
            // the card keeps the FinishPunch its own constructor made.
            card.PersonalData = surrogate.PersonalData ?? card.PersonalData;
            card.ClearPunch = surrogate.ClearPunch ?? card.ClearPunch;
            card.ClearPunchReserve = surrogate.ClearPunchReserve ?? card.ClearPunchReserve;
            card.CheckPunch = surrogate.CheckPunch ?? card.CheckPunch;
            card.StartPunch = surrogate.StartPunch ?? card.StartPunch;
            card.StartPunchReserve = surrogate.StartPunchReserve ?? card.StartPunchReserve;
            card.FinishPunch = surrogate.FinishPunch ?? card.FinishPunch;
            card.FinishPunchReserve = surrogate.FinishPunchReserve ?? card.FinishPunchReserve;
            card.ControlPunchList = surrogate.ControlPunchList ?? card.ControlPunchList;
            // Value-type members are copied without a fallback. A member that was never written
            // reads back as the surrogate's default, such as default(DateTime) or 0.
            card.BatteryDate = surrogate.BatteryDate;
            card.ProductionDate = surrogate.ProductionDate;
            card.BatteryVoltage = surrogate.BatteryVoltage;
            card.SoftwareVersion = surrogate.SoftwareVersion ?? card.SoftwareVersion;
            card.HardwareVersion = surrogate.HardwareVersion ?? card.HardwareVersion;
            card.ClearCounter = surrogate.ClearCounter;
            return card;
        }
    }
}
