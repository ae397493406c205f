using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	[System.Serializable]
	public class TagsDatabase {
		[System.NonSerialized][OmitFromChecksum] const string filename = "TagsDb";
		[System.NonSerialized][OmitFromChecksum] public uint checksum;

		/// <summary>
		/// The checksum covers only serialized data; fields marked OmitFromChecksum are left out.
		/// </summary>
		void PostSerialize() {
			checksum = Util.CRC32.AddObject(this);
			XDebug.Log("{0} count: {1}   crc: {2:x}",
				filename, Tags.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static TagsDatabase LoadFromResource(WorldDatabase wdb) {
			var data = Util.Json.FromJsonResouceFile<TagsDatabase>(filename, true, Util.Json.OptionFlags.PerformVersioning);
			data.PostSerialize();
			return data;
		}

		//-----------------------
		// DATA
		//-----------------------
		public Dictionary<string, int> Tags = new Dictionary<string, int>();
	}

	[System.Serializable]
	public class PuzzleData {
		public GUID guid;		// The guid we get when using a ctrl-alt-click on a puzzle match in my lobby
		public int index;		// A unique id that can be manually assigned.
		public int group;		// Some puzzles should be grouped under the same icon, and for now we simply show the 1st rank puzzle.
		public int subindex;	// One issue with groups is that the same id may not be specified in the same group twice.  This is the solution.
		public int cue;			// This is a special id that isn't apparent from the game state.  It is used to point to a different visual presentation tied with the same puzzle.
		public GUID art;		// The GUID of the Art we will show in for this puzzle effect
		public string name;
		public string guide;
		public Rewards Rewards;
		[System.NonSerialized] public SGame sgame;
	}

	[System.Serializable]
	public class PuzzleDatabase {
		public List<PuzzleData> Data;
		public Dictionary<int, int> Rules;		// A dictionary that maps some puzzle index to a different index.  This one should win (map), if both exist in the same list.
		[System.NonSerialized][OmitFromChecksum] const string filename = "PuzzleDb";
		[System.NonSerialized][OmitFromChecksum] public uint checksum;
		[System.NonSerialized][OmitFromChecksum] public Dictionary<GUID, PuzzleData> byguid;

		void PostSerialize() {
			checksum = Util.CRC32.AddObject(this);
			XDebug.Log("PuzzleDb entries: {0}   crc: {1:x}",
				Data.Count, checksum);
			// Dictionary.Add throws on a duplicate guid, so each puzzle guid must be unique in the
			// file. The index is rebuilt after the checksum is taken and is excluded from it.
			byguid = new Dictionary<GUID, PuzzleData>();
			foreach (var pd in Data) {
				byguid.Add(pd.guid, pd);
			}
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static PuzzleDatabase LoadFromResource(WorldDatabase wdb) {
			var data = Util.Json.FromJsonResouceFile<PuzzleDatabase>(filename, true, Util.Json.OptionFlags.PerformVersioning);
			data.PostSerialize();
			return data;
		}
	}

	public class WorldDatabase : Util.MTSingleton<WorldDatabase>, Util.ISingleton {
		//-----------------------
		// DATA
		//-----------------------
		public PlayerLevelDatabase playerleveldb = null;
		public PlayerMaatDatabase playermaatdb = null;
		public MobDatabase mobdb;
		public GauntletMobDatabase gauntletmobdb;
		public GauntletDatabase gauntletdb;
		public ArenaDatabase arenadb;
		public GauntletLevelDatabase gauntletleveldb = null;
		public MissionDatabase missiondb;
		public AreaDatabase areadb;
		public NodeDatabase nodedb;	
		public PlayerPortraitDatabase playerportraitdb;
		public CardbackDatabase cardbackdb;
		public RarityDatabase raritydb;
		public StoryDatabase storydb;
		public SeasonDatabase seasondb;
		public PreconDecksDatabase precondb;
		public TagsDatabase tagsdb;
		public PuzzleDatabase puzzledb ;
		
		//-----------------------
		// Singleton Interface
		//-----------------------
		public Util.ISingleton Init() {
			return loadFromResource();
		}

		static bool isLoadingFromResource = false;

		/// <summary>
		/// The flag is set on the first call and never cleared, so only the first call builds a
		/// database. Later calls fail the check and return null.
		/// </summary>
		public static WorldDatabase loadFromResource() {
			WorldDatabase wdb = null;
			if (XDebug.Verify(!isLoadingFromResource)) {
				isLoadingFromResource = true;
				wdb = new WorldDatabase();
				// Originally, all World Database databases loaded off of resources
				wdb.playerportraitdb = PlayerPortraitDatabase.LoadFromResource(wdb);
				wdb.playerleveldb = PlayerLevelDatabase.LoadFromResource(wdb);
				wdb.playermaatdb = PlayerMaatDatabase.LoadFromResource(wdb);
				wdb.areadb = AreaDatabase.LoadFromResource(wdb);
				wdb.nodedb = NodeDatabase.LoadFromResource(wdb);
				wdb.mobdb = MobDatabase.LoadFromResource(wdb);
				wdb.gauntletmobdb = GauntletMobDatabase.LoadFromResource(wdb);
				wdb.gauntletdb = GauntletDatabase.LoadFromResource(wdb);
				wdb.gauntletleveldb = GauntletLevelDatabase.LoadFromResource(wdb);
				wdb.arenadb = ArenaDatabase.LoadFromResource(wdb);
				wdb.cardbackdb = CardbackDatabase.LoadFromResource(wdb);
				wdb.missiondb = MissionDatabase.LoadFromResource(wdb);
				wdb.raritydb = RarityDatabase.LoadFromResource(wdb);
				wdb.storydb = StoryDatabase.LoadFromResource(wdb);
				wdb.seasondb = SeasonDatabase.LoadFromResource(wdb);
				wdb.tagsdb = TagsDatabase.LoadFromResource(wdb);
				wdb.precondb = PreconDecksDatabase.LoadFromResource(wdb);
				wdb.puzzledb = BrisaTec.Ccg.PuzzleDatabase.LoadFromResource(wdb);
				// Cross-table linking runs only after every table is loaded, because
				// gauntletdb.PostProcess receives the whole WorldDatabase.
				wdb.PostSerialize();
			}
			return wdb;
		}

		public static void Backup(string filename, object obj, uint checksum) {
		}

		public void PostSerialize() {
			if (XDebug.Verify(missiondb != null)) {
				missiondb.PostProcess();
			}

			if (XDebug.Verify(gauntletdb != null)) {
				gauntletdb.PostProcess(this);
			}

			if (XDebug.Verify(storydb != null)) {
				storydb.PostProcess();
			}
			
		} //end PostSerialize

		public RarityData GetRarityData(CardRarity rarity) {
			return raritydb.Get(rarity);
		}

		public AreaData GetArea(GUID guid) {
			return areadb.Get(guid);
		}

		// Used only by the universe map auto-login
		public AreaData GetArea(string name) {
			return areadb.Get(name);
		}

		public List<MissionData> Missions {
			get {
				if (!XDebug.Verify(missiondb != null))
					return null;
				return missiondb.inorder;
			}
		}

		public List<ChapterData> Chapters {
			get {
				if (!XDebug.Verify(missiondb != null))
					return null;
				return missiondb.chapters;
			}
		}

		public MobData GetMob(string name) {
			return mobdb.Get(name);
		}

		public MobData GetMob(GUID guid) {
			return mobdb.Get(guid);
		}

		public MobData TryGetMob(GUID guid) {
			return mobdb.TryGet(guid);
		}

		public GauntletMobDatabase GetGauntletMobs() {
			return gauntletmobdb;
		}

		public GauntletData GetGauntletData(int level, int stage) {
			return gauntletdb.GetStage(level, stage);
		}

		public GauntletLevelData GetGauntletLevelData(int level) {
			return gauntletdb.GetLevel(level);
		}

		public GUID GetArenaRewards(int wins) {
			return arenadb.GetRewards(wins);
		}

		public PlayerLevelData GetPlayerLevelData(int level) {
			if (!XDebug.Verify(playerleveldb != null))
				return null;
			return playerleveldb.Get(level);
		}

		/// <summary>
		/// Both outputs start at 0, so any failed lookup yields 0 of 0. Below the top level the
		/// result is relative to the current level's threshold: with thresholds 100 and 250 and 180
		/// xp, it gives 80 of 150. At the top level both values are the span from the previous
		/// level, so the bar always reads full.
		/// </summary>
		public void GetPlayerLevelProgress(int level, int currentXp, out int currentLevelXp, out int maxLevelXp) {
			currentLevelXp = maxLevelXp = 0;
			var PlayerLevelForPlayerXP = WorldDatabase.Instance.GetPlayerLevelData(level);
			if (XDebug.Verify(PlayerLevelForPlayerXP != null)) {
				if (level < WorldDatabase.Instance.MaxPlayerLevel) {
					var NextLevelForPlayer = WorldDatabase.Instance.GetPlayerLevelData(level + 1);
					if (XDebug.Verify(NextLevelForPlayer != null)) {
						maxLevelXp = NextLevelForPlayer.Experience - PlayerLevelForPlayerXP.Experience;
						currentLevelXp = currentXp - PlayerLevelForPlayerXP.Experience;
					}
				}
				else {
					var PrevLevelForPlayer = WorldDatabase.Instance.GetPlayerLevelData(level - 1);
					if (XDebug.Verify(PrevLevelForPlayer != null)) {
						maxLevelXp = PlayerLevelForPlayerXP.Experience - PrevLevelForPlayer.Experience;
						currentLevelXp = PlayerLevelForPlayerXP.Experience - PrevLevelForPlayer.Experience;
					}
				}
			}
		}

		public PlayerMaatData GetPlayerMaatData(int index) {
			if (!XDebug.Verify(playermaatdb != null))
				return null;
			return playermaatdb.Get(index);
		}

		public int GetPlayerMaatIndex(int maat) {
			if (!XDebug.Verify(playermaatdb != null))
				return 0;
			return playermaatdb.GetIndex(maat);
		}

		public PlayerPortraitDatabase GetPlayerPortraits() {
			return playerportraitdb;
		}

		public PlayerPortraitData GetPlayerPortrait(GUID guid) {
			if (!XDebug.Verify(playerportraitdb != null))
				return null;
			return playerportraitdb.Get(guid);
		}

		public CardbackDatabase GetCardbacks() {
			return cardbackdb;
		}

		public bool TryGetCardback(GUID guid, out CardbackData cardbackData) {
			if (!XDebug.Verify(cardbackdb != null)) {
				cardbackData = null;
				return false;
			}
			return cardbackdb.ByGuid.TryGetValue(guid, out cardbackData);
		}

		/// <summary>
		/// Returns null when the guid is not a known card back.
		/// </summary>
		public CardbackData GetCardback(GUID guid) {
			CardbackData result;
			TryGetCardback(guid, out result);
			return result;
		}

		public MissionData GetMission(GUID guid) {
			if (!XDebug.Verify(missiondb != null))
				return null;
			return missiondb.Get(guid);
		}

		/// <summary>
		/// A guid with no mission data counts as hidden.
		/// </summary>
		public bool IsMissionHidden(GUID guid) {
			var missiondata = GetMission(guid);
			return (missiondata == null || missiondata.Hide);
		}

		public int MaxPlayerLevel {
			get {
				if (!XDebug.Verify(playerleveldb != null))
					return 0;
				// Levels are counted from the table size, so the highest level number equals the
				// number of entries.
				return playerleveldb.data.Count;
			}
		}

		public int MaxPlayerExperience {
			get {
				if (!XDebug.Verify(playerleveldb != null && playerleveldb.data != null && playerleveldb.data.Count > 0))
					return 0;
				return playerleveldb.data[playerleveldb.data.Count - 1].Experience;
			}
		}

		/// <summary>
		/// Clamps xpgain in place so the caller sees what was really granted. Negative gains become
		/// 0, and gains beyond MaxPlayerExperience are cut. With a level table of 0, 100, 250 and a
		/// player at level 1 with 90 xp gaining 200, the gain becomes 160 and the player ends at
		/// level 3 with 250 xp.
		/// </summary>
		public bool AddXpAndCheckPlayerLevel(ref int level, ref int experience, ref int xpgain, Rewards rewards = null,
			int ip = 0) {
			// Let's automatically reduce our gain so we don't go over the max experience, but we must handle overflows from level to level.
			int capxpgain = Util.XMath.Max(Instance.MaxPlayerExperience - experience, 0);
			xpgain = Util.XMath.Clamp(xpgain, 0, capxpgain);

			// So we add regardless of whether we go over.
			experience += xpgain;

			// Then we cap the experience, even if we have to lose a bit from the level to do so.
			bool levelup = false;
			// Several levels can be gained in one call. The loop stops at the first level whose
			// Experience is above the new total, or if a level entry is missing.
			while (level < MaxPlayerLevel) {
				var nextlevel = playerleveldb.Get(level + 1);

				// If for some reason we don't find this level on the db, let's break.
				if (!XDebug.Verify(nextlevel != null) || experience < nextlevel.Experience) {
					break;
				}

				// "100 < 100" => Just got to the next level
				levelup = true;

				++level;
			}

			// After all that, it's also possible that we've just reached our maximum level.  Let's cap the experience here.
			if (level == MaxPlayerLevel) {
				// At the top level, experience is pinned to that level's own threshold, so it
				// never sits above MaxPlayerExperience.
				var nextlevel = playerleveldb.Get(level);

				if (XDebug.Verify(nextlevel != null)) {
					experience = nextlevel.Experience;
				}
			}

			return levelup;
		}

		public int MaxMaatIndex {
			get {
				if (!XDebug.Verify(playermaatdb != null))
					return 0;
				// Gives -1 when the table is empty.
				return playermaatdb.data.Count - 1;
			}
		}

		public int MaxMaat {
			get {
				if (!XDebug.Verify(playermaatdb != null && playermaatdb.data != null && playermaatdb.data.Count > 0))
					return 0;
				return playermaatdb.data[playermaatdb.data.Count - 1].Maat;
			}
		}

		/// <summary>
		/// Clamps delta in place so maat stays between 0 and MaxMaat. With maat 30 and delta -50,
		/// delta becomes -30 and maat ends at 0. If maat already exceeds MaxMaat, any positive
		/// delta becomes 0. The return value is always false.
		/// </summary>
		public bool AddAndCheckMaat(ref int maat, ref int delta) {
			var maxGain = Util.XMath.Max(Instance.MaxMaat - maat, 0);
			var maxLoss = (-maat);
			if (delta > maxGain) {
				delta = maxGain;
			}
			else if (delta < maxLoss) {
				delta = maxLoss;
			}

			maat += delta;
			return false;
		}

		public SeasonData GetSeasonData(int index) {
			return seasondb.Get(index);
		}

		public SeasonData GetSeasonData(DBID dbid) {
			return seasondb.GetByDbid(dbid);
		}

		public SeasonData GetSeasonData() {
			return seasondb.GetCurrent();
		}

		public static PuzzleDatabase PuzzleDatabase { get { return WorldDatabase.Instance.puzzledb; } }

		/// <summary>
		/// The argument is a position in Data, not the PuzzleData.index field. Out-of-range values
		/// return null.
		/// </summary>
		public static PuzzleData GetPuzzleData(int index) {
			var db = PuzzleDatabase;
			if (!XDebug.Verify(db != null && db.Data != null && index >= 0 && index < db.Data.Count)) {
				return null;
			}
			return db.Data[index];
		}

		/// <summary>
		/// Returns null for an unknown guid instead of throwing.
		/// </summary>
		public static PuzzleData GetPuzzleData(GUID guid) {
			var db = PuzzleDatabase;
			if (!XDebug.Verify(db != null && db.byguid != null)) {
				return null;
			}
			PuzzleData result;
			db.byguid.TryGetValue(guid, out result);
			return result;
		}

		public static void ReorderDisplayTags(List<string> taglist) {
			if (XDebug.Verify(taglist != null 
				&& WorldDatabase.IsInstantiated
				&& WorldDatabase.Instance.tagsdb != null
				&& WorldDatabase.Instance.tagsdb.Tags != null
			)) {
				var tags = WorldDatabase.Instance.tagsdb.Tags;
				// Tags missing from the table rank as int.MaxValue, so they sort after every
				// listed tag. List.Sort is not stable, so tags with equal rank may end in any
				// order.
				taglist.Sort((string a, string b) => {
					int ai = int.MaxValue, bi = int.MaxValue;
					if (!tags.TryGetValue(a, out ai)) ai = int.MaxValue;
					if (!tags.TryGetValue(b, out bi)) bi = int.MaxValue;
					return ai.CompareTo(bi);
				});
			}
		}
	}//end WorldDatabase class
}//end BrisaTec.Ccg namespace
