/*
 * Persists one player's progression, currencies, collection and decks as JSON in Unity PlayerPrefs
 * under the player's save key. It also loads mobs, whose names start with MobPrefix, from resource
 * files instead. Load routes to LoadLocal or LoadMob. A missing or unparsable local save is
 * replaced by a clone of the default player, which comes from the DefaultPlayer resource or,
 * failing that, is built in code. After loading, PostLoadInitialize fills defaults and guarantees
 * at least one deck, and LoadLocal then runs the deck DBID repair step. The deck editing methods
 * keep currentDeck a valid index. Save records the player name so LoadLast can reopen the same
 * save.
 */
using BrisaTec.Util;
using OptionFlags = BrisaTec.Util.Json.OptionFlags;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TableName = System.String;
using DatabaseIndex = System.UInt32;

namespace BrisaTec.Ccg
{
	// Persistent player data object used to save to platform dependant storage
	[Serializable]
	public class PlayerSaveData : IJsonSerializeReceiver
	{
		/// <summary>
		/// These three fields are excluded from serialization; the loaders set them after parsing.
		/// </summary>
		[NonSerialized]
		public String name;
		[NonSerialized]
		public Boolean isDefaultPlayer;
		[NonSerialized]
		public Boolean isMob;

		public GUID portrait;
		public PlayerDataStatusFlags flags;
		public GameDifficulty Difficulty;
		public Int32 Level;
		public Int32 Experience;
		public Int32 Maat;
		public int Ka;
		public Ranking Ranking;
		public Int32 Karma;
		public Int32 Gold;
		public Int32 Premium;
		public Int32 Essence;
		public Int32 Emblems;
		public UInt64 WeeklyChestSeed;
		public DateTime WeeklyChestLastOpen;
		public DateTime WeeklyChestEnergyTimestamp;
		public DateTime LastBonusRefreshTime;
		public Int32 PveBonusEarnedToday;
		public Int32 PvpBonusEarnedToday;
		public Int32 PersistentBonusEarnedToday;
		public Int32 PersistentBonus;
		public Int32 DailyWins;

		public GUID FavoriteCard;

		public DeckCardback FavoriteCardback;

		public Inventory Inventory;

		public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData;

		public int currentDeck;
		public SHints Hints;
		
		public PlayerSurvey PlayerSurvey;

		public GUID currentArea;

		public int CurrentDeck
		{
			get
			{
				return currentDeck;
			}
			set
			{
				if (XDebug.Verify(value >= 0))
				{
					// Index 0 is accepted even when the list is empty; any other value must be
					// below decks.Count. A rejected value leaves currentDeck unchanged.
					if (XDebug.Verify(value == 0 || value < decks.Count))
					{
						currentDeck = value;
					}
				}
			}
		}

		/// <summary>
		/// Relies on currentDeck being valid. PostLoadInitialize ensures at least one deck exists
		/// and resets an out-of-range index to 0.
		/// </summary>
		public Deck CurrentDeckData { get { return decks[currentDeck]; } }

		public const Char MobPrefix = '-';
		public MissionState Missions;
		public CrucibleState CrucibleState;
		public GauntletState GauntletState;
		public ArenaState ArenaState;

		public Trials Trials;
		public Dictionary<Int32, UInt64> PuzzleProgress;

		public BitSet ClaimedLevelRewards;
		public BitSet ClaimedMaatRewards;
		public SDailyMissionStateCollection DailyMissionCollection;
		public List<AchievementState> AchievementStateCollection;

		public CardList collection = new CardList();
		public List<Deck> decks = new List<Deck>();
		public HashSet<GUID> playerModifiersUnlocked = new HashSet<GUID>();
		public Int32 playerModifiersAllowedCount = 2;
		public HashSet<GUID> UnlockedPlayerPortraits = new HashSet<GUID>();
		public HashSet<GUID> UnlockedCardbacks = new HashSet<GUID>();
		public SGame SavedGameState;
		public GameHistory SavedGameHistory;
		public SGame SavedPuzzleState;
		
		public MatchHistory MatchHistory;
		public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;
		public PlayStats PlayStats;
		public UserSettings UserSettings;

		public static string getSaveKey(string playerName)
		{
			// Example: "Player1" maps to the PlayerPrefs key "Player1.sav".
			return playerName + ".sav";
		}

		public Boolean GetFlag(PlayerDataStatusFlags flag)
		{
			// True if any bit of flag is set, so an OR of several flags tests whether at least one
			// of them is set.
			return (flags & flag) != 0;
		}

