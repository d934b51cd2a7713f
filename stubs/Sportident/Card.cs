// Stands in for the station maker's SDK: the card data model as the app uses it.
using System;
using System.Collections.Generic;
using SPORTident.supportclasses;

namespace SPORTident
{
    /// <summary>
    /// Card series. The values that the app uses as case labels are distinct; Card5, SI5 and SiCard5
    /// name the same card, and so do SiAc and SIAC.
    /// </summary>
    public enum CardType
    {
        Unknown = 0,
        Card5,
        SI5 = Card5,
        SiCard5 = Card5,
        Card5U,
        Card5R,
        SI5X,
        SI6X,
        Cards1X,
        Cards2X,
        Cards3X,
        Cards4X,
        Cards6X,
        Cards8X,
        pCard,
        tCard,
        fCard,
        SiAc,
        SIAC = SiAc,
        SIFC,
        BaseTc,
    }

    /// <summary>
    /// Mode of a station, and of the punch it made.
    /// </summary>
    public enum OperatingMode
    {
        Control = 0,
        Start,
        Finish,
        Readout,
        Clear,
        Check,
        CheckControl,
        SrrStart,
        SrrFinish,
        SIAC,
        BeepDisabled,
    }

    /// <summary>
    /// Weekday of a punch; 0 to 6 equal System.DayOfWeek.
    /// </summary>
    public enum DayOfWeek
    {
        Sunday = 0,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        NoDayOfWeek,
        NotSet = NoDayOfWeek,
    }

    /// <summary>
    /// Where a punch was taken from.
    /// </summary>
    public enum PunchDataSource
    {
        Unknown = 0,
        CardReadout,
        Autosend,
    }

    public class CardPunchData
    {
        public CardPunchData()
        {
            Siid = string.Empty;
            DayOfWeek = DayOfWeek.NoDayOfWeek;
        }

        public CardPunchData(uint codeNumber, OperatingMode operatingMode, string siid, DateTime punchDateTime) : this()
        {
            CodeNumber = codeNumber;
            OperatingMode = operatingMode;
            Siid = siid;
            PunchDateTime = punchDateTime;
        }

        public string Siid { get; set; }

        public uint SiidValue => uint.TryParse(Siid, out uint value) ? value : 0;

        public uint CodeNumber { get; set; }

        public OperatingMode OperatingMode { get; set; }

        /// <summary>
        /// DateTime.MinValue: the punch holds no time.
        /// </summary>
        public DateTime PunchDateTime { get; set; }

        public DateTime ReadoutDateTime { get; set; }

        public DayOfWeek DayOfWeek { get; set; }

        public uint StationSerial { get; set; }

        public uint MemoryPointer { get; set; }

        public PunchDataSource Source { get; set; }

        public byte[] RawValue { get; set; }

        /// <summary>
        /// The time as the card keeps it: seconds of the day.
        /// </summary>
        public SportidentTime TimeSI => IsMissingOrEmpty ? new SportidentTime() : new SportidentTime((uint)PunchDateTime.TimeOfDay.TotalSeconds);

        public bool IsMissingOrEmpty => PunchDateTime == DateTime.MinValue;
    }

    public class SportidentCard
    {
        private string _siid = string.Empty;

        public SportidentCard()
        {
            PersonalData = new CardPersonalData();
            ClearPunch = new CardPunchData();
            ClearPunchReserve = new CardPunchData();
            CheckPunch = new CardPunchData();
            StartPunch = new CardPunchData();
            StartPunchReserve = new CardPunchData();
            FinishPunch = new CardPunchData();
            FinishPunchReserve = new CardPunchData();
            ControlPunchList = new List<CardPunchData>();
            SoftwareVersion = new Version(0, 0);
            HardwareVersion = new Version(0, 0);
        }

        /// <summary>
        /// The card number. Setting it sets CardType from the number's range.
        /// </summary>
        public string Siid
        {
            get { return _siid; }
            set
            {
                _siid = value;
                CardType = GetCardType(value);
            }
        }

        public CardType CardType { get; set; }

        public DateTime ReadoutDateTime { get; set; }

        public CardPersonalData PersonalData { get; set; }

        public CardPunchData ClearPunch { get; set; }

        public CardPunchData ClearPunchReserve { get; set; }

        public CardPunchData CheckPunch { get; set; }

        public CardPunchData StartPunch { get; set; }

        public CardPunchData StartPunchReserve { get; set; }

        public CardPunchData FinishPunch { get; set; }

        public CardPunchData FinishPunchReserve { get; set; }

        /// <summary>
        /// The punches other than clear, check, start and finish, in punching order.
        /// </summary>
        public List<CardPunchData> ControlPunchList { get; set; }

        /// <summary>
        /// DateTime.MinValue: unknown.
        /// </summary>
        public DateTime BatteryDate { get; set; }

        public DateTime ProductionDate { get; set; }

        /// <summary>
        /// Volts; 0: unknown.
        /// </summary>
        public double BatteryVoltage { get; set; }

        public Version SoftwareVersion { get; set; }

        public Version HardwareVersion { get; set; }

        public int ClearCounter { get; set; }

        /// <summary>
        /// Numbers below one million are the five-digit-series card; seven-digit numbers are the
        /// series named by their first digit; anything else is unknown.
        /// </summary>
        private static CardType GetCardType(string siid)
        {
            if (!uint.TryParse(siid, out uint number) || number == 0)
            {
                return CardType.Unknown;
            }
            if (number < 1000000)
            {
                return CardType.Card5;
            }
            switch (number / 1000000)
            {
                case 1: return CardType.Cards1X;
                case 2: return CardType.Cards2X;
                case 3: return CardType.Cards3X;
                case 4: return CardType.Cards4X;
                case 6: return CardType.Cards6X;
                case 8: return CardType.Cards8X;
                default: return CardType.Unknown;
            }
        }
    }

    /// <summary>
    /// Cards are set when a card was read, PunchData when a station sent punches.
    /// </summary>
    public class SportidentDataEventArgs : EventArgs
    {
        public SportidentCard[] Cards { get; set; }

        public CardPunchData[] PunchData { get; set; }

        public bool HasCards => Cards != null && Cards.Length > 0;

        public bool HasPunchData => PunchData != null && PunchData.Length > 0;
    }

    public class Instruction
    {
        public byte CommandByte { get; set; }
    }

    public class InstructionEventArgs : EventArgs
    {
        public Instruction Instruction { get; set; }

        public object Source { get; set; }
    }
}

namespace SPORTident.supportclasses
{
    public class CardPersonalData
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Club { get; set; }

        public string City { get; set; }

        public string DateOfBirth { get; set; }
    }

    /// <summary>
    /// A time as the card keeps it.
    /// </summary>
    public class SportidentTime
    {
        public SportidentTime()
        {
            IsMissingOrEmpty = true;
        }

        public SportidentTime(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool IsMissingOrEmpty { get; }
    }
}
