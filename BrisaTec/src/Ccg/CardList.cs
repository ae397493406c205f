/*
 * Keeps a map from card GUID to CardInfo (copy count and a New flag) along with a cached total of
 * all copies, which every mutating method adjusts alongside the dictionary. Cards can be null, for
 * example after the parameterless constructor, and most members either null-check it or create it
 * on demand. After JSON deserialization, updateCount rebuilds the total and drops entries that the
 * card database does not know or that hold no copies. Clone deep-copies the entries, and Prune
 * trims counts against an owned collection and, optionally, rarity limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// A CardList is a versioned cards with the number of copies the user owns.
	/// </summary>
	[Readable]
	public class CardList : ICardCollection, IEnumerable<KeyValuePair<GUID, CardList.CardInfo> >, IJsonSerializeReceiver
	{
		/// <summary>
		/// Each key should equal its entry's CardGuid, and entries reaching zero copies are removed
		/// by RemoveCard, SetCardCount and SetCardMax.
		/// </summary>
		public Dictionary<GUID, CardInfo> Cards;


		/// <summary>
		/// Only here for deserialization.
		/// </summary>
		public CardList()
		{
		}


		/// <summary>
		/// Explicitly copy card list.
		/// </summary>
		public CardList Clone()
		{
			var clone = new CardList();
			clone.Cards = null;
			// The clone starts empty, and its total is summed only from copied entries, so an
			// entry whose key does not match its CardGuid is left out of both.
			clone.count = 0;

			if (this.Cards != null)
			{
				clone.Cards = new Dictionary<GUID, CardInfo>();
				foreach (KeyValuePair<GUID, CardInfo> keyValuePair in this.Cards)
				{
					if (XDebug.Verify(keyValuePair.Key == keyValuePair.Value.CardGuid))
					{
						clone.Cards.Add(keyValuePair.Key, new CardInfo(keyValuePair.Value));
						clone.count += keyValuePair.Value.Count;
					}
				}
			}

			return clone;
		}


		/// <summary>
		/// Cached sum of all entry counts. The mutators keep it in step and updateCount rebuilds
		/// it; editing Cards directly bypasses it.
		/// </summary>
		private uint count;
		/// <summary>
		/// Total number of cards in card list, incl. copies.
		/// </summary>
		public uint Count
		{
			get { return this.count; }
		}


		/// <summary>
		/// Total number of unique cards.
		/// </summary>
		public uint UniqueCount
		{
			get { return (uint)this.Cards.Count; }
		}


		/// <summary>
		/// Returns a bitmask for which of the six colors exists as a cost or burn to cards in the deck.
		/// </summary>
		public uint CardColorFlags
		{
			get
			{
				uint colorMask = 0;

				if (this.Cards != null)
				{
					foreach (var cardEntry in this.Cards)
					{
						var cardData = CardDatabase.Instance.GetCardData(cardEntry.Key);
						if (XDebug.Verify(cardData != null))
						{
							// A burn value at or beyond ManaTypeCount sets no bit. For example,
							// burn 2 plus costs in types 0 and 3 gives bits 0, 2 and 3, which is
							// 13.
							if ((int) cardData.burn < ManaTypes.ManaTypeCount) // index 6 is Clear, which means no burn
							{
								colorMask |= (1u << (int) cardData.burn);
							}

							for (int ii = 0; ii < ManaTypes.ManaTypeCount; ii++)
							{
								if (cardData.GetCost(ii) > 0)
								{
									colorMask |= (1u << ii);
								}
							}
						}
					}
				}

				return colorMask;
			}
		}


		public IEnumerator<KeyValuePair<GUID, CardInfo> > GetEnumerator()
		{
			if (this.Cards == null)
			{
				// An empty enumerator lets foreach run over a list whose dictionary was never
				// created.
				return IEnumerableExtensions.GetEmpty<KeyValuePair<GUID, CardInfo> >();
			}

			return this.Cards.GetEnumerator();
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			if (this.Cards == null)
			{
				return IEnumerableExtensions.Empty;
			}

			return this.Cards.GetEnumerator();
		}


		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}


		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			this.updateCount(debugSource: "CardList::OnAfterJsonDeserialize");
		}


		private uint updateCount(string debugSource = "")
		{
			this.count = 0;

			if (this.Cards != null)
			{
				// Removals are collected and applied after the loop, because removing from a
				// Dictionary while enumerating it throws.
				List<GUID> cardsToRemove = new List<GUID>();

				foreach (KeyValuePair<GUID, CardInfo> entry in this.Cards)
				{
					// An entry is dropped if its card is unknown, its value is null, or its count
					// is zero.
					if (CardDatabase.Instance.GetCardData(entry.Key, debugSource: debugSource) != null &&
							entry.Value != null && entry.Value.Count > 0)
					{
						this.count += entry.Value.Count;
					}
					else
					{
						cardsToRemove.Add(entry.Key);
					}
				}

				foreach (GUID guid in cardsToRemove)
				{
					this.Cards.Remove(guid);
				}
			}

			return this.count;
		}


		public uint GetCardCount(GUID cardguid)
		{
			if (this.Cards == null)
			{
				return 0;
			}

			CardInfo outInfo;
			if (this.Cards.TryGetValue(cardguid, out outInfo))
			{
				return outInfo.Count;
			}

			return 0;
		}


		public bool GetCardInfo(GUID cardguid, out uint count, out bool isNew)
		{
			CardInfo outInfo;
			if (this.Cards != null && this.Cards.TryGetValue(cardguid, out outInfo))
			{
				count = outInfo.Count;
				isNew = (outInfo.Flags & Flags.New) != 0;
				return true;
			}
			else
			{
				count = 0;
				isNew = false;
				return false;
			}
		}


		public void SetCardIsNew(GUID cardguid, bool isNew)
		{
			CardInfo info;
			if (this.Cards != null && this.Cards.TryGetValue(cardguid, out info))
			{
				if (isNew)
				{
					// CardInfo is a class, so changing info here updates the stored entry in
					// place.
					info.Flags |= Flags.New;
				}
				else
				{
					info.Flags &= ~Flags.New;
				}
			}
		}


		public bool AddCard(GUID cardguid, uint num, long time = 0 )
		{
			if (num == 0)
			{
				return false;
			}

			if (this.Cards == null)
			{
				this.Cards = new Dictionary<GUID, CardInfo>();
			}

			// A positive time only sets New; an existing New flag is never cleared here, and the
			// time itself is not stored.
			Flags flags = (time > 0) ? Flags.New : 0;

			CardInfo outInfo;
			if (this.Cards.TryGetValue(cardguid, out outInfo))
			{
				outInfo.Count += num;
				outInfo.Flags |= flags;
			}
			else if (num > 0)
			{
				CardInfo info = new CardInfo(cardguid, num, flags);
				this.Cards.Add(cardguid, info);
			}

			// Zero is rejected above, so the total always grows by exactly num.
			this.count += num;

			return true;
		}


		public bool RemoveCard(GUID cardguid, uint num)
		{
			if (this.Cards == null)
			{
				return false;
			}

			CardInfo outInfo;
			if (!this.Cards.TryGetValue(cardguid, out outInfo))
			{
				return false;
			}

			// Asking to remove more than is held changes nothing; holding 2 and removing 3 returns
			// false. Removing exactly the held count deletes the entry.
			if (outInfo.Count < num)
			{
				return false;
			}

			outInfo.Count -= num;
			if (outInfo.Count == 0)
			{
				this.Cards.Remove(cardguid);
			}

			this.count -= num;

			return true;
		}


		/// <summary>
		/// Returns true only when something changes. Setting the current count, or zero for a
		/// missing card, returns false. For example, with a total of 5 and this card at 2, setting
		/// 4 gives a total of 5 - 2 + 4 = 7.
		/// </summary>
		public bool SetCardCount(GUID cardguid, uint num, bool markAsNew = false)
		{
			if (this.Cards == null)
			{
				this.Cards = new Dictionary<GUID, CardInfo>();
			}

			CardInfo outInfo;
			if (this.Cards.TryGetValue(cardguid, out outInfo))
			{
				if (outInfo.Count != num)
				{
					this.count -= outInfo.Count;

					if (num == 0)
					{
						this.Cards.Remove(cardguid);
					}
					else
					{
						this.count += num;

						outInfo.Count = num;
						// markAsNew can only add the flag, never clear it.
						outInfo.Flags |= (markAsNew) ? Flags.New : 0;
					}

					return true;
				}
			}
			else if (num > 0)
			{
				var flags = (markAsNew) ? Flags.New : 0;

				this.count += num;
				this.Cards.Add(cardguid, new CardInfo(cardguid, num, flags));
				return true;
			}

			return false;
		}


		/// <summary>
		/// Only lowers a count, never raises it or adds a card. For example, a card at 3 with max 2
		/// drops the total by 1; a max of 0 removes the entry.
		/// </summary>
		public bool SetCardMax(GUID cardguid, uint num)
		{
			if (!XDebug.Verify(num >= 0))
			{
				return false;
			}

			if (this.Cards == null)
			{
				this.Cards = new Dictionary<GUID, CardInfo>();
			}

			CardInfo outInfo;
			if (this.Cards.TryGetValue(cardguid, out outInfo) && (outInfo.Count > num))
			{
				var diff = outInfo.Count - num;
				this.count -= diff;

				if (num == 0)
				{
					this.Cards.Remove(cardguid);
				}
				else
				{
					outInfo.Count = num;
				}

				return true;
			}

			return false;
		}


		public void Clear()
		{
			if (this.Cards != null)
			{
				// The dictionary instance is kept and emptied rather than set to null.
				this.Cards.Clear();
			}
			this.count = 0;
		}


		/// <summary>
		/// Produces one CardCount per unique card, in dictionary enumeration order.
		/// </summary>
		public List<CardCount> ToSetupList()
		{
			var list = new List<CardCount>();
			foreach (KeyValuePair<GUID, CardInfo> kvp in this.Cards)
			{
				var cardDefn = kvp.Value;
				list.Add(new CardCount(cardDefn.CardGuid, cardDefn.Count));
			}
			return list;
		}


		/// <summary>
		/// Dictionary enumeration order is not sorted, so this is simply whichever entry the
		/// enumerator yields first; a null or empty list gives GUID.Invalid.
		/// </summary>
		public GUID First
		{
			get
			{
				if (this.Cards == null || this.Cards.Count == 0)
				{
					return GUID.Invalid;
				}

				using (Dictionary<GUID, CardInfo>.Enumerator enumerator = this.Cards.GetEnumerator())
				{
					enumerator.MoveNext();
					return enumerator.Current.Key;
				}
			}
		}


		/// <summary>
		/// Prunes the current CardList based on a given CardCollection.
		/// </summary>
		/// <param name="collection"> The collection of cards used to prune.</param>
		/// <param name="limitByRarity"> Bool deciding if rarity limits are used </param>
		/// <returns> True if CardList was pruned.</returns>
		public bool Prune(CardList collection, bool limitByRarity)
		{
			// For example, holding 3 copies with 2 owned and a rarity max of 1, the count drops
			// from 3 to 2 and then to 1, and the total falls by 2.
			bool anyChanges = false;
			List<GUID> toDelete = null;
			foreach (var pair in this.Cards)
			{
				CardData cardData = CardDatabase.Instance.GetCardData(pair.Key);
				if (cardData == null)
				{
					if (toDelete == null)
					{
						toDelete = new List<GUID>();
					}

					toDelete.Add(pair.Key);
					anyChanges = true;
					continue;
				}

				uint cardCount = collection.GetCardCount(pair.Key);

				if (pair.Value.Count <= 0 || cardCount <= 0)
				{
					// we can no longer use this card
					if (toDelete == null)
					{
						toDelete = new List<GUID>();
					}
					toDelete.Add(pair.Key);
					anyChanges = true;
				}
				else
				{
					if (pair.Value.Count > cardCount)
					{
						// restrict by owned count
						this.count -= pair.Value.Count - cardCount;
						// Writing a field of the value object leaves the dictionary structure
						// unchanged, so this is allowed during enumeration.
						pair.Value.Count = cardCount;
						anyChanges = true;
					}

					if (limitByRarity)
					{
						// The per-deck limit table is indexed by the card's rarity value.
						uint maxCount = GameDatabase.Instance.gameData.MaxCountInDeckByRarity[(int) cardData.rarity];
						if (pair.Value.Count > maxCount)
						{
							// restrict by rarity
							this.count -= pair.Value.Count - maxCount;
							pair.Value.Count = maxCount;
							anyChanges = true;
						}
					}
				}
			}

			if (toDelete != null)
			{
				foreach (GUID guidToDelete in toDelete)
				{
					// SetCardCount with 0 both subtracts the entry's copies from the total and
					// removes the entry, after enumeration has finished.
					this.SetCardCount(guidToDelete, 0, markAsNew: false);
				}
			}

			return anyChanges;
		}


		/// <summary>
		/// Entry for a unique card.
		/// </summary>
		[Readable]
		public class CardInfo
		{
			public GUID CardGuid;
			public uint Count;
			[OmitIfDefault]
			public Flags Flags;

			CardInfo()
			{
			}


			public CardInfo(GUID cardguid, uint count, Flags flags = 0)
			{
				this.CardGuid = cardguid;
				this.Count = count;
				this.Flags = flags;
			}


			public CardInfo(CardInfo other)
			{
				this.CardGuid = other.CardGuid;
				this.Count = other.Count;
				this.Flags = other.Flags;
			}


			public bool IsNew
			{
				get { return ((this.Flags & Flags.New) != 0); }
			}


			public void ClearNewFlag()
			{
				this.Flags &= ~Flags.New;
			}


			public CardData CardData
			{
				get { return CardDatabase.Instance.GetCardData(this.CardGuid); }
			}

		} // class CardInfo


		// These values will be persisted on the client
		[Flags]
		public enum Flags
		{
			/// <summary>
			/// The only flag bit, used to mark cards as newly received.
			/// </summary>
			New      = 1 << 0,
		}
	}
}
