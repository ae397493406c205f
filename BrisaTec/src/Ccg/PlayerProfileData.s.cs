/*
 * Holds a player's public profile snapshot and computes card-collection completion by card set and
 * rarity. GetCollectionCompletionCount tallies a player's owned copies, capping each card at the
 * per-deck maximum for its rarity. GetCollectionCompletionPercent divides those tallies by a
 * static table of full-collection totals, built lazily for the Core set only.
 */
using System;
using System.Collections.Generic;
using TableName = System.String;
using DatabaseIndex = System.UInt32;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PlayerProfileData
	{
		public DBID Id;
		public Boolean Online;
		public String Name;
		public GUID Pic;
		public GUID MobGuid;
		public Int32 Level;
		public Int32 XP;
		[OmitIfDefault]
		public Int32 Maat;
		public Int32 Wins;
		public Ranking Ranking;
		[OmitIfDefault]
		public GUID FavoriteCard;
		public Dictionary<CardSet, UInt32[]> Cards;
		public MatchHistory MatchHistory;

		public PlayerProfileData()
		{
			MobGuid = GUID.Invalid;
			// Time is set once here, in XTime milliseconds, when the instance is constructed; the
			// setter is private.
			Time = XTime.Milliseconds;
		}

		public long Time { get; private set; }

		/// <summary>
		/// The cache is filled on the first compileAllCards call and then never rebuilt, so the set
		/// filter passed on that first call decides its contents for the whole process.
		/// </summary>
		private static Dictionary<CardSet, UInt32[]> allCards = null;
		private static void compileAllCards(HashSet<CardSet> sets)
		{
			if (allCards == null)
			{
				allCards = new Dictionary<CardSet, UInt32[]>();

				foreach (CardData cardData in CardDatabase.Instance.byguid.Values)
				{
					// Counts only visible cards whose numeric type is below 5 and whose set was
					// requested. Each card adds its rarity's per-deck maximum, so an entry is the
					// most copies a complete collection can count.
					if (!cardData.Hide && (int)cardData.type < 5 && sets.Contains(cardData.set))
					{
						UInt32[] counts;
						if (!allCards.TryGetValue(cardData.set, out counts))
						{
							allCards[cardData.set] = counts = new UInt32[4];
						}

						if (XDebug.Verify((uint)cardData.rarity < 4u && (int)cardData.rarity < counts.Length)) 
						{
							counts[(int)cardData.rarity] += GlobalSingleton<GameDatabase>.Instance.gameData.MaxCountInDeckByRarity[(int)cardData.rarity];
						}
					}
				}
			}
		}

		public static Dictionary<CardSet, UInt32[]> GetCollectionCompletionCount(CardList collection)
		{
			Dictionary<CardSet, UInt32[]> cardCounts = new Dictionary<CardSet, UInt32[]>();
			foreach (var card in collection)
			{
				CardData cardData = CardDatabase.Instance.GetCardData(card.Key);
				if (XDebug.Verify(cardData != null) && !cardData.Hide && (int)cardData.type < 5)
				{
					UInt32[] counts;
					if (!cardCounts.TryGetValue(cardData.set, out counts))
					{
						cardCounts[cardData.set] = counts = new UInt32[4];
					}

					if (XDebug.Verify((uint)cardData.rarity < 4u && (int)cardData.rarity < counts.Length)) {
						// Copies beyond the per-deck cap are ignored: if a rarity's cap is 2 and
						// the player owns 3 of a card, only 2 are added.
						counts[(int)cardData.rarity] += XMath.Min(card.Value.Count, GlobalSingleton<GameDatabase>.Instance.gameData.MaxCountInDeckByRarity[(int)cardData.rarity]);
					}
				}
			}

			return cardCounts;
		}

		public static float[] GetCollectionCompletionPercent(CardSet set, Dictionary<CardSet, UInt32[]> cardCounts)
		{
			compileAllCards(new HashSet<CardSet> { CardSet.Core });

			float[] percents = new float[4];
			if (cardCounts != null)
			{
				if (XDebug.Verify(allCards != null))
				{
					UInt32[] count;
					// Only Core is compiled, so this Verify fails for any other set and all four
					// percentages stay zero.
					if (XDebug.Verify(allCards.TryGetValue(set, out count) && count.Length >= 4))
					{
						UInt32[] usercount;
						if (cardCounts.TryGetValue(set, out usercount) && usercount.Length >= 4)
						{
							for (int i = 0; i < 4; ++i)
							{
								// Example: a rarity total of 20 and a capped player count of 5
								// give 0.25; clamping keeps each value within 0..1.
								percents[i] = XMath.Clamp(usercount[i] / (float)count[i], 0.0f, 1.0f);
							}
						}
					}
				}
			}

			return percents;
		}

		public Boolean IsMob { get { return this.Id.IsMob; } }
	}
}
