/*
 * Indexes the summaries of one owner's decks by deck id and records which deck is equipped.
 * AddDigest copies a DbDeck's display data into an Entry. ApplyGameResult updates an Entry's
 * last-used time and per-mode record after a game. Remove drops a summary and, when that deck was
 * equipped, picks a replacement from the decks that remain.
 */
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DbDeckList: IDeckList, ISequencedPersistenceData, IEnumerable<DbDeckList.Entry>
	{
		public const uint DeckListVersion = 2;

		public long PersistenceSequenceNumber;
		public uint Version;

		public DBID Owner;
		public DBID Equipped;
		public readonly Dictionary<DBID, Entry> Decks = new Dictionary<DBID, Entry>();

		public int Count { get { return Digests.Count; } }
		/// <summary>
		/// Digests is the same dictionary as Decks, so Count, Contains, Get and enumeration all
		/// read Decks.
		/// </summary>
		public Dictionary<DBID, Entry> Digests { get { return Decks; } }

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<Entry> GetEnumerator()
		{
			return Digests.Values.GetEnumerator();
		}

		DBID IDeckList.Equipped
		{
			get { return Equipped; }
			set { Equipped = value; }
		}

		public bool Contains(DBID dbid)
		{
			return Digests.ContainsKey(dbid);
		}

		private DbDeckList()
		{
		}

		public DbDeckList(DBID owner)
		{
			Owner = owner;
			Equipped = DBID.Invalid;
		}

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return PersistenceSequenceNumber; }
			set { PersistenceSequenceNumber = value; }
		}

		public class Entry
		{
			public DBID Dbid;
			public string Name;
			public GUID Art;
			public DeckCardback Cardback;
			public long LastUsed;
			public long LastModified;
			public DeckType DeckType;
			public uint Count;
			public GUID PathCard;
			public GUID PowerCard;
			public uint CardColorFlags;
			public DeckFlags Flags;
			public Dictionary<CompactGameMode, WinLossTie> Record;

			private Entry()
			{
			}

			public Entry(DBID dbid, string name, GUID art, DeckCardback cardback, DeckType deckType, long lastUsed, long lastModified, uint count, GUID pathCard, GUID powerCard, uint cardColorFlags, DeckFlags flags)
			{
				Dbid = dbid;
				Name = name;
				Art = art;
				Cardback = cardback;
				DeckType = deckType;
				LastUsed = lastUsed;
				LastModified = lastModified;
				Count = count;
				PathCard = pathCard;
				PowerCard = powerCard;
				Flags = flags;
				CardColorFlags = cardColorFlags;
			}

			public bool IsPhantom
			{
				get { return (Flags & DeckFlags.Phantom) != 0; }
			}

			public bool IsStandardLegal
			{
				get { return (Flags & DeckFlags.StandardLegal) != 0; }
			}

			/// <summary>
			/// LastUsed is set to the current time even when the mode is Nil; results are recorded
			/// only for modes other than Nil, creating the dictionary and the mode's record on
			/// first use.
			/// </summary>
			public bool ApplyGameResult(GameResultPlayer playerResult)
			{
				if (!XDebug.Verify(playerResult != null))
					return false;

				LastUsed = XTime.Seconds;

				var mode = playerResult.CompactGameMode;

				if (mode != CompactGameMode.Nil)
				{
					if (Record == null)
						Record = new Dictionary<CompactGameMode, WinLossTie>();

					WinLossTie modeRecord;
					if (!Record.TryGetValue(mode, out modeRecord))
					{
						modeRecord = new WinLossTie();
						Record.Add(mode, modeRecord);
					}

					modeRecord.RecordResult(playerResult);
				}

				return true;
			}
		}

		public void AddDigest(DbDeck deck, DeckType deckType, long lastModified)
		{
			// Dictionary.Add throws when the deck id is already present, and LastUsed starts at 0.
			Digests.Add(deck.Dbid, new Entry(deck.Dbid, deck.Name, deck.Art,
				deck.Cardback, deckType, 0, lastModified, deck.Count, deck.PathCard,
				deck.PowerCard, deck.CardColorFlags, deck.Flags));
		}

		/// <summary>
		/// Returns false when the id is not found. If the removed deck was equipped, Equipped
		/// becomes Invalid and stays so unless FindBest returns an entry.
		/// </summary>
		public bool Remove(DBID deckId)
		{
			if (!Digests.Remove(deckId))
				return false;

			if (Equipped == deckId)
			{
				Equipped = DBID.Invalid;

				var entry = Algorithm.FindBest(Digests.Values, (a, b) =>
				                                               {
					                                               // The comparator ranks a standard-legal, non-phantom
					                                               // entry above any other, and otherwise orders by
					                                               // LastUsed; for example, a legal deck last used at
					                                               // 100 ranks above a phantom deck last used at 500.
					                                               var aLegalAndNormal = a.IsStandardLegal && !a.IsPhantom;
					                                               var bLegalAndNormal = b.IsStandardLegal && !b.IsPhantom;
					                                               if (aLegalAndNormal && !bLegalAndNormal)
						                                               return 1;
					                                               if (!aLegalAndNormal && bLegalAndNormal)
						                                               return -1;
					                                               return a.LastUsed.CompareTo(b.LastUsed);
				                                               });
				if (entry != null)
					Equipped = entry.Dbid;
			}

			return true;
		}

		/// <summary>
		/// Returns null for an unknown deck id.
		/// </summary>
		public Entry Get(DBID deckId)
		{
			Entry entry;
			Digests.TryGetValue(deckId, out entry);

			return entry;
		}
	}
}
