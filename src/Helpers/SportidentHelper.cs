/*
 * Classifies SPORTident punches by operating mode, compares two cards' punch data, and maps card,
 * channel and protocol values to display labels. The card comparison checks the card id and the
 * punch count, then the clear, check, start and finish punches, then each control punch in order.
 * Each punch is compared with the private overload, which looks only at code number and punch
 * time.
 */
using System;
using System.Security.Cryptography;
using SPORTident;
using SPORTident.Communication;

namespace MiniReader.Helpers
{
	internal static class SportidentHelper
	{
		public static bool IsClearPunch(CardPunchData punch)
		{
			return punch.OperatingMode == OperatingMode.Clear;
		}

		public static bool IsCheckPunch(CardPunchData punch)
		{
			return punch.OperatingMode == OperatingMode.Check || punch.OperatingMode == OperatingMode.CheckControl;
		}

		public static bool IsStartPunch(CardPunchData punch)
		{
			return punch.OperatingMode == OperatingMode.Start || punch.OperatingMode == OperatingMode.SrrStart;
		}

		public static bool IsFinishPunch(CardPunchData punch)
		{
			return punch.OperatingMode == OperatingMode.Finish || punch.OperatingMode == OperatingMode.SrrFinish;
		}
        
		public static bool CheckForIdenticalPunchData(SportidentCard c1, SportidentCard c2)
		{
			// Two null cards count as identical; exactly one null does not.
			if (c1 == null && c2 == null)
			{
				return true;
			}

			if (c1 == null || c2 == null)
			{
				return false;
			}

			if (c1.Siid != c2.Siid)
			{
				return false;
			}
			
			// Equal counts are checked before the loop so indexing c2 by c1's indices stays within
			// range.
			if (c1.ControlPunchList.Count != c2.ControlPunchList.Count)
			{
				return false;
			}

			if (!CheckForIdenticalPunchData(c1.ClearPunch, c2.ClearPunch))
			{
				return false;
			}

			if (!CheckForIdenticalPunchData(c1.CheckPunch, c2.CheckPunch))
			{
				return false;
			}

			if (!CheckForIdenticalPunchData(c1.StartPunch, c2.StartPunch))
			{
				return false;
			}

			if (!CheckForIdenticalPunchData(c1.FinishPunch, c2.FinishPunch))
			{
				return false;
			}
            
			for (var i = 0; i < c1.ControlPunchList.Count; i++)
			{
				var p1 = c1.ControlPunchList[i];
				var p2 = c2.ControlPunchList[i];

				if (!CheckForIdenticalPunchData(p1, p2))
				{
					return false;
				}
			}

			return true;
		}
        
		public static string GetCardSeriesLabel(CardType cardType)
		{
			switch (cardType)
			{
				case CardType.Unknown:
					return "unknown";
				
				case CardType.Cards1X:
				case CardType.Cards2X:
				case CardType.Cards3X:
				case CardType.Cards4X:
				case CardType.Cards6X:
				case CardType.Cards8X:
					// Interpolates the enum name, so Cards8X gives "SI-Cards8X".
					return $"SI-{cardType}";
				
				case CardType.pCard:
					return "pCard";
				
				case CardType.tCard:
					return "tCard";
				
				case CardType.Card5U:
					return "SI-Card5U";
				
				case CardType.Card5R:
					return "SI-Card5R";
				
				case CardType.fCard:
					return "fCard";
				
				case CardType.SiAc:
					return "SIAC";
				
				default:
					// Any unlisted card type returns its enum name.
					return cardType.ToString();
			}
		}

		public static string GetChannelName(SimSrrFrequencyChannels channel)
		{
			switch (channel)
			{
				case SimSrrFrequencyChannels.Red:
					return "Red";
				
				case SimSrrFrequencyChannels.Blue:
					return "Blue";
				
				default:
					return "Not set";
			}
		}
        
		public static string GetSrrProtocolName(byte useModD3Protocol)
		{
			switch (useModD3Protocol)
			{
				case 0:
					return "Basic protocol";
				
				case 1:
					return "AIR+ protocol";
				
				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// Null on both sides matches, as with cards; any other field of the punch is ignored.
		/// </summary>
		private static bool CheckForIdenticalPunchData(CardPunchData p1, CardPunchData p2)
		{
			if (p1 == null && p2 == null)
			{
				return true;
			}

			if (p1 == null || p2 == null)
			{
				return false;
			}

			if (p1.CodeNumber != p2.CodeNumber)
			{
				return false;
			}

			if (p1.PunchDateTime != p2.PunchDateTime)
			{
				return false;
			}

			return true;
		}
	}
}
