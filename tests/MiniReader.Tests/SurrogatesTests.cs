/*
 * Builds a SportidentCard with personal data, check, start, control and finish punches and a
 * software version, then wraps it in CardData and writes it with protobuf-net. It reads the result
 * back from the same stream and checks that punches, card type, readout time, personal fields,
 * weekday flags, empty punches and the version survive the round trip.
 */
using System;
using System.IO;
using MiniReader.Entities.Event;
using MiniReader.Entities.Surrogates;
using MiniReader.Helpers;
using ProtoBuf;
using ProtoBuf.Meta;
using SPORTident;
using SPORTident.supportclasses;
using Xunit;

namespace MiniReader.Tests
{
	// The app registers the surrogates when it starts (MiniReaderApp.OnCreate).
	[Collection(PhoneCollection.NAME)]
	public class SurrogatesTests
	{
		[Fact]
		public void CardWithPersonalDataAndPunchesRoundTripsThroughCardData()
		{
			DateTime day = new DateTime(2000, 1, 1);
			var card = new SportidentCard { Siid = "8123456", ReadoutDateTime = DateTime.Now, CardType = CardType.SIAC };
			card.PersonalData.FirstName = "Ada";
			card.PersonalData.LastName = "Lovelace";
			card.PersonalData.Club = "OK Bern";
			card.PersonalData.DateOfBirth = "10.12.1990";
			card.CheckPunch = new CardPunchData(2, OperatingMode.Check, card.Siid, day.AddHours(9));
			// The 123 milliseconds here and the 7 ticks on the finish punch check that sub-second
			// precision is kept.
			card.StartPunch = new CardPunchData(3, OperatingMode.Start, card.Siid, day.AddHours(10).AddMilliseconds(123));
			card.ControlPunchList.Add(new CardPunchData(31, OperatingMode.Control, card.Siid, day.AddHours(10).AddMinutes(5)) { DayOfWeek = SPORTident.DayOfWeek.Saturday });
			// A DateTime.MinValue punch must come back as missing or empty, as the assertion on
			// ControlPunchList[1] checks.
			card.ControlPunchList.Add(new CardPunchData(32, OperatingMode.Control, card.Siid, DateTime.MinValue));
			card.FinishPunch = new CardPunchData(4, OperatingMode.Finish, card.Siid, day.AddHours(10).AddMinutes(30).AddTicks(7));
			card.SoftwareVersion = new Version(1, 2, 0);

			var stream = new MemoryStream();
			Serializer.Serialize(stream, new CardData { SportidentCard = card });
			// The stream must be rewound to the start, or deserialization would begin reading at
			// the end of the data.
			stream.Position = 0;
			SportidentCard back = Serializer.Deserialize<CardData>(stream).SportidentCard;

			Assert.True(SportidentHelper.CheckForIdenticalPunchData(card, back));
			Assert.Equal(CardType.SIAC, back.CardType);
			Assert.Equal(card.ReadoutDateTime, back.ReadoutDateTime);
			Assert.Equal("Lovelace", back.PersonalData.LastName);
			Assert.Equal("10.12.1990", back.PersonalData.DateOfBirth);
			Assert.Equal(SPORTident.DayOfWeek.Saturday, back.ControlPunchList[0].DayOfWeek);
			Assert.True(back.ControlPunchList[1].IsMissingOrEmpty);
			// ClearPunch is never set, and it must still read as empty after deserialization.
			Assert.True(back.ClearPunch.IsMissingOrEmpty);
			Assert.Equal(new Version(1, 2, 0), back.SoftwareVersion);
		}
	}
}