		public void SetFlag(PlayerDataStatusFlags flag, Boolean value = true)
		{
			if (value)
			{
				flags |= flag;
			}
			else
			{
				flags &= ~flag;
			}
		}

		public static String DefaultName { get { return Environment.UserName; } }
		public static String PlayerPrefsName
		{
			get
			{
				String name = null;
				if (UnityEngine.PlayerPrefs.HasKey("PlayerName"))
				{
					name = UnityEngine.PlayerPrefs.GetString("PlayerName");
				}
				// Falls back to the OS user name when the stored name is absent or empty.
				if (String.IsNullOrEmpty(name))
				{
					name = DefaultName;
					XDebug.Log("Pulled name [{0}] from environment", name);
				}
				return name;
			}
		}

		// Load player data from platform dependant storage
		public static PlayerSaveData Load(String name)
		{
			// A leading MobPrefix marks a mob: "-Name" looks up mob "Name", and an unknown mob
			// returns null.
			if (name.Length > 0 && name[0] == PlayerSaveData.MobPrefix)
			{
				String mobName = name.Substring(1);
				MobData mobData = WorldDatabase.Instance.GetMob(mobName);
				if (mobData == null)
				{
					return null;
				}
				return LoadMob(mobData);
			}
			else
			{
				return LoadLocal(name);
			}
		}
		public static PlayerSaveData LoadLast()
		{
			var saveName = PlayerPrefsName;
			return Load(saveName);
			
		}

		/// <summary>
		/// Normalizes a loaded or default save. Mob-specific data comes first, then deck and
		/// selection guarantees, then missing containers and default unlocks.
		/// </summary>
		private void PostLoadInitialize()
		{
			if (this.isMob)
			{
				for (int i = 0; i < this.decks.Count; i++)
				{
					var deck = this.decks[i];
					if (deck.Dbid == DBID.Invalid)
					{
						// Mob decks without an id get a Deck-class DBID numbered by their list
						// position.
						deck.Dbid = DBID.Generate(DBID.Class.Deck, this.decks.IndexOf(deck));
					}
				}

				MobData mobData = WorldDatabase.Instance.GetMob(this.name);
				if (XDebug.Verify(mobData != null))
				{
					// Portrait, level and deck names always come from the mob's world data,
					// overriding what its deck file held.
					this.portrait = mobData.portrait;
					this.Level = mobData.Level;

					if (this.decks.Count > 0 && !String.IsNullOrEmpty(mobData.deck1))
					{
						this.decks[0].Name = mobData.deck1;
						this.decks[0].CheckDefaultEquippedPlayerModifiers();
					}
					if (this.decks.Count > 1 && !String.IsNullOrEmpty(mobData.deck2))
					{
						this.decks[1].Name = mobData.deck2;
						this.decks[1].CheckDefaultEquippedPlayerModifiers();
					}
					if (this.decks.Count > 2 && !String.IsNullOrEmpty(mobData.deck3))
					{
						this.decks[2].Name = mobData.deck3;
						this.decks[2].CheckDefaultEquippedPlayerModifiers();
					}
				}
			}
			else
			{
				// Default-unlocked relics are added on every load, so additions to that default
				// list also reach existing saves.
				foreach (GUID guid in CardDatabase.Instance.Relics.GetDefaultUnlocked())
				{
					this.playerModifiersUnlocked.Add(guid);
				}
			}

			if (this.decks.Count == 0)
			{
				// CurrentDeckData needs at least one deck; SaveDeck appends this new deck and
				// selects it.
				Deck deck = CreateDeck("DefaultDeckName");
				if (XDebug.Verify(deck != null))
				{
					SaveDeck(deck);
				}
			}
			else
			{
				foreach (Deck deck in decks)
				{
					deck.CheckDefaultEquippedPlayerModifiers();
				}
			}


			if (this.currentDeck >= this.decks.Count)
			{
				this.currentDeck = 0;
			}

			if (this.Inventory == null)
			{
				this.Inventory = new Inventory();
			}

			if (this.Level == 0)
			{
				this.Level = 1;
			}

			if (this.Ranking == null)
			{
				this.Ranking = null;
			}

			if (this.Hints == null)
			{
				this.Hints = new SHints();
			}

			// A portrait with no framing in ArtDatabase is reset to GUID.Invalid.
			if (!ArtDatabase.Instance.ContainsFraming(this.portrait))
			{
				portrait = GUID.Invalid;
			}

			// Default-unlocked portraits and cardbacks are added on each load; the HashSets ignore
			// ones already present.
			var portraits = WorldDatabase.Instance.GetPlayerPortraits();
			foreach (var portraitData in portraits)
			{
				if (portraitData.DefaultUnlocked)
				{
					this.UnlockedPlayerPortraits.Add(portraitData.Portrait);
				}
			}

			var cardbacks = WorldDatabase.Instance.GetCardbacks();
			foreach (var cardback in cardbacks)
			{
				if (cardback.DefaultUnlocked)
				{
					UnlockedCardbacks.Add(cardback.Guid);
				}
			}
		}

