/*
 * Season, league and per-player ranking data. SeasonInfo maps each rank tier to its league digests
 * and packs league ids into a DBID: tier in 4 bits at bit 60, season index in 12 bits at bit 48,
 * league index in the low 16 bits. LeagueInfo keeps a ladder sorted by RP, highest first, and up
 * to 200 recent matches, newest first. It mirrors both in id lookups that are rebuilt after JSON
 * deserialization. Match results update RP, win/loss/tie counts and streaks on the ladder. Ranking
 * holds a player's per-season records with the newest at Data[0], and derives tier, level and
 * display text from RP and the current season index.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	using BrisaTec;
	using BrisaTec.Util;
	using static BrisaTec.Util.Json;

	using UnityEngine;

	[Serializable]
	public class SeasonInfo : ISequencedPersistenceData
	{
		public long PersistenceSequenceNumber;

		public int Index;
		public DBID Dbid;
		public string Name;
		public string Welcome;
		public DateTime Start;
		public DateTime End;
		public Dictionary<RankTier, TierInfo> Tiers;

		[NonSerialized] public uint SequenceId;

		private const int LEAGUE_DBID_TIER_BITS = 4;
		private const int LEAGUE_DBID_TIER_SHIFT = 60;
		private const int LEAGUE_DBID_SEASON_BITS = 12;
		private const int LEAGUE_DBID_SEASON_SHIFT = 48;
		private const ulong LEAGUE_DBID_INDEX_MASK = 0xFFFFul;

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return PersistenceSequenceNumber; }
			set { PersistenceSequenceNumber = value; }
		}

		private SeasonInfo() { }
		public SeasonInfo(int index, DBID dbid, DateTime start, DateTime end)
		{
			Index = index;
			Dbid = dbid;
			Start = start;
			End = end;
		}
		/// <summary>
		/// Localization key "Season" plus the index padded to three digits; e.g. Index 7 gives
		/// "Season007".
		/// </summary>
		public string GetSeasonName(string locale)
		{
			var key = string.Format("Season{0:000}", Index);
			return Localization.Get(locale, key);
		}
		public string GetSeasonWelcome(string locale)
		{
			var key = string.Format("Season{0:000}Welcome", Index);
			return Localization.Get(locale, key);
		}
		public static string GetLeagueName(string locale, RankTier tier, int index)
		{
			// The key is "League", then the tier letter from SeasonDatabase.GetTierCode, then the
			// index padded to three digits; e.g. Gold with index 4 gives "LeagueG004".
			var key = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
			return Localization.Get(locale, key);
		}
		public static bool CanLeagueBeCreated(RankTier tier, int index)
		{
			var key = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
			// A league index is usable only when its localization key exists.
			return Localization.TryGet(key) != null;
		}

		public void Init()
		{
			// The season index must fit the 12-bit field, so it must be below 4096, and the tiers
			// must fit the 4-bit field.
			XDebug.Verify(Index < 1 << LEAGUE_DBID_SEASON_BITS);
			XDebug.Verify(1 << LEAGUE_DBID_TIER_BITS >= (int)RankTier.Last - 1);
			PostLoadFixup();
		}
		/// <summary>
		/// Makes sure every tier from Bronze up to but not including Last has a TierInfo with a
		/// league dictionary holding at least league 0. Returns true when anything was added, so
		/// the caller knows the data changed. Index must already be set, because the generated
		/// league ids embed it.
		/// </summary>
		public bool PostLoadFixup()
		{
			var hasChanges = false;

			if(Tiers == null)
			{
				Tiers = new Dictionary<RankTier, TierInfo>();
				hasChanges = true;
			}
			for(var i = RankTier.Bronze; i < RankTier.Last; ++i)
			{
				TierInfo trInfo;
				if(!Tiers.ContainsKey(i))
				{
					Tiers.Add(i, new TierInfo());
					hasChanges = true;
				}

				trInfo = Tiers[i];
				if(trInfo.Leagues == null)
				{
					trInfo.Leagues = new Dictionary<DBID, LeagueDigest>();
					hasChanges = true;
				}

				if(trInfo.Leagues.Count <= 0)
				{
					var leagueInfo = new LeagueDigest(0, GenerateLeagueDbid(i, 0));
					trInfo.Leagues.Add(leagueInfo.Dbid, leagueInfo);
					hasChanges = true;
				}
			}

			return hasChanges;
		}

		public static bool IsValidLeagueDbid(DBID id, int season, RankTier tier, int index)
		{
			if(GetSeasonFromLeagueDbid(id) != season) return false;
			if(GetTierFromLeagueDbid(id) != tier) return false;
			if(GetIndexFromLeagueDbid(id) != index) return false;
			return true;
		}
		public DBID GenerateLeagueDbid(RankTier tier, int leagueIndex)
		{
			// Example: tier value 2, season Index 3 and league 5 give (2 << 60) | (3 << 48) | 5.
			// Values wider than their fields are masked, so a league index of 65536 wraps to 0.
			return new DBID(0
				| (((ulong)tier & ((1ul << LEAGUE_DBID_TIER_BITS) - 1)) << LEAGUE_DBID_TIER_SHIFT)
				| (((ulong)Index & ((1ul << LEAGUE_DBID_SEASON_BITS) - 1)) << LEAGUE_DBID_SEASON_SHIFT)
				| (((ulong)leagueIndex) & LEAGUE_DBID_INDEX_MASK)
				);
		}
		public static RankTier GetTierFromLeagueDbid(DBID id)
		{
			return (RankTier)((id.value >> LEAGUE_DBID_TIER_SHIFT) & ((1ul << LEAGUE_DBID_TIER_BITS) - 1));
		}
		public static Int32 GetSeasonFromLeagueDbid(DBID id)
		{
			return (Int32)((id.value >> LEAGUE_DBID_SEASON_SHIFT) & ((1ul << LEAGUE_DBID_SEASON_BITS) - 1));
		}
		public static Int32 GetIndexFromLeagueDbid(DBID id)
		{
			return (Int32)(id.value & LEAGUE_DBID_INDEX_MASK);
		}

		/// <summary>
		/// The copy holds new TierInfo and LeagueDigest objects with only index and dbid copied, so
		/// every digest Count is 0. Names are localized when locale is given and null otherwise.
		/// Null league entries are skipped.
		/// </summary>
		public SeasonInfo Clone(string locale)
		{
			var seasonInfo = new SeasonInfo(Index, Dbid, Start, End)
			{
				Name = locale == null ? null : GetSeasonName(locale),
				Welcome = locale == null ? null : GetSeasonWelcome(locale),
				Start = Start,
				End = End,
			};

			if(Tiers != null)
			{
				seasonInfo.Tiers = new Dictionary<RankTier, TierInfo>();
				foreach(var currTierPair in Tiers)
				{
					var tierInfo = new TierInfo();

					if(currTierPair.Value.Leagues != null)
					{
						foreach(var currLeaguePair in currTierPair.Value.Leagues)
						{
							if(currLeaguePair.Value != null)
							{
								var leagueInfo = new LeagueDigest(currLeaguePair.Value.Index, currLeaguePair.Value.Dbid);
								leagueInfo.Name = locale == null ? null : GetLeagueName(locale, currTierPair.Key, leagueInfo.Index);
								tierInfo.Leagues.Add(currLeaguePair.Key, leagueInfo);
							}
						}
					}

					seasonInfo.Tiers.Add(currTierPair.Key, tierInfo);
				}
			}

			return seasonInfo;
		}
		public TierInfo GetTier(RankTier tier)
		{
			if(!XDebug.Verify(Tiers != null)) return null;

			TierInfo tierInfo;
			if(!XDebug.Verify(Tiers.TryGetValue(tier, out tierInfo) && tierInfo != null)) return null;

			return tierInfo;
		}
		public LeagueDigest GetLeague(RankTier tier, DBID leagueId)
		{
			var tierInfo = GetTier(tier);
			if(tierInfo == null || tierInfo.Leagues == null) return null;

			LeagueDigest leagueInfo;
			if(!XDebug.Verify(tierInfo.Leagues.TryGetValue(leagueId, out leagueInfo))) return null;
			return leagueInfo;
		}
		/// <summary>
		/// Searches every tier for the id. When found, tier is set to that tier; when not found,
		/// tier is left as RankTier.None.
		/// </summary>
		public LeagueDigest GetLeague(DBID leagueId, out RankTier tier)
		{
			tier = RankTier.None;

			if(!XDebug.Verify(Tiers != null)) return null;

			foreach(var curr in Tiers)
			{
				LeagueDigest leagueInfo;
				if(curr.Value != null && curr.Value.Leagues != null && curr.Value.Leagues.TryGetValue(leagueId, out leagueInfo) && leagueInfo != null)
				{
					tier = curr.Key;
					return leagueInfo;
				}
			}

			return null;
		}
		public DBID GetFirstLeagueId(RankTier tier)
		{
			if(!XDebug.Verify(Tiers != null)) return DBID.Invalid;

			TierInfo tierInfo;
			if(!XDebug.Verify(Tiers.TryGetValue(tier, out tierInfo) && tierInfo != null)) return DBID.Invalid;

			if(!XDebug.Verify(tierInfo.Leagues != null && tierInfo.Leagues.Count > 0)) return DBID.Invalid;
			// Returns the first non-null league in the dictionary's enumeration order.
			foreach(var curr in tierInfo.Leagues)
			{
				if(XDebug.Verify(curr.Value != null)) return curr.Key;
			}

			return DBID.Invalid;
		}

		public class TierInfo
		{
			public Dictionary<DBID, LeagueDigest> Leagues = new Dictionary<DBID, LeagueDigest>();
		}
		public class LeagueDigest
		{
			public Int32 Index;
			public DBID Dbid;

			public string Name;
			/// <summary>
			/// Not copied by Clone and never set elsewhere in this file.
			/// </summary>
			public Int32 Count;

			private LeagueDigest() { }
			public LeagueDigest(Int32 index, DBID dbid)
			{
				Index = index;
				Dbid = dbid;
			}
		}
	}

	[Serializable]
	public class LeagueInfo : ISequencedPersistenceData, IJsonSerializeReceiver
	{
		//-------------------------------------------------------------------------
		public long PersistenceSequenceNumber;

		//-------------------------------------------------------------------------
		public RankTier Tier;
		public int Index;
		public DBID Dbid;
		public DBID Season;
		/// <summary>
		/// Time of the last updatePrev snapshot; it starts at DateTime.MinValue, so the first
		/// UpdateMatch always takes one.
		/// </summary>
		[DoNotTransmit] public DateTime PrevTime;
		[NonSerialized] public string Name;

		public List<LadderEntry> Ladder;
		/// <summary>
		/// Not serialized; rebuilt by OnAfterJsonDeserialize and kept in step by Add.
		/// FindLadderEntry returns null until one of those has run.
		/// </summary>
		[NonSerialized] Dictionary<DBID, LadderEntry> ladderLookup;

		public List<RnkMatchEntry> Matches;
		[NonSerialized] Dictionary<DBID, RnkMatchEntry> matchLookup;

		public void OnBeforeJsonSerialize(OptionFlags flags) { }
		/// <summary>
		/// Rebuilds both lookups from the serialized lists. A duplicate Id or GameId makes
		/// Dictionary.Add throw.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			this.ladderLookup = new Dictionary<DBID, LadderEntry>();
			if(Ladder != null)
			{
				foreach(var curr in Ladder) ladderLookup.Add(curr.Id, curr);
			}

			this.matchLookup = new Dictionary<DBID, RnkMatchEntry>();
			if(Matches != null)
			{
				foreach(var curr in Matches) matchLookup.Add(curr.GameId, curr);
			}
		}

		//-------------------------------------------------------------------------
		private LeagueInfo() { }
		public LeagueInfo(RankTier tier, Int32 index, DBID dbid)
		{
			Tier = tier;
			Index = index;
			Dbid = dbid;

			Ladder = new List<LadderEntry>();
			Matches = new List<RnkMatchEntry>();
			PrevTime = DateTime.MinValue;
		}

		//-------------------------------------------------------------------------
		void prepareLadderLookup()
		{
			if(this.ladderLookup == null) this.ladderLookup = new Dictionary<DBID, LadderEntry>();
		}
		void prepareMatchLookup()
		{
			if(this.matchLookup == null) this.matchLookup = new Dictionary<DBID, RnkMatchEntry>();
		}

		//-------------------------------------------------------------------------
		#region ISequencedPersistenceData

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return PersistenceSequenceNumber; }
			set { PersistenceSequenceNumber = value; }
		}

		#endregion

		//-------------------------------------------------------------------------
		// returns the inserted entry's index.
		public int Add(LadderEntry entry)
		{
			XList.GetAndCreateIfNull(ref Ladder);

			// The comparer never reports equality and treats entries whose RP is at least the new
			// RP as coming first. This keeps the ladder in descending RP order, with the new entry
			// placed after any ties. The result is complemented to get the insertion position.
			var newEntryIndex = Algorithm.BinarySearch(Ladder, entry.RP, (key, ii) => key <= ii.RP ? 1 : -1);
			newEntryIndex = ~newEntryIndex;
			if(XDebug.Verify(newEntryIndex >= 0 && newEntryIndex <= Ladder.Count))
			{
				XDebug.Log("Inserting {0}[{1}] at index {2} in league: {3}[{4}]", entry.Name, entry.Id, newEntryIndex, Name, Dbid);

				Ladder.Insert(newEntryIndex, entry);

				prepareLadderLookup();
				// The entry's Id must not already be in the ladder, or Dictionary.Add throws.
				this.ladderLookup.Add(entry.Id, entry);
			}
			return newEntryIndex;
		}

		public void AddMatch(ILog Log, RnkMatchEntry match, DateTime time)
		{
			if(!XDebug.Verify(match != null)) return;

			if(Matches == null) Matches = new List<RnkMatchEntry>();
			prepareMatchLookup();

			// Caps the history at 200 entries by dropping the oldest, the last one, before the new
			// match goes in front.
			if(Matches.Count >= 200)
			{
				var toBeRemoved = Matches[Matches.Count - 1];
				Matches.RemoveAt(Matches.Count - 1);
				matchLookup.Remove(toBeRemoved.GameId);
			}

			Matches.Insert(0, match);
			// GameId must be unique within the kept history, or Dictionary.Add throws.
			matchLookup.Add(match.GameId, match);

			// update leaderboard info from match entry
			if(XDebug.Verify(Ladder != null))
			{
				// this code intends to reflect in ladder possible change in player's name or pic
				foreach(var curr in match.Players)
				{
					if(curr.IsMob) continue;
					var ladderEntry = FindLadderEntry(curr.Id);
					if(ladderEntry != null)
					{
						ladderEntry.Pic = curr.Pic;
						ladderEntry.Name = curr.Name;
						// Last only moves forward, so an older match arriving late does not roll
						// it back.
						if(ladderEntry.Last < time) ladderEntry.Last = time;
					}
				}
			}
		}
		public LadderEntry FindLadderEntry(DBID id)
		{
			if(!XDebug.Verify(ladderLookup != null)) return null;

			LadderEntry ladderEntry;
			ladderLookup.TryGetValue(id, out ladderEntry);
			return ladderEntry;
		}
		public RnkMatchEntry FindMatchEntry(DBID gameId)
		{
			if(!XDebug.Verify(matchLookup != null)) return null;

			RnkMatchEntry matchEntry;
			matchLookup.TryGetValue(gameId, out matchEntry);
			return matchEntry;
		}

		/// <summary>
		/// Applies a finished Versus result to a live match entry and to both players' ladder
		/// entries. Returns false when the result is invalid, the match is unknown, or the match is
		/// no longer live. match.Players[0] is treated as p1; a one-player match has no p2.
		/// </summary>
		public bool UpdateMatch(ILog Log, GameResult gameResult, DateTime time)
		{
			if(!Log.Verify(gameResult != null && gameResult.MatchType == MatchType.Versus && gameResult.Players != null && gameResult.Players.Count > 0)) return false;

			var match = FindMatchEntry(gameResult.GameId);
			if(match == null) return false;

			// don't mark if this match is no longer in progress
			if(!match.IsLive) return false;

			var p1 = gameResult.Players.Find((ii) => ii.AccountId == match.Players[0].Id);
			if(!XDebug.Verify(p1 != null)) return false;

			var p2 = match.Players.Length == 1 ? null : gameResult.Players.Find((ii) => ii.AccountId == match.Players[1].Id);
			var p1info = FindLadderEntry(p1.AccountId);
			var p2info = p2 != null ? FindLadderEntry(p2.AccountId) : null;

			var p1rpdelta = 0;
			var p1newrp = 0;
			if(p1.Rewards != null && p1.Rewards.rewards != null)
			{
				var rpReward = p1.Rewards.rewards.Find((ii) => ii.type == Rewards.Type.RP);
				if(rpReward != null)
				{
					// For the RP reward, iValue is read as the RP change and jValue as the new RP
					// total.
					p1rpdelta = rpReward.value.iValue;
					p1newrp = rpReward.value.jValue;
				}
			}

			var p2rpdelta = 0;
			var p2newrp = 0;
			if(p2 != null && p2.Rewards != null && p2.Rewards.rewards != null)
			{
				var rpReward = p2.Rewards.rewards.Find((ii) => ii.type == Rewards.Type.RP);
				if(rpReward != null)
				{
					p2rpdelta = rpReward.value.iValue;
					p2newrp = rpReward.value.jValue;
				}
			}

			// Result is stored from p1's side: p1's RP change, else p2's change negated, else
			// +10000 or -10000 for a p1 win or loss with no RP change. On a tie with no RP change
			// it keeps its previous value.
			if(p1rpdelta != 0) match.Result = p1rpdelta;
			else if(p2rpdelta != 0) match.Result = -p2rpdelta;
			else if(p1.IsWinner) match.Result = 10000;
			else if(p1.IsLoser) match.Result = -10000;
			match.Time = time;

			var changed = updateLadderEntry(p1info, p1, p1rpdelta, p1newrp, time);
			changed |= updateLadderEntry(p2info, p2, p2rpdelta, p2newrp, time);

			if(changed)
			{
				// An insertion sort suits here because only up to two entries moved, so the ladder
				// is nearly sorted; it returns the ladder to highest RP first.
				Algorithm.InsertionSort(Ladder, (a, b) => a.RP < b.RP ? 1 : a.RP > b.RP ? -1 : 0);
			}

			if((time - this.PrevTime).TotalHours >= 24.0) updatePrev(time);

			return true;
		}
		void updatePrev(DateTime time)
		{
			// Prev holds two 16-bit snapshots of RP/10. The older one moves to the high half and
			// any older still is shifted out. Example: RP 12345 stores 1234 in the low half, and
			// after the next snapshot that 1234 is in the high half, read back by PrevRP as 12340.
			foreach(var curr in Ladder)
			{
				curr.Prev <<= 16;
				curr.Prev |= XMath.Clamp((uint)(XMath.Max(curr.RP, 0)) / 10u, 0u, 65535u) & 65535u;
			}
			PrevTime = time;
		}
		/// <summary>
		/// Returns true whenever both the entry and the player exist, even if only Last changed.
		/// </summary>
		bool updateLadderEntry(LadderEntry ladderEntry, GameResultPlayer player, int rpdelta, int newrp, DateTime time)
		{
			if(ladderEntry == null || player == null) return false;

			if(rpdelta != 0)
			{
				ladderEntry.RP = newrp;
				ladderEntry.Peak = XMath.Max(ladderEntry.Peak, newrp);
			}
			// Win, loss and tie counts and the streak only change for Ranked results; RP changes
			// only when the delta is non-zero.
			if(player.MatchType == MatchType.Ranked)
			{
				if(player.IsWinner)
				{
					++ladderEntry.W;
					// S is a signed streak: positive for consecutive wins and negative for
					// consecutive losses. A win after S = -3 gives 1, and a tie leaves it
					// unchanged.
					ladderEntry.S = ladderEntry.S > 0 ? ladderEntry.S + 1 : 1;
				}
				else if(player.IsLoser)
				{
					++ladderEntry.L;
					ladderEntry.S = ladderEntry.S < 0 ? ladderEntry.S - 1 : -1;
				}
				else ++ladderEntry.T;
			}
			ladderEntry.Last = time;

			return true;
		}

		//-------------------------------------------------------------------------
		#region Types

		public class LadderEntry
		{
			public DBID Id;
			public GUID Pic;
			public string Name;
			public int RP;
			public int Peak;
			public int W, L, T;
			public int S;
			public uint Prev;
			public DateTime Last;

			private LadderEntry() { }
			public LadderEntry(DBID accountId, GUID pic, string name, int rp)
			{
				Id = accountId;
				Pic = pic;
				Name = name;
				RP = rp;
				Peak = rp;
				Prev = 0;
				Last = DateTime.UtcNow;
			}

			/// <summary>
			/// Returns the high 16-bit snapshot times 10, which is the snapshot taken before the
			/// most recent one.
			/// </summary>
			public int PrevRP { get { return (int)(Prev >> 16) * 10; } }
		}

		#endregion
	}

	[Serializable]
	public class Ranking
	{
		/// <summary>
		/// Per-season records with the most recent at index 0; JoinLeague inserts new seasons at
		/// the front.
		/// </summary>
		public List<Node> Data;
		public int MMR;

		public Ranking Clone()
		{
			var clone = new Ranking();

			if(Data != null)
			{
				clone.Data = new List<Node>(Data.Count);
				foreach(var curr in Data) clone.Data.Add(new Node(curr));
			}

			clone.MMR = MMR;

			return clone;
		}

		/// <summary>
		/// A ranking counts only when its newest record belongs to currentSeason; negative season
		/// indices never match.
		/// </summary>
		public bool HasRanking(int currentSeason)
		{
			if(Data == null || Data.Count <= 0 || currentSeason < 0) return false;
			return Data[0].Season == currentSeason;
		}
		public static bool HasRanking(Ranking ranking, int currentSeason)
		{
			return ranking != null && ranking.HasRanking(currentSeason);
		}

		public void GetLatestInfo(out Int32 seasonIndex, out DBID leagueId, out Int32 rp)
		{
			if(Data == null || Data.Count == 0)
			{
				seasonIndex = -1;
				leagueId = DBID.Invalid;
				rp = 0;
			}
			else
			{
				seasonIndex = Data[0].Season;
				leagueId = Data[0].League;
				rp = Data[0].RP;
			}
		}
		public int GetLatestRP { get { return Data == null || Data.Count == 0 ? 0 : Data[0].RP; } }

		public static RankTier GetRankTierFromRP(int rp)
		{
			// Each 10000 RP is one tier above the first ranked tier, clamped to 1..Last-1; e.g.
			// 25000 gives 3. Negative RP truncates to 0 and clamps to 1.
			return (RankTier)(XMath.Clamp((rp / 10000) + 1, 1, (int)RankTier.Last - 1));
		}
		public static Int32 GetRankLevelFromRP(int rp)
		{
			// The level is the thousands digit within the tier plus one; e.g. 25400 gives 6, and
			// 39999 gives 10.
			rp = XMath.Clamp(rp, 0, 39999);
			return XMath.Clamp((rp % 10000) / 1000 + 1, 1, 10);
		}
		public static RankTier ConvertMmrToRankTier(int mmr)
		{
			// Index 0 of the threshold table is skipped. The result is the first tier whose
			// threshold exceeds mmr, and Mythril when none does.
			for(var i = 1; i < Globals.MmrToRankTier.Length; ++i)
			{
				if(mmr < Globals.MmrToRankTier[i])
				{
					return (RankTier)i;
				}
			}
			return RankTier.Mythril;
		}
		/// <summary>
		/// Same level formula as GetRankLevelFromRP, but returns 0 with no current-season record or
		/// with negative RP, and 10 from 40000 RP upward.
		/// </summary>
		public int GetRankLevel(int currentSeason)
		{
			if(!HasRanking(currentSeason)) return 0;
			var rp = Data[0].RP;
			if(rp < 0) return 0;
			if(rp >= 40000) return 10;
			return XMath.Clamp((rp % 10000) / 1000 + 1, 1, 10);
		}

		public static String GetTierName(RankTier tier)
		{
			return Localization.Get(string.Format("RankedTier{0}", (int)tier));
		}
		public RankTier GetRankTier(int currentSeason)
		{
			if(!HasRanking(currentSeason)) return RankTier.None;
			return GetRankTierFromRP(Data[0].RP);
		}
		public static RankTier GetRankTier(Ranking ranking, int currentSeason)
		{
			if(ranking == null) return RankTier.None;
			return ranking.GetRankTier(currentSeason);
		}

		public static string GetRankPointsShort(Ranking ranking, int currentSeason)
		{
			if(ranking == null || !ranking.HasRanking(currentSeason)) return "0";
			// Shows RP modulo 1000 with one decimal place; e.g. RP 25437 gives remainder 437 and
			// the text "43.7".
			var remainder = ranking.Data[0].RP % 1000;
			return string.Format("{0}.{1}",
				remainder / 10,
				remainder % 10
			);
		}
		public static string GetRecordText(Ranking ranking, int currentSeason)
		{
			if(ranking == null || !ranking.HasRanking(currentSeason)) return Localization.Get("norecord");
			return string.Format("{0}-{1}-{2}", ranking.Data[0].W, ranking.Data[0].L, ranking.Data[0].T);
		}

		public static string GetRankCode(RankTier tier, int level)
		{
			return Localization.GetFormatted("RankFmt", new object[]
			{
				Localization.Get(string.Format("RankCode{0}", (int)tier)),
				level,
			});
		}
		/// <summary>
		/// Reads only the first character, matching the letters that SeasonDatabase.GetTierCode
		/// produces.
		/// </summary>
		public static RankTier GetRankTier(string rank)
		{
			if(string.IsNullOrEmpty(rank)) return RankTier.None;
			switch(rank[0])
			{
				case 'B':
					return RankTier.Bronze;
				case 'S':
					return RankTier.Silver;
				case 'G':
					return RankTier.Gold;
				case 'M':
					return RankTier.Mythril;
			}
			return RankTier.None;
		}
		public string GetRankCode(int currentSeason)
		{
			if(!HasRanking(currentSeason)) return "";
			var level = GetRankLevel(currentSeason);
			return GetRankCode(this.GetRankTier(currentSeason), level);
		}

		public static Color GetRankColor(RankTier tier)
		{
			// The color table is indexed by the tier's integer value; white is returned when the
			// table is missing or too short.
			if(!XDebug.Verify(
				GameDatabase.UiData.RankTextColor != null && (int)tier < GameDatabase.UiData.RankTextColor.Length
				)) return Color.white;
			return GameDatabase.UiData.RankTextColor[(int)tier];
		}

		public DBID GetLeague(int currentSeason)
		{
			if(!HasRanking(currentSeason)) return DBID.Invalid;
			return Data[0].League;
		}

		public RankTier GetLeagueTier(int currentSeason)
		{
			var leagueId = GetLeague(currentSeason);
			if(leagueId == DBID.Invalid) return RankTier.None;
			return SeasonInfo.GetTierFromLeagueDbid(leagueId);
		}
		public static RankTier GetLeagueTier(Ranking ranking, int currentSeason)
		{
			if(ranking == null) return RankTier.None;
			return ranking.GetLeagueTier(currentSeason);
		}

		public string GetLeagueName(SeasonInfo seasonInfo, int currentSeason)
		{
			var id = GetLeague(currentSeason);
			// "unranked" is returned when there is no current-season league.
			if(id == DBID.Invalid) return Localization.Get("unranked");

			if(seasonInfo != null)
			{
				if(XDebug.Verify(seasonInfo.Tiers != null))
				{
					foreach(var currSeasonTierInfo in seasonInfo.Tiers)
					{
						SeasonInfo.LeagueDigest leagueInfo;
						if(currSeasonTierInfo.Value != null && currSeasonTierInfo.Value.Leagues != null && currSeasonTierInfo.Value.Leagues.TryGetValue(id, out leagueInfo))
						{
							return leagueInfo.Name;
						}
					}
				}
			}

			// Falls back to the name stored on the newest record, then to "?".
			return (Data != null && Data.Count > 0 && Data[0].LeagueName != null) ? Data[0].LeagueName : "?";
		}

		public void JoinLeague(int seasonIndex, DBID leagueId, string leagueName, int rp)
		{
			if(Data == null) Data = new List<Node>();
			// A new season adds a record in front. Rejoining within the same season replaces
			// Data[0] with a new node that keeps the higher of the old highest RP and the new RP,
			// and starts W, L and T at zero.
			if(Data.Count == 0 || Data[0].Season != seasonIndex)
			{
				// new record
				Data.Insert(0, new Node(seasonIndex, leagueId, rp, rp));
			}
			else
			{
				Data[0] = new Node(seasonIndex, leagueId, rp, Math.Max(Data[0].HighestRP, rp));
			}
			Data[0].LeagueName = leagueName;
		}

		public class Node
		{
			public Int32 Season;
			public DBID League;
			[DoNotTransmit] public string LeagueName;
			public Int32 RP;
			public Int32 HighestRP;
			public Int32 W;
			public Int32 L;
			public Int32 T;

			private Node() { }
			public Node(Int32 season, DBID league, Int32 rp, Int32 highestRP)
			{
				Season = season;
				League = league;
				RP = rp;
				HighestRP = highestRP;
				W = 0;
				L = 0;
				T = 0;
			}

			/// <summary>
			/// Copies every field, including the non-transmitted league name.
			/// </summary>
			public Node(Node other)
			{
				Season = other.Season;
				League = other.League;
				LeagueName = other.LeagueName;
				RP = other.RP;
				HighestRP = other.HighestRP;
				W = other.W;
				L = other.L;
				T = other.T;
			}
		}
	}
}
