/*
 * Holds the options a deck editor is opened with: a title, option flags, a relic set, a card
 * collection, a deck, a minimum deck size and a callback taking the editor UI. The full
 * constructor fills these from arguments. ResetToDefault first clears them, then refills from the
 * card database in mob mode or from the client's retrieved collection otherwise.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>デッキエディタ設定クラス</summary>
	public class EditorSettings
	{
		public string Title;
		public EFlags Flags;
		public HashSet<GUID> Relics;
		public CardList Collection;
		public Deck Deck;
		public uint MinDeckSize;
		public Action<DeckEditorUi> BackAction;

		[Flags]
		public enum EFlags
		{
			DisallowDeckNaming = 1 << 1,
			DraftFilter = 1 << 2,
			PlayerCollection = 1 << 3,
			SkipDeckValidation = 1 << 4,
			DisallowRelicSelection = 1 << 5,
			DisallowImport = 1 << 6,
			DisallowExport = 1 << 7,
			DisallowOverInclude = 1 << 8,
			ForceVerticalEditor = 1 << 9,
			ForceHorizontalEditor = 1 << 10,
			Readonly = 1 << 11,
		};

		public EditorSettings()
		{
			Clear();
		}

		public EditorSettings(string title, HashSet<GUID> relics, CardList collection, Deck deck, EFlags flags, uint minDeckSize, Action<DeckEditorUi> backAction)
		{
			Title = title;
			// With null relics the set starts from the database's default unlocked relics; either
			// way a new set is built, so editing it leaves the caller's set alone.
			Relics =  new HashSet<GUID>(relics ?? CardDatabase.Instance.Relics.GetDefaultUnlocked());
			Collection = collection.Clone();
			Deck = deck;
			Flags = flags;
			MinDeckSize = minDeckSize;
			BackAction = backAction;
		}

		/// <summary>
		/// MinDeckSize is left as it is here.
		/// </summary>
		public void Clear()
		{
			Title = null;
			Flags = 0;
			Relics = null;
			Collection = null;
			Deck = null;
			BackAction = null;
		}

		public void ResetToDefault()
		{
			Clear();

			// 種別ごとに設定内容が変わることを表現するために
			// とりあえずどの種別でも設定を初期化しておく
			// 設定で値が変わる箇所でそれぞれ上書きします
			Title = null;

			if (ClientController.Instance.IsMob)
			{
				// 便宜上アバターカードをレリック枠に振り分ける
				Relics = new HashSet<GUID>();
				Collection = new CardList();
				// Each non-null database entry goes one way: path cards into Relics, all others
				// into Collection at a count of 99.
				foreach(var pair in CardDatabase.Instance.byguid)
				{
					if (pair.Value == null)
						continue;

					if (pair.Value.UsePathCard)
						Relics.Add(pair.Key);
					else
						Collection.AddCard(pair.Key, 99);
				}
			}
			else
			{
				// In this branch Relics, Collection and the PlayerCollection flag are assigned
				// only inside this callback, while MinDeckSize below is set directly.
				ClientController.Instance.RetrieveCollection((x) =>
				{
					if (XDebug.Verify(ClientController.Instance.HasRelics))
					{
						Relics = new HashSet<GUID>(ClientController.Instance.UnlockedRelics);
					}
					else
					{
						Relics = CardDatabase.Instance.Relics.GetDefaultUnlocked();
					}

					if (ClientController.Instance.Collection != null)
					{
						Collection = ClientController.Instance.Collection.Clone();
					}
					else
					{
						Collection = new CardList();
					}

					// 一応とくに保険かけずにコレクション閲覧モードにしておきます
					Flags |= EFlags.PlayerCollection;
				});
			}

			MinDeckSize = (uint)ClientController.Instance.MinDeckSize;
		}

		/// <summary>
		/// True once the PlayerCollection bit is set, as the non-mob callback of ResetToDefault
		/// does.
		/// </summary>
		public bool IsPlayerCollection { get { return (Flags & EFlags.PlayerCollection) != 0; } }
	}
}
