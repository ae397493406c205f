/*
 * Keeps a list of decks and the id of the equipped one, with lookups by each deck's Dbid. Removing
 * the equipped deck clears that id, and EquippedDeck resolves it through the same lookup.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DeckList : IDeckList
	{
		public List<Deck> Decks = new List<Deck>();
		public DBID Equipped;

		DBID IDeckList.Equipped
		{
			get { return Equipped; }
			set { Equipped = value; }
		}

		public int Count { get { return Decks.Count; } }

		public bool Add(Deck deck)
		{
			if (!XDebug.Verify(deck != null && !string.IsNullOrEmpty(deck.Name)))
				return false;

			Decks.Add(deck);
			return true;
		}

		public bool Remove(DBID deckId)
		{
			if (!XDebug.Verify(Decks != null && deckId != DBID.Invalid))
				return false;

			var index = FindIndex(deckId);
			if (index < 0)
				return false;

			// Clears the equipped id first, so EquippedDeck never refers to a removed deck.
			if (Equipped == deckId)
				Equipped = DBID.Invalid;

			Decks.RemoveAt(index);
			return true;
		}

		public bool HasDeck(DBID deckId)
		{
			return Get(deckId) != null;
		}

		/// <summary>
		/// Returns -1 when no deck matches.
		/// </summary>
		public int FindIndex(DBID deckId)
		{
			return Decks.FindIndex(ii => ii.Dbid == deckId);
		}

		public Deck Get(DBID deckId)
		{
			return Decks.Find(ii => ii.Dbid == deckId);
		}

		public string GetDeckName(DBID deckId)
		{
			var deck = Get(deckId);
			
			return deck == null ? null : deck.Name;
		}

		public Deck EquippedDeck
		{
			// An equipped id that is absent from Decks also yields null.
			get { return Equipped == DBID.Invalid ? null : Get(Equipped); }
		}

		public DeckDigest GetEquippedDeckDigest()
		{
			var deck = EquippedDeck;
			return deck == null ? null : deck.GetDigest();
		}

		public List<DeckDigest> GetDigests()
		{
			var list = new List<DeckDigest>();

			if (Decks != null)
			{
				foreach (var deck in Decks)
				{
					// Null entries are skipped, so the result can be shorter than Count.
					if (deck != null)
						list.Add(deck.GetDigest());
				}
			}

			return list;
		}

		public void Init(List<Deck> decks)
		{
			// Equipped is left unchanged, even if the new list lacks that deck.
			Decks = decks;
		}
	}
}
