/*
 * Describes when a card set is live as a set paired with UTC start and end times. ParseGameSetting
 * reads these from a settings string, one set per line, and IsInCurrentRotation checks a card's
 * set against the list held by the game settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;


using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class CardSetData
	{
		public CardSet CardSet;
		public DateTime NotBefore;
		public DateTime NotAfter;


		public CardSetData(CardSet cardSet, DateTime notBefore, DateTime notAfter)
		{
			CardSet = cardSet;
			NotBefore = notBefore;
			NotAfter = notAfter;
		}


		/// <summary>
		/// This is a lazy iterator, so parsing happens as the caller enumerates. Null input yields
		/// nothing, and a bad line is logged and skipped without stopping the rest.
		/// </summary>
		public static IEnumerable<CardSetData> ParseGameSetting(String gameSettingValue)
		{
			if (gameSettingValue != null)
			{
				foreach (string setLine in gameSettingValue.Split('\n'))
				{
					if (!string.IsNullOrWhiteSpace(setLine))
					{
						// Tokens are the set name, the start time and the end time; any further
						// tokens are ignored.
						string[] tokens = Regex.Split(setLine, @"\s+");
						if (tokens.Length < 3)
						{
							XDebug.LogWarning("Failed to parse line: " + setLine + ".");
							continue;
						}

						var setStr = tokens[0].Trim();
						CardSet cardSet;
						if (!EnumUtil.TryParse(setStr, out cardSet))
						{
							XDebug.LogWarning("Failed to parse CardSet: " + setStr + ".");
							continue;
						}

						const string isoDateFormat = "yyyy-MM-ddTHH:mm:ss";
						CultureInfo invariantCulture = CultureInfo.InvariantCulture;
						// The format carries no zone, so these styles read each time as UTC and
						// return it as a UTC value.
						DateTimeStyles dateTimeStyles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;

						var notBeforeStr = tokens[1].Trim();
						DateTime notBefore;
						if (!DateTime.TryParseExact(notBeforeStr, isoDateFormat, invariantCulture, dateTimeStyles, out notBefore))
						{
							XDebug.LogWarning(String.Format("Failed to parse CardSet: {0} notBefore: {1}. expected {2}", cardSet,
								notBeforeStr, isoDateFormat));
							continue;
						}

						var notAfterStr = tokens[2].Trim();
						DateTime notAfter;
						if (!DateTime.TryParseExact(notAfterStr, isoDateFormat, invariantCulture, dateTimeStyles, out notAfter))
						{
							XDebug.LogWarning(String.Format("Failed to parse CardSet: {0} notAfter: {1}. expected {2}", cardSet,
								notAfterStr, isoDateFormat));
							continue;
						}

						yield return new CardSetData(cardSet, notBefore, notAfter);
					}
				}
			}
		}


		public static bool IsInCurrentRotation(GameSettings gameSettings, CardData cardData)
		{
			// Hidden cards are never in rotation.
			if (cardData == null || gameSettings == null || cardData.Hide)
			{
				return false;
			}

			foreach (CardSetData cardSetData in gameSettings.CurrentCardSetData)
			{
				// Only the first entry for the card's set is checked; later entries for the same
				// set are ignored.
				if (cardSetData.CardSet == cardData.set)
				{
					DateTime curDate = DateTime.UtcNow;
					// Both comparisons are strict, so a time exactly on either boundary counts as
					// outside the rotation.
					return cardSetData.NotBefore < curDate && curDate < cardSetData.NotAfter;
				}
			}

			return false;
		}


		public static string GetSetString(CardSet set)
		{
			return Localization.Get(GetSetStringKey(set));
		}


		public static string GetSetStringKey(CardSet set)
		{
			// The localization key is "CardSet" followed by the enum member's name.
			return string.Format("CardSet{0}", set);
		}
	}
}
