/*
 * Keeps a player's deck as an ordered list whose last element is the top card, along with a memory
 * of out-of-play abilities keyed by card IID. Both the card list and the memory are shared
 * copy-on-write through reference counts. CoW either hands out the same internal object or a view
 * that masks the cards one player cannot see. Mutating methods first call modify or modifyClear to
 * get a private copy, and the shuffling paths use CloneClear, which wipes reveal bits. Checksums
 * cover the card count, the memory and the run of revealed cards from the top, and are cached
 * until the next modification.
 */
using BrisaTec.Util;

using System;
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg {
	/// <summary>
	/// An entity that stands for the library itself. It has no card, abilities or value store and
	/// reports lane -1, so targeting can treat the whole deck as a single target.
	/// </summary>
	[Serializable]
	public class SLibrary : SEntity, ISEntity, IEnumerable<SLibCard> {
		/// <summary>
		/// Not serialized. It is recreated on load from the player index via CreateStaticIID.
		/// </summary>
		[NonSerialized] private IID iid;
		/// <summary>
		/// May be shared with other SLibrary instances through CoW, so replace it through modify or
		/// modifyClear before writing to it.
		/// </summary>
		[SerializeToJson] private SLibraryInternal library;


		public SPlayer SPlayer {
			get;
			private set;
		}
		public IID Iid { get { return iid; } }
		public string Desc { get { return $"Library({SPlayer.Name}[{SPlayer.index}])"; } }
		public int GetPlayerIdx(SGame sgame) { return SPlayer.GetPlayerIdx(sgame); }
		public int GetTeamIndex(SGame sgame) { return SPlayer.GetTeamIndex(sgame); }
		public bool HasCard { get { return false; } }
		public SCard SCard { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		public SAbilities Abilities { get { return default; } }
		public bool HasEffectFlag(CardEffectFlagSet flag) => false;
		public int Lane { get { return -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Library; } }
		public ActionTarget BuildActionTarget() {
			return ActionTarget.BuildLibrary(SPlayer.SGame, this);
		}
		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }
		bool ISEntity.ImplementsValuesStore { get { return false; } }
		SValueStore ISEntity.ValueStoreImmutable { get { return default(SValueStore); } }
		SValueStore ISEntity.ValueStoreMutable { get { return default(SValueStore); } }
		public override ISEntity ISEntity { get { return this; } }




		//--- IEnumerable<SLibCard> Members --------------------------------------------------------

		public IEnumerator<SLibCard> GetEnumerator() {
			// A library with no internal state enumerates as empty.
			if (library == null || library.cards == null) {
				return IEnumerableExtensions.GetEmpty<SLibCard>();
			}
			return library.cards.GetEnumerator();
		}

		//--- IEnumerable Members --------------------------------------------------------

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			if (library == null || library.cards == null) {
				return IEnumerableExtensions.Empty;
			}
			return library.cards.GetEnumerator();
		}



		//--- Constructors ---------------------------------------------------------

		private SLibrary() { }

		/// <summary>
		/// Card IIDs are generated in setup order, and the first setup card sits at index 0, the
		/// bottom.
		/// </summary>
		public SLibrary(SGame sgame, SPlayer splayer, IEnumerable<SLibSetupCard> cards) {
			SPlayer = splayer;
			iid = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index);
			library = SLibraryInternal.Create(sgame, cards);
		}

		//--- Properties -------------------------------------------------------

		public SLibCard this[int ii] {
			get {
				// An out-of-range read returns a placeholder with invalid IID and GUID instead of
				// throwing.
				if (library == null || !library.cards.IsValidIdx(ii)) return new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable, 0);
				return library.cards[ii];
			}
		}
		public int Count { get { return library.cards.Count; } }

		/// <summary>
		/// Builds a fresh entity for each card, bottom to top, and attaches the abilities
		/// remembered for that card's IID.
		/// </summary>
		public IEnumerable<SLibCardEntity> LibCardEntities {
			get {
				if (library == null || library.cards == null) yield return null;
				else foreach (var scard in library.cards)
						yield return new SLibCardEntity(
							SPlayer.SGame,
							SPlayer.Index,
							scard.iid,
							scard.Data,
							library.memory.Recall(scard.iid));
			}
		}

		/// <summary>
		/// Works like LibCardEntities but skips cards the filter rejects; a null filter keeps every
		/// card.
		/// </summary>
		public IEnumerable<SLibCardEntity> GetLibCardEntities(Func<SLibCard, bool> filter) {
			if (library == null || library.cards == null) yield return null;
			else foreach (var scard in library.cards) {
					if (filter == null || filter(scard))
						yield return new SLibCardEntity(
							SPlayer.SGame,
							SPlayer.Index,
							scard.iid,
							scard.Data,
							library.memory.Recall(scard.iid));
				}
		}

		public SLibCardEntity GetLibCardEntity(int index) {
			if (!XDebug.Verify(library != null && library.cards != null && index >= 0 && index < library.cards.Count)) return null;
			var scard = library.cards[index];
			return new SLibCardEntity(
							SPlayer.SGame,
							SPlayer.Index,
							scard.iid,
							scard.Data,
							library.memory.Recall(scard.iid));
		}

		//--- Public Methods -------------------------------------------------------

		private bool modify() {
			// Swaps in a private copy when the internal object is shared, or clears its checksum
			// cache when it is not. It must run before any write.
			if (!XDebug.Verify(library != null)) return false;
			library = library.Modify();
			return true;
		}
		private bool modifyClear(int preserveTop = 0) {
			// Always makes a copy, and clears reveal bits on every card except the top preserveTop
			// ones.
			if (!XDebug.Verify(library != null)) return false;
			library = library.CloneClear(preserveTop);
			return true;
		}
		private string print() {
			var strb = new StringBuilder();
			// Debug dump that includes hidden cards.
			Print(strb, 0U, ChecksumFlags.None, allCards: true);
			return strb.ToString();
		}

		public void Shuffle(Rng rng) {
			// Reveal knowledge is wiped before the cards are reordered.
			if (!modifyClear()) return;
			library.cards.Shuffle(rng);
		}

		public SLibCard Draw() {
			// The top card is the last list element.
			return DrawIndex(Count - 1);
		}

		public SLibCard DrawIndex(int index) {
			// An out-of-range index yields an invalid placeholder. Unlike RemoveAt, the card's
			// remembered abilities stay in memory.
			if (!XDebug.Verify(library != null)) return new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable);
			if (!library.cards.IsValidIdx(index)) {
				return new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable);
			}
			modify();
			var card = library.cards[index];
			library.cards.RemoveAt(index);
			return card;
		}

		public List<SLibCard> Peek(int count, int playerIndex) {
			modify();
			// For example, asking for 5 with 3 cards left gives 3. Cards come back top first, each
			// now revealed to playerIndex.
			count = BrisaTec.Util.XMath.Min(count, library.cards.Count);
			var list = new List<SLibCard>(count);
			for (int ii = library.cards.Count - 1; ii >= 0 && count > 0; ii--, count--) {
				var scard = library.cards[ii];
				scard.revealed = SPlayer.Reveal(scard.revealed, playerIndex, reveal: true);
				// Writes the updated card back so the reveal is kept in the list.
				library.cards[ii] = scard;
				list.Add(scard);
			}
			return list;
		}

		/// <summary>
		/// Counts abilities that persist out of play and do not expire when their source leaves,
		/// which sets the size of the output array.
		/// </summary>
		private static int countPersistOutOfPlayAbilities(SCardAbility[] abilities) {
			var count = 0;
			if (abilities != null) {
				foreach (var ability in abilities) {
					if (ability.PersistOutOfPlay && !ability.ExpiresWhenSourceLeaves) {
						++count;
					}
				}
			}
			return count++;
		}

		/// <summary>
		/// Returns null unless the card's abilities are overridden, so an unmodified card leaves
		/// nothing in memory.
		/// </summary>
		private SCardAbility[] getPersistOutOfPlayAbilities(SCard scard) {
			if (!XDebug.Verify(scard != null && scard.CardData != null)) return null;
			if (!scard.Abilities.HasOverride) return null;
			return getPersistOutOfPlayAbilities(scard.GetAbilities());
		}

		private SCardAbility[] getPersistOutOfPlayAbilities(SLibCardEntity slibcard) {
			if (!XDebug.Verify(slibcard != null && slibcard.CardData != null)) return null;
			if (!slibcard.Abilities.HasOverride) return null;
			return getPersistOutOfPlayAbilities(slibcard.GetAbilities());
		}

		/// <summary>
		/// Each qualifying ability is copied with Clone, so the stored array is independent of the
		/// card. The result is null when none qualify.
		/// </summary>
		private SCardAbility[] getPersistOutOfPlayAbilities(SCardAbility[] abilities) {
			var count = countPersistOutOfPlayAbilities(abilities);
			if (count <= 0) {
				return null;
			}
			var output = new SCardAbility[count];
			var ii = 0;
			var jj = 0;
			for (; ii < abilities.Length; ii++) {
				var ability = abilities[ii];
				if (ability.PersistOutOfPlay && !ability.ExpiresWhenSourceLeaves) {
					output[jj] = ability.Clone();
					++jj;
				}
			}
			return output;
		}

		/// <summary>
		/// A null ability result makes memory drop any existing entry for this card.
		/// </summary>
		public void Remember(SLibCardEntity libcard) {
			if (!XDebug.Verify(libcard != null && libcard.Iid != IID.Invalid)) return;
			if (library == null) return;
			// modify must come first because the memory struct lives inside the internal object,
			// which may be shared.
			modify();
			library.Remember(libcard.Iid, getPersistOutOfPlayAbilities(libcard));
		}

		/// <summary>
		/// Does not call modify itself; callers have to do that first.
		/// </summary>
		private void rememberPersistOutOfPlayAbilities(SCard scard) {
			if (!XDebug.Verify(scard != null)) return;
			if (library == null) return;
			library.Remember(scard.Iid, getPersistOutOfPlayAbilities(scard));
		}

		public bool AddCardToTop(SCard scard, uint revealed, int offset = 0) {
			// Ephemeral cards are not put into the library.
			if (scard.IsEphemeral) return false;
			if (!modify()) return false;
			rememberPersistOutOfPlayAbilities(scard);
			var card = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
			// The offset counts down from the top. With 5 cards, offset 0 inserts at 5 (the new
			// top), offset 2 inserts at 3, and offset 10 clamps to 0 (the bottom).
			var idx = XMath.Clamp(library.cards.Count - offset, 0, library.cards.Count);
			library.cards.Insert(idx, card);
			return true;
		}

		public bool AddCardToBottom(SCard scard) {
			if (scard.IsEphemeral) return false;
			if (!modify()) return false;
			rememberPersistOutOfPlayAbilities(scard);
			// The new bottom card keeps only the reveal bits that are also set on the card it
			// covers.
			var revealed = scard.revealed;
			if (library.cards.Count > 0) {
				revealed &= library.cards[0].revealed;
			}
			var card = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
			library.cards.Insert(0, card);
			return true;
		}

		public bool AddCardShuffled(Rng rng, SCard scard) {
			if (scard.IsEphemeral) return false;
			// Reveal bits are cleared first. The new card keeps its own bits only if it becomes
			// the sole card.
			if (!modifyClear()) return false;
			rememberPersistOutOfPlayAbilities(scard);
			uint revealed = 0;
			if (library.cards.Count == 0) {
				revealed = scard.revealed;
			}
			var card = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
			// With 4 cards the index is 0 to 4, so any position, the top included, is possible.
			var idx = rng.GenerateInt(Count + 1);
			library.cards.Insert(idx, card);
			return true;
		}

		public bool AddCardShuffledNotTop(Rng rng, SCard scard) {
			if (scard.IsEphemeral) return false;
			// Keeps the top card's reveal bits, since that card does not move.
			if (!modifyClear(1)) return false;
			rememberPersistOutOfPlayAbilities(scard);
			uint revealed = 0;
			if (library.cards.Count == 1) {
				revealed &= library.cards[0].revealed;
			}
			var card = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);

			// NON-INCLUSIVE
			var idx = (Count <= 0) ? 0 : rng.GenerateInt(Count);

			// The index range 0 to Count-1 never reaches Count, so the card lands below the
			// current top. With 3 cards idx is 0 to 2 and the old top ends up at index 3. An empty
			// library uses 0.
			library.cards.Insert(idx, card);
			return true;
		}

		public void MoveCardAt(int fromIndex, int toIndex) {
			// Both indices refer to positions before the move, and an out-of-range index makes
			// this a no-op.
			if (XDebug.Verify(library != null) && library.cards.IsValidIdx(fromIndex) && library.cards.IsValidIdx(toIndex)) {
				modify();
				var card = library.cards[fromIndex];
				library.cards.RemoveAt(fromIndex);
				// The net effect puts the card directly above the card that was at toIndex. Moving
				// from 1 to 3 in [A,B,C,D,E] gives [A,C,D,B,E], and moving from 3 to 1 gives
				// [A,B,D,C,E].
				if (toIndex > fromIndex)
					--toIndex;
				library.cards.Insert(toIndex + 1, card);
			}
		}

		/// <summary>
		/// Returns default on a bad index. A removed card also loses its remembered abilities.
		/// </summary>
		public SLibCard RemoveAt(int index) {
			SLibCard retval = default;
			if (XDebug.Verify(library != null) && library.cards.IsValidIdx(index)) {
				modify();
				retval = library.cards[index];
				library.cards.RemoveAt(index);
				library.memory.Forget(retval.iid);
			}
			return retval;
		}

		public SCardAbility[] Recall(IID iid) {
			if (library == null) return null;
			return library.memory.Recall(iid);
		}

		public void Forget(IID iid) {
			if (library == null) return;
			if (iid == IID.Invalid) return;
			modify();
			library.memory.Forget(iid);
		}


		/// <summary>
		/// Walks down from the top and stops at the first card this player has not seen. It returns
		/// only that known top run, top first, as copies.
		/// </summary>
		public List<SLibCard> GetKnownList(int playerIndex) {
			var output = new List<SLibCard>();
			for (int ii = library.cards.Count - 1; ii >= 0; --ii) {
				var card = library.cards[ii];
				if (!card.IsRevealed(playerIndex))
					break;
				output.Add(new SLibCard(card));
			}

			return output;
		}

		/// <summary>
		/// A snapshot copy of every card in bottom-to-top order, hidden ones included.
		/// </summary>
		public List<SLibCard> GetCardTrackerList() {
			return new List<SLibCard>(library.cards);
		}

		public int FindIndex(Predicate<SLibCard> pred) {
			if (!XDebug.Verify(library != null)) return -1;
			if (!XDebug.Verify(library.cards != null))  return -1;
			return library.cards.FindIndex(pred);
		}



		/// <summary>
		/// Used by CoW to wrap an existing internal object under the same IID.
		/// </summary>
		private SLibrary(SGame sgame, SPlayer splayer, IID iid, SLibraryInternal libInternal) {
			SPlayer = splayer;
			this.iid = iid;
			library = libInternal;
		}

		/// <summary>
		/// With limitedInformation, povPlayer sees hidden cards as placeholders. Otherwise the
		/// internal object is shared, and a later write copies it.
		/// </summary>
		public SLibrary CoW(SGame sgame, SPlayer splayer, bool limitedInformation, int povPlayer) {
			if (!XDebug.Verify(library != null)) return null;
			return new SLibrary(sgame, splayer, iid, library.CoW(limitedInformation, povPlayer));
		}

		public uint Checksum(uint crc, ChecksumFlags checksumFlags) {
			if (XDebug.Verify(library != null)) {
				// The library's own checksum is folded into the caller's running CRC.
				crc = CRC32.Add(library.Checksum(checksumFlags), crc);
			}
			return crc;
		}

		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags, bool allCards = false) {
			uint crc = cur;
			if (XDebug.Verify(library != null)) {
				library.Print(strb, checksumFlags, allCards);
				// The crc printed here is the same value that Checksum returns for the same input.
				strb.AppendFormat("Library crc:[{0:x}]\n", crc = CRC32.Add(library.Checksum(checksumFlags), crc));
			}
			return crc;
		}

		/// <summary>
		/// Restores the non-serialized player link and IID before fixing up the internal data. It
		/// creates empty internals if the save had none.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
			SPlayer = splayer;
			iid = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index);
			if (library == null) {
				library = SLibraryInternal.Create(sgame, null);
			}
			return library.OnAfterJsonDeserialize1Self(sgame, splayer);
		}
		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
			return library.OnAfterJsonDeserialize2Post(sgame, splayer);
		}

		public override string ToString() { return $"SLibrary"; }

		//--- INTERNAL CLASSES -----------------------------------------------------
		//=====================================================================================
		// LIBRARY INTERNALS
		//=====================================================================================
		[Serializable]
		class SLibraryInternal {
			public SLibraryMemory memory;
			/// <summary>
			/// The bottom card is at index 0 and the top card is at the end.
			/// </summary>
			public List<SLibCard> cards = new List<SLibCard>();
			private ChecksumFlags cachedChecksumFlags;
			private uint cachedChecksum;
			/// <summary>
			/// Number of SLibrary holders sharing this object. In-place writes are allowed only
			/// while it is 1.
			/// </summary>
			private int refcount;

			private SLibraryInternal() {
				refcount = 1;
			}


			public bool IsMutable { get { return refcount == 1; } }

			/// <summary>
			/// Each setup card gets a new IID, the Available burn state, no reveal bits, and the
			/// Phantom flag when the setup marks it.
			/// </summary>
			public static SLibraryInternal Create(SGame sgame, IEnumerable<SLibSetupCard> cards) {
				var libint = new SLibraryInternal();
				if (cards != null) {
					foreach (var card in cards) {
						CardFlags flags = card.phantom ? CardFlags.Phantom : CardFlags.None;
						libint.cards.Add(new SLibCard(sgame.GenerateIID(), card.cardguid, BurnState.Available, 0, flags));
					}
				}
				return libint;
			}

			/// <summary>
			/// A limited copy is a new object that keeps the card count and reveal bits but
			/// replaces cards hidden from playerIndex with invalid-ID placeholders. A full copy
			/// just raises refcount and returns this.
			/// </summary>
			public SLibraryInternal CoW(bool limitedInformation, int playerIndex) {
				if (limitedInformation) {
					var limited = new SLibraryInternal();
					limited.memory = memory.CoW();
					limited.cards.Capacity = cards.Count;
					foreach (var card in cards) {
						if (card.IsRevealed(playerIndex)) {
							limited.cards.Add(card);
						} else {
							limited.cards.Add(new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Available, card.revealed));
						}
					}
					return limited;
				}

				refcount += 1;
				return this;
			}

			/// <summary>
			/// A new object with refcount 1. The memory is shared copy-on-write and the card list
			/// is copied.
			/// </summary>
			public SLibraryInternal Clone() {
				return new SLibraryInternal {
					memory = memory.CoW(),
					cards = new List<SLibCard>(cards),
				};
			}

			public SLibraryInternal Modify() {
				// A shared object is copied. An unshared one is reused after its checksum cache is
				// cleared.
				if (refcount > 1) return Clone();
				cachedChecksum = 0;
				return this;
			}

			/// <summary>
			/// For example, 5 cards with preserveTop 1 clears the reveal bits on indices 0 to 3 and
			/// keeps them on index 4.
			/// </summary>
			public SLibraryInternal CloneClear(int preserveTop = 0) {
				var libint = new SLibraryInternal();
				libint.memory = memory.CoW();
				libint.cards = new List<SLibCard>(cards.Count);
				var ii = 0;
				for (; ii < cards.Count - preserveTop; ii++) {
					var card = new SLibCard(cards[ii]);
					card.revealed = 0;
					libint.cards.Add(card);
				}
				for (; ii < cards.Count; ii++) {
					libint.cards.Add(new SLibCard(cards[ii]));
				}
				return libint;
			}

			public void Remember(IID iid, SCardAbility[] abilities) {
				if (!XDebug.Verify(iid != IID.Invalid)) return;
				memory.Remember(iid, abilities);
			}

			/// <summary>
			/// Recreates the list and resets the cache if the save had none. refcount is set back
			/// to 1 so the loaded object counts as unshared.
			/// </summary>
			public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
				if (!memory.OnAfterJsonDeserialize1Self(sgame, splayer)) {
					return false;
				}
				if (cards == null) {
					cards = new List<SLibCard>();
					cachedChecksum = 0;
					cachedChecksumFlags = ChecksumFlags.None;
				}
				refcount = 1;
				for (int ii = 0; ii < cards.Count; ii++) {
					var libCard = cards[ii];
					if (!libCard.OnAfterJsonDeserialize1Self(sgame)) {
						return false;
					}
					// Written back so that changes made during fix-up are kept in the list.
					cards[ii] = libCard;
				}
				return true;
			}

			public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
				if (!memory.OnAfterJsonDeserialize2Post(sgame, splayer)) {
					return false;
				}
				foreach (var c in cards) {
					if (!c.OnAfterJsonDeserialize2Post()) {
						return false;
					}
				}
				return true;
			}


			//--- Public methods -----------------------------------------------

			public uint Checksum(ChecksumFlags checksumFlags) {
				// A cached value of 0 means nothing is cached, so a zero result is stored as 1.
				if (cachedChecksum != 0 && cachedChecksumFlags == checksumFlags) return cachedChecksum;
				uint crc = 0;
				crc = memory.Checksum(checksumFlags);
				crc = CRC32.Add((uint)cards.Count, crc);

				// Only the top run of cards that carry reveal bits is hashed, along with the
				// count, so the order of hidden cards does not affect the result.
				for (var ii = cards.Count - 1; ii >= 0; --ii) {
					if (cards[ii].revealed == 0)
						break;
					crc = cards[ii].Checksum(crc, checksumFlags);
				}
				cachedChecksum = (crc == 0 ? 1u : crc);
				cachedChecksumFlags = checksumFlags;
				return crc;
			}

			public uint Print(StringBuilder strb, ChecksumFlags checksumFlags, bool allCards = false) {
				uint sum = 0;
				sum = memory.Print(strb, checksumFlags);
				strb.AppendFormat("Library:\nCount: {0} [{1:x}]\n", cards.Count, sum = CRC32.Add((uint)cards.Count, sum));
				for (var ii = cards.Count - 1; ii >= 0; --ii) {
					if (cards[ii].revealed == 0) {
						// Hidden cards are printed only when allCards is set, and with a zero sum
						// so they do not change the returned total.
						if (!allCards) break;
						for (var jj = ii; jj >= 0; --jj) {
							cards[jj].Print(strb, 0, checksumFlags);
						}
						break;
					}

					sum = cards[ii].Print(strb, sum, checksumFlags);
				}
				return sum;
			}



		}
	}

	[Serializable]
	public struct SLibraryMemory {
		[SerializeToJson] SLibraryMemoryInternal memory;


		//--- Constructors ---------------------------------------------------

		private SLibraryMemory(SLibraryMemoryInternal memory) {
			// Reference returns null for an empty map, so copying empty memory yields null.
			this.memory = (memory != null) ? memory.Reference() : null;
		}

		//--- Public methods -------------------------------------------------

		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
			if (memory == null) return true;
			return memory.OnAfterJsonDeserialize1Self(sgame, splayer);
		}
		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
			if (memory == null) return true;
			return memory.OnAfterJsonDeserialize2Post(sgame, splayer);
		}

		public uint Checksum(ChecksumFlags checksumFlags) {
			if (memory == null) return 0;
			return memory.Checksum(checksumFlags);
		}

		public uint Print(StringBuilder strb, ChecksumFlags checksumFlags) {
			if (memory == null) return 0;
			return memory.Print(strb, checksumFlags);
		}

		/// <summary>
		/// Shares the internal map and raises its refcount rather than copying it.
		/// </summary>
		public SLibraryMemory CoW() {
			return new SLibraryMemory(memory);
		}

		/// <summary>
		/// Creates a fresh holder when there is none, and otherwise copies one that is shared.
		/// </summary>
		private void modify() {
			if (memory == null) {
				memory = SLibraryMemoryInternal.Create();
				return;
			}
			memory = memory.Modify();
		}

		/// <summary>
		/// A null abilities array removes the entry, and removing the last entry drops the map to
		/// null. The finally block refreshes the checksum cache even if an insert throws.
		/// </summary>
		public void Remember(IID iid, SCardAbility[] abilities) {
			if (memory == null && abilities == null) {
				return;
			}
			try {
				modify();
				if (memory.data == null) {
					if (abilities != null) {
						memory.data = new SortedList<IID, SCardAbility[]>();
						memory.data.Add(iid, abilities);
					}
				} else if (memory.data.ContainsKey(iid)) {
					if (abilities != null) {
						memory.data[iid] = abilities;
					} else {
						memory.data.Remove(iid);
						if (memory.data.Count == 0) {
							memory = null;
						}
					}
				} else if (abilities != null) {
					memory.data.Add(iid, abilities);
				}
			} finally {
				if (memory != null) {
					memory.Rebuild();
				}
			}
		}

		public void Forget(IID iid) {
			if (memory == null) return;
			if (memory.data == null) return;
			if (iid == IID.Invalid) return;
			// Returns before modify when there is nothing to remove, so a shared map is not copied
			// for no reason.
			if (!memory.data.ContainsKey(iid)) return;
			try {
				modify();
				memory.data.Remove(iid);
			} finally {
				memory.Rebuild();
			}
		}

		public SCardAbility[] Recall(IID iid) {
			if (memory == null) {
				return null;
			}
			if (memory.data == null) {
				return null;
			}
			if (!memory.data.ContainsKey(iid)) return null;
			return memory.data[iid];
		}

		//--- INTERNAL CLASSES -----------------------------------------------

		[Serializable]
		class SLibraryMemoryInternal {
			private ChecksumFlags cachedChecksumFlags;
			private uint cachedChecksum;
			public SortedList<IID, SCardAbility[]> data;
			/// <summary>
			/// Number of SLibraryMemory handles sharing this map. Writes happen in place only while
			/// it is 1.
			/// </summary>
			private volatile int refcount;

			private SLibraryMemoryInternal() {
				refcount = 1;
			}

			//--- Properties -----------------------------------------------------

			public bool IsMutable { get { return refcount == 1; } }

			public static SLibraryMemoryInternal Create() {
				return new SLibraryMemoryInternal();
			}

			public SLibraryMemoryInternal Reference() {
				if (data == null) return null;
				refcount += 1;
				return this;
			}

			/// <summary>
			/// Deep copy: each ability array is cloned element by element, so the copy can change
			/// without touching the original.
			/// </summary>
			private SLibraryMemoryInternal clone() {
				var clone = new SLibraryMemoryInternal();
				if (data != null) {
					clone.data = new SortedList<IID, SCardAbility[]>(data.Count);
					foreach (var kv in data) {
						if (XDebug.Verify(kv.Value != null)) {
							var abilitiesCopy = new SCardAbility[kv.Value.Length];
							for (int ii = 0; ii < kv.Value.Length; ii++) {
								abilitiesCopy[ii] = kv.Value[ii].Clone();
							}
							clone.data.Add(kv.Key, abilitiesCopy);
						}
					}
				}
				clone.cachedChecksumFlags = cachedChecksumFlags;
				clone.cachedChecksum = cachedChecksum;
				return clone;
			}

			public SLibraryMemoryInternal Modify() {
				if (refcount > 1) {
					var copy = clone();
					// The copy's cache is cleared because the caller is about to change it.
					copy.cachedChecksum = 0;
					copy.cachedChecksumFlags = ChecksumFlags.None;
					return copy;
				}
				cachedChecksum = 0;
				cachedChecksumFlags = ChecksumFlags.None;
				return this;
			}

			//--- Public methods -------------------------------------------------
			public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
				if (data != null) {
					foreach (var kv in data.Values) {
						foreach (var k in kv) {
							if (!k.OnAfterJsonDeserialize1Self())
								return false;
						}
					}
				}
				return true;
			}

			public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
				if (data != null) {
					foreach (var kv in data.Values) {
						foreach (var k in kv) {
							if (!k.OnAfterJsonDeserialize2Post())
								return false;
						}
					}
				}
				// Primes the checksum cache and marks the loaded map as unshared.
				Checksum(ChecksumFlags.None);
				refcount = 1;
				return true;
			}

			public uint Checksum(ChecksumFlags checksumFlags = ChecksumFlags.None) {
				if (cachedChecksum != 0 && cachedChecksumFlags == checksumFlags) return cachedChecksum;
				// An empty or missing map hashes to 0.
				if (data == null || data.Count == 0) {
					cachedChecksum = 0;
					checksumFlags = ChecksumFlags.None;
					return cachedChecksum;
				}
				uint crc = 0;
				crc = CRC32.Add((uint)data.Count, crc);
				foreach (var kv in data) {
					crc = CRC32.Add(kv.Key, crc);
					if (XDebug.Verify(kv.Value != null)) {
						for (int ii = 0; ii < kv.Value.Length; ii++) {
							if (XDebug.Verify(kv.Value[ii] != null)) {
								crc = kv.Value[ii].Checksum(crc, checksumFlags);
							}
						}
					}
				}
				// 0 is reserved for the uncached state, so a zero result becomes 1.
				crc = crc == 0 ? 1 : crc;
				cachedChecksum = crc;
				cachedChecksumFlags = checksumFlags;
				return crc;

			}

			public uint Print(StringBuilder strb, ChecksumFlags checksumFlags, bool allCards = false) {
				if (data == null || data.Count == 0) return 0;
				uint sum = 0;
				strb.AppendFormat("LibraryMemory:\nCount: {0} [{1:x}]\n", data.Count, sum = CRC32.Add((uint)data.Count, sum));
				foreach (var kv in data) {
					strb.AppendFormat("  {0} [{1:x}]:", kv.Key, sum = CRC32.Add(kv.Key, sum));
					if (XDebug.Verify(kv.Value != null)) {
						for (int ii = 0; ii < kv.Value.Length; ii++) {
							if (XDebug.Verify(kv.Value[ii] != null)) {
								sum = kv.Value[ii].Print(strb, sum, checksumFlags);
							}
						}
					}
				}
				sum = sum == 0 ? 1 : sum;
				return sum;
			}

			public void Rebuild() {
				// Recomputes and caches the checksum after a write.
				Checksum(ChecksumFlags.None);
			}
		}

	}


}