		private static PlayerSaveData LoadLocal(String playerName, Boolean buildDefaultOnError = true)
		{
			PlayerSaveData saveData = null;
			String saveKey = getSaveKey(playerName);
			String saveJson = null;
			if (UnityEngine.PlayerPrefs.HasKey(saveKey))
			{
				saveJson = UnityEngine.PlayerPrefs.GetString(saveKey);
			}
			if (!String.IsNullOrEmpty(saveJson))
			{
				XDebug.Log("Load player [{0}] save: {1}", playerName, saveJson);

				String remark;
				// On a parse failure the remark is logged and the save is treated as missing.
				if (Json.Parse(saveJson, out saveData, out remark, Json.OptionFlags.PerformVersioning))
				{
					saveData.name = playerName;
				}
				else
				{
					XDebug.LogError("Error parsing player save: " + remark);
					saveData = null;
				}
			}
			if (saveData == null && buildDefaultOnError)
			{
				XDebug.Log("Missing savefile, loading default player. Savefile:{0};", saveKey);
				// The default clone is saved at once, so the next load reads it from PlayerPrefs.
				saveData = CloneFromDefaultPlayer(playerName);
				saveData.SaveLocal();
			}
			// Runs after the default fallback, so parsed and cloned saves get the same
			// normalization before deck ids are checked.
			saveData.PostLoadInitialize();
			saveData.fixDeckDbids();
			saveData.isDefaultPlayer = false;
			return saveData;
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		/// <summary>
		/// Repairs a deserialized save by creating null containers and replacing an unframed
		/// portrait with the global default. Each in-progress flag is cleared when the saved game
		/// is missing or has a different match type. A story game also loses its flag when its
		/// mission is hidden.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			foreach (var deck in decks)
			{
				XList.GetAndCreateIfNull(ref deck.PlayerModifiers);
			}

			if (collection == null)
			{
				collection = new CardList();
			}

			if (playerModifiersUnlocked == null && !isMob)
			{
				playerModifiersUnlocked = new HashSet<GUID>();
			}

			if (!ArtDatabase.Instance.ContainsFraming(this.portrait))
			{
				portrait = Globals.DefaultPlayerPortrait;
			}

			if (Missions == null && !isMob)
			{
				Missions = new MissionState();
			}

			if (GauntletState == null && !isMob)
			{
				GauntletState = new GauntletState();
			}

			if (GetFlag(PlayerDataStatusFlags.StoryGameInProgress))
			{
				if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Story)
				{
					SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
				}
				else if (SavedGameState != null && WorldDatabase.Instance.IsMissionHidden(SavedGameState.GameSetup.MissionGuid))
				{
					SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
				}
			}

			if (GetFlag(PlayerDataStatusFlags.BrawlGameInProgress))
			{
				if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Brawl)
				{
					SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
				}
			}

			if (GetFlag(PlayerDataStatusFlags.PracticeGameInProgress))
			{
				if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Practice)
				{
					SetFlag(PlayerDataStatusFlags.PracticeGameInProgress, false);
				}
			}

			if (GetFlag(PlayerDataStatusFlags.TrialsInProgress))
			{
				if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Trials)
				{
					SetFlag(PlayerDataStatusFlags.TrialsInProgress, false);
				}
			}

			if (GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
			{
				if (SavedPuzzleState == null || SavedPuzzleState.GameSetup == null || SavedPuzzleState.GameSetup.MatchType != MatchType.Puzzle)
				{
					SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
				}
			}

			// GetFlag on the combined mask is true if either flag is set. A saved game is
			// therefore kept only for story or brawl, and any other saved state is dropped
			// together with its history.
			if (SavedGameState != null && !GetFlag(PlayerDataStatusFlags.StoryGameInProgress | PlayerDataStatusFlags.BrawlGameInProgress))
			{
				SavedGameState = null;
				SavedGameHistory = null;
			}

			if (SavedPuzzleState != null && !GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
			{
				SavedPuzzleState = null;
			}
		}

		public void fixDeckDbids()
		{
			// Gives each deck whose DBID is not of class Deck a new Deck id above the highest
			// existing one. Example: Deck-class incrementors 3 and 5 make maxId 6, and the
			// pre-increment gives the first other deck 7.
			Int32 maxId = 0;
			foreach (var deck in decks)
			{
				if (deck.Dbid.GetClass() == DBID.Class.Deck)
				{
					var inc = (int)deck.Dbid.GetIncrementor();
					if (inc >= maxId)
					{
						maxId = inc + 1;
					}
				}
			}
			foreach (var deck in decks)
			{
				if (deck.Dbid.GetClass() != DBID.Class.Deck)
				{
					deck.Dbid = DBID.Generate(DBID.Class.Deck, ++maxId);
				}
			}
		}
		public void SaveLocal()
		{
			String saveKey = getSaveKey(name);
			// Uses the same write options as the in-code default player; loading reads it back
			// with versioning.
			String saveJson = Json.Write(this, OptionFlags.WriteEnumsAsStrings | OptionFlags.DoNotMask | OptionFlags.WriteVersion | OptionFlags.Persistence);
			UnityEngine.PlayerPrefs.SetString(saveKey, saveJson);
		}

		private static PlayerSaveData buildDefaultInCodePlayer()
		{
			PlayerSaveData data = new PlayerSaveData();
			// The fallback player owns one copy of a single fixed card, and its only deck holds
			// that card.
			data.collection.SetCardCount((GUID)423771288673588760ul, 1u, false);

			var deck = new Deck();
			deck.Name = Localization.Get("DefaultDeckName");
			deck.SetCardCount((GUID)423771288673588760ul, 1u);

			data.decks.Add(deck);
			data.CurrentDeck = 0;

			String saveJson = Json.Write(data, OptionFlags.WriteEnumsAsStrings | OptionFlags.DoNotMask | OptionFlags.WriteVersion | OptionFlags.Persistence);
			// The built data is also written as DefaultPlayer.json under the writable game-data
			// path.
			FileSystem.WriteAllTextRobust(FileSystem.PathCombine(FileSystem.WriteableGameDataJsonPath, "DefaultPlayer.json"), saveJson);
			return data;
			
		}
		public static PlayerSaveData LoadDefaultPlayer(Boolean allowSave = false)
		{
			PlayerSaveData data = null;
			UnityEngine.TextAsset textAsset = UnityEngine.Resources.Load(FileSystem.PathCombine(FileSystem.GameDataResourcePath, "DefaultPlayer")) as UnityEngine.TextAsset;
			// A missing asset leaves data null, and a parse failure sets it to null; both cases
			// fall through to the in-code player.
			if (textAsset != null && !Json.Parse(textAsset.text, out data, OptionFlags.PerformVersioning))
			{
				data = null;
			}
			if (!XDebug.Verify(data != null, "Unable to load DefaultPlayer.json - building default from code."))
			{
				data = buildDefaultInCodePlayer();
			}
			data.name = "DefaultPlayer";
			data.PersistentBonus = 10800;
			// isDefaultPlayer follows allowSave, while CloneFromDefaultPlayer and LoadLocal set it
			// to false.
			data.isDefaultPlayer = allowSave;
			data.PostLoadInitialize();
			return data;
		}
		private static PlayerSaveData CloneFromDefaultPlayer(String playerName)
		{
			PlayerSaveData data = LoadDefaultPlayer();
			data.isDefaultPlayer = false;
			data.name = playerName;
			return data;
		}

		private static void initMobDeck(MobData mobData, PlayerSaveData data, int index, string deckName)
		{
			// A non-empty deck name renames the deck at that index. When the index is past the
			// end, a deck with DBID index + 1 is added only for editor-only mobs; otherwise
			// nothing is added.
			if (!String.IsNullOrEmpty(deckName))
			{
				if (data.decks.Count <= index)
				{
					if (mobData.editorOnly)
					{
						data.decks.Add(new Deck(new DBID((UInt64)index + 1), deckName, GUID.Invalid));
					}
				}
				else
				{
					data.decks[index].Name = deckName;
				}
			}
		}
		public static PlayerSaveData LoadMob(MobData mobData)
		{
			// Mob data comes from the resource MobDecks/<mob name>. Failure logs a warning, noting
			// development-only mobs, and returns null.
			PlayerSaveData data = Json.FromJsonResouceFile<PlayerSaveData>("MobDecks/" + mobData.name, false, OptionFlags.PerformVersioning);
			if (data == null)
			{
				if (!mobData.IsEnabledInRelease)
				{
					XDebug.LogWarning("Failed to load mob " + mobData.name + ". It's set to development only.");
				}
				else
				{
					XDebug.LogWarning("Failed to load mob " + mobData.name + ".");
				}
				return null;
			}
			data.name = mobData.name;
			data.isMob = true;
			if (data.decks == null)
			{
				data.decks = new List<Deck>();
			}
			initMobDeck(mobData, data, 0, mobData.deck1);
			initMobDeck(mobData, data, 1, mobData.deck2);
			initMobDeck(mobData, data, 2, mobData.deck3);

			// Mobs always start with an empty collection, whatever the file held.
			data.collection = new CardList();
			data.PostLoadInitialize();
			return data;
		}

		public void Save(Boolean saveMob)
		{
			String localName = name;
			// Mobs are never written to PlayerPrefs, but the PlayerName key is updated in both
			// cases.
			if (!isMob)
			{
				SaveLocal();
			}
			UnityEngine.PlayerPrefs.SetString("PlayerName", localName);
		}

		//DBID of the deck currently equipped by this player.
		public Boolean SetEquippedDeck(DBID deckId)
		{
			var index = this.decks.FindIndex((ii) => ii.Dbid == deckId);
			// Returns false when no deck has that id or it is already the equipped one.
			if (index >= 0 && index < decks.Count && currentDeck != index)
			{
				currentDeck = index;
				return true;
			}
			return false;
		}

		private DBID getNewDeckId()
		{
			// Returns the smallest positive incrementor not used by any deck, whatever the DBID
			// class. Example: decks using 1, 2 and 4 get 3.
			var listOfValues = new HashSet<UInt64>();
			foreach (var deck in decks)
			{
				if (deck != null)
				{
					listOfValues.Add(deck.Dbid.GetIncrementor());
				}
			}
			for (UInt64 i = 1; i < Int32.MaxValue; ++i)
			{
				if (!listOfValues.Contains(i))
				{
					return DBID.Generate(DBID.Class.Deck, (int)i);
				}
			}
			XDebug.LogError("Unable to get new deck id");
			return DBID.Generate(DBID.Class.Deck);
		}

		public Deck CreateDeck(String name)
		{
			Deck deck = new Deck { Name = name, Dbid = getNewDeckId() };
			deck.CheckDefaultEquippedPlayerModifiers();
			return deck;
		}

		public Int32 SaveDeck(Deck deck)
		{
			if (!XDebug.Verify(deck != null))
			{
				return -1;
			}

			// A Dbid matching no listed deck means a new deck: its Dbid is replaced, and it is
			// appended and selected. A match replaces that entry in place. Either way the selected
			// index is returned.
			Int32 idx = decks.FindIndex((ii) => ii.Dbid == deck.Dbid);
			if (idx < 0)
			{
				deck.Dbid = getNewDeckId();
				decks.Add(deck);
				CurrentDeck = decks.Count - 1;
			}
			else
			{
				decks[idx] = deck;
				CurrentDeck = idx;
			}
			return CurrentDeck;
		}

		public Int32 CopyDeck(Int32 index, String name)
		{
			if (!XDebug.Verify(index >= 0 && index < decks.Count))
			{
				return -1;
			}
			// The copy gets a fresh id, is inserted right after its source and becomes the
			// selected deck.
			var newDeck = decks[index].Clone(getNewDeckId());

			++index;
			decks.Insert(index, newDeck);
			CurrentDeck = index;
			return CurrentDeck;
		}

		public Boolean DeleteDeck(DBID deckId)
		{
			Int32 index = decks.FindIndex((ii) => ii.Dbid == deckId);
			if (!XDebug.Verify(index >= 0))
			{
				return false;
			}
			decks.RemoveAt(index);
			// Removing a deck at or before the selection moves the selection down one, clamped to
			// the remaining range. Example: with selection 2, deleting index 0 gives 1, still the
			// same deck. Deleting index 2 selects index 1. Deleting index 3 leaves the selection
			// at 2.
			if (index <= currentDeck)
			{
				if (decks.Count > 0)
				{
					currentDeck = XMath.Clamp(currentDeck - 1, 0, decks.Count - 1);
				}
				else
				{
					currentDeck = 0;
				}
			}
			// Deletion is saved immediately, whereas the other deck edits leave saving to the
			// caller.
			SaveLocal();
			return true;
		}

		public Deck GetDeck(String name)
		{
			// Returns the first deck with that name, or null if none matches.
			foreach (var deck in decks)
			{
				if (deck.Name == name)
				{
					return deck;
				}
			}
			return null;
		}

		public Deck GetDeck(DBID dbid)
		{
			return decks.Find((ii) => ii.Dbid == dbid);
		}
	}
}
