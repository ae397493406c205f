/*
 * Keeps a per-account list of recent matches, capped at 100, plus a non-serialized GameId
 * dictionary that is rebuilt from the list on demand. An entry is live while Result is
 * int.MinValue. EnterGame adds a live entry when a game starts, and RecordResult fills in the
 * outcome when it ends, creating the entry if none exists. Adding an entry first drops live
 * entries of the same match type and then the oldest entry when the list is full. Result ends up
 * as the RP reward value, or as plus or minus WinLoseMagic, or 0.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
    public abstract class BaseMatchEntry {
        /// <summary>
        /// Result stored for a win or loss when the player's rewards carry no RP entry.
        /// </summary>
        public const int WinLoseMagic = 10000;

        public DBID GameId;
        public Player[] Players;
        public int Result;
        public DateTime Time;

        /// <summary>
        /// Leaves Result at 0, so an entry built this way does not count as live.
        /// </summary>
        protected BaseMatchEntry() {}

        protected BaseMatchEntry(DBID gameId) {
            GameId = gameId;
            // int.MinValue marks a match that has no result yet; IsLive tests exactly this value.
            Result = int.MinValue;
        }

        public Boolean IsLive {
            get { return Result == int.MinValue; }
        }

        public struct Player {
            public DBID Id;
            public GUID Pic;
            public String Name;
            public int RP;

            /// <summary>
            /// In Gauntlet matches RP holds the negated level, so level 5 is stored as RP -5. For a
            /// mob with a valid mobGuid, Pic holds the mob GUID and Name is null.
            /// </summary>
            public Player(MatchType matchType, DBID id, GUID mobGuid, GUID pic, String name, int rp, int level) {
                if (matchType == MatchType.Gauntlet) {
                    rp = -level;
                }

                Id = id;
                if (id.IsMob && mobGuid != GUID.Invalid) {
                    Pic = mobGuid;
                    Name = null;
                }
                else {
                    Pic = pic;
                    Name = name;
                }
                RP = rp;
            }

            public Boolean IsMob {
                get { return Id.IsMob; }
            }

            /// <summary>
            /// For mobs Pic is looked up as a mob to get its portrait; if the mob is unknown, or
            /// the player is not a mob, Pic itself is returned.
            /// </summary>
            public GUID Portrait {
                get {
                    if (IsMob) {
                        MobData mobData = MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
                        if (mobData != null) {
                            return mobData.portrait;
                        }
                    }
                    return Pic;
                }
            }
        }
    }

    public class RnkMatchEntry : BaseMatchEntry {
        private RnkMatchEntry() {}
        public RnkMatchEntry(DBID gameId) : base(gameId) {}
    }

    public class MatchEntry : BaseMatchEntry {
        public MatchType MatchType;

        private MatchEntry() {}

        public MatchEntry(DBID gameId, MatchType matchType) : base(gameId) {
            MatchType = matchType;
        }
    }

    public class MatchHistory : ISequencedPersistenceData, IJsonSerializeReceiver, IEnumerable<MatchEntry> {
        /// <summary>
        /// Exposed to the persistence layer through the explicit ISequencedPersistenceData property
        /// below.
        /// </summary>
        public long PersistenceSequenceNumber;
        public DBID AccountId;
        public List<MatchEntry> Matches;

        private const Int32 MaxSize = 100;
        /// <summary>
        /// Not serialized, so it is null after loading until buildLookup or addNew creates it.
        /// </summary>
        [NonSerialized] private Dictionary<DBID, MatchEntry> lookup;

        Int64 ISequencedPersistenceData.PersistenceSequenceNumber {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }

        /// <summary>
        /// Returns null rather than throwing when the list is missing or the index is out of range.
        /// </summary>
        public MatchEntry this[int ii] {
            get {
                if (Matches == null || !Matches.IsValidIdx(ii)) {
                    return null;
                }
                return Matches[ii];
            }
        }

        public int Count {
            get {
                if (Matches == null) {
                    return 0;
                }
                return Matches.Count;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public IEnumerator<MatchEntry> GetEnumerator() {
            if (Matches == null) {
                return IEnumerableExtensions.GetEmpty<MatchEntry>();
            }
            return Matches.GetEnumerator();
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags) {}
        public void OnAfterJsonDeserialize(Json.OptionFlags flags) {}

        private MatchHistory() {}

        public MatchHistory(DBID accountId) {
            AccountId = accountId;
        }

        /// <summary>
        /// Returns false for puzzle matches and for players missing from the setup. When resume is
        /// true and an entry for this game already exists, its start time is carried into the
        /// replacement entry.
        /// </summary>
        public Boolean EnterGame(GameSetup gameSetup, DBID accountId, Boolean resume = false) {
            var matchType = gameSetup.MatchType;
            if (matchType == MatchType.Puzzle) {
                return false;
            }

            var playerSetup = gameSetup.GetPlayer(accountId);
            if (!XDebug.Verify(playerSetup != null)) {
                return false;
            }

            // Must run before lookup is read, because lookup is not persisted; it stays null when
            // the list is empty.
            buildLookup();

            DateTime startTime = DateTime.MinValue;
            MatchEntry entry = null;
            if (resume && lookup != null) {
                if (lookup.TryGetValue(gameSetup.id, out entry)) {
                    startTime = entry.Time;
                }
            }

            // The old entry is removed first because addNew uses Dictionary.Add, which throws on a
            // GameId that is already present.
            remove(gameSetup.id);

            // The match type comes from this player's setup, not from gameSetup.
            entry = new MatchEntry(gameSetup.id, playerSetup.MatchType);
            entry.Players = new BaseMatchEntry.Player[gameSetup.players.Count];
            for (int iPlayer = 0; iPlayer < gameSetup.players.Count; iPlayer++) {
                var player = gameSetup.players[iPlayer];
                entry.Players[iPlayer] = new BaseMatchEntry.Player(player.MatchType, player.id, player.mobGuid, player.portrait, player.name, player.RP, player.Level);
            }
            entry.Time = (startTime != DateTime.MinValue) ? startTime : DateTime.UtcNow;
            entry.Result = int.MinValue;
            addNew(entry);
            return true;
        }

        /// <summary>
        /// Entries missing from the history, for example games never entered, are created here from
        /// the result's players. An RP reward overwrites Result. Otherwise a still-live entry gets
        /// 10000 for a win, -10000 for a loss, or 0, and an entry that already has a result keeps
        /// it. Time becomes the moment the result is recorded.
        /// </summary>
        public Boolean RecordResult(GameResult gameResult, GameResultPlayer player) {
            var matchType = gameResult.MatchType;
            if (matchType == MatchType.Puzzle) {
                return false;
            }

            buildLookup();

            if (lookup == null) {
                lookup = new Dictionary<DBID, MatchEntry>();
            }

            MatchEntry entry = null;
            if (!lookup.TryGetValue(gameResult.GameId, out entry)) {
                entry = new MatchEntry(gameResult.GameId, gameResult.MatchType);
                entry.Players = new BaseMatchEntry.Player[gameResult.Players.Count];
                for (int iPlayer = 0; iPlayer < gameResult.Players.Count; iPlayer++) {
                    var epResult = gameResult.Players[iPlayer];
                    entry.Players[iPlayer] = new BaseMatchEntry.Player(epResult.MatchType, epResult.AccountId, epResult.MobGuid, epResult.Portrait, epResult.Name, epResult.RP, epResult.Level);
                }
                addNew(entry);
            }

            if (XDebug.Verify(gameResult.Players != null && player != null)) {
                if (player.Rewards != null && player.Rewards.rewards != null) {
                    var rpReward = player.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                    if (rpReward != null) {
                        entry.Result = rpReward.value.iValue;
                    }
                }

                if (entry.Result == int.MinValue) {
                    entry.Result = player.IsWinner ? BaseMatchEntry.WinLoseMagic : (player.IsLoser ? -BaseMatchEntry.WinLoseMagic : 0);
                }
            }

            entry.Time = DateTime.UtcNow;

            return true;
        }

        private void addNew(MatchEntry matchEntry) {
            if (Matches == null) {
                Matches = new List<MatchEntry>();
            }

            if (lookup == null) {
                lookup = new Dictionary<DBID, MatchEntry>();
            }

            // Bit n stands for MatchType value n, so only live entries of the new entry's match
            // type are dropped.
            Prune(1u << (int)matchEntry.MatchType);

            // The list is in insertion order, so index 0 is the oldest entry; at 100 entries one
            // is removed before the new one is added.
            if (Matches.Count >= MaxSize) {
                removeAt(0);
            }

            Matches.Add(matchEntry);
            lookup.Add(matchEntry.GameId, matchEntry);
        }

        /// <summary>
        /// Works on a copy and sorts newest first; entries with DateTime.MinValue count as the
        /// current time and so sort to the top. Returns null when there is no list.
        /// </summary>
        public List<MatchEntry> GetSortedByTime() {
            if (Matches != null) {
                var ret = new List<MatchEntry>(Matches);
                ret.Sort((a, b) => {
                    DateTime ta = (a.Time != DateTime.MinValue) ? a.Time : DateTime.UtcNow;
                    DateTime tb = (b.Time != DateTime.MinValue) ? b.Time : DateTime.UtcNow;
                    return -ta.CompareTo(tb);
                });
                return ret;
            }
            return null;
        }

        public void Prune(uint matchTypes) {
            if (Matches == null) {
                return;
            }

            // Walks backwards so that removals do not shift entries not yet visited.
            for (int ii = Matches.Count - 1; ii >= 0; --ii) {
                if (Matches[ii].IsLive && (matchTypes & (1 << (int)Matches[ii].MatchType)) != 0) {
                    removeAt(ii); // Any MatchEntry still marked as live is actually defunct since we started something new.
                }
            }
        }

        /// <summary>
        /// Removes the GameId from lookup as well, keeping the two collections in step.
        /// </summary>
        private void removeAt(int index) {
            if (XDebug.Verify(Matches.Count > index)) {
                if (lookup != null) {
                    lookup.Remove(Matches[index].GameId);
                }
                Matches.RemoveAt(index);
            }
        }

        /// <summary>
        /// Acts only when lookup knows the id, and it removes the last list entry with that GameId.
        /// </summary>
        private void remove(DBID gameId) {
            if (lookup != null && lookup.ContainsKey(gameId)) {
                if (XDebug.Verify(Matches != null)) {
                    int found = Matches.FindLastIndex(ii => ii.GameId == gameId);
                    if (XDebug.Verify(found >= 0)) {
                        Matches.RemoveAt(found);
                    }
                }
                lookup.Remove(gameId);
            }
        }

        /// <summary>
        /// Runs only when lookup is null and the list has entries. It walks from the newest entry
        /// back and keeps the newest live entry and the newest entry for each GameId, removing
        /// older duplicates from Matches itself. Example: [A live, B live, C] keeps C and B, and
        /// removes A as a second live entry.
        /// </summary>
        private void buildLookup() {
            Boolean haveLive = false;
            if (lookup == null && Matches != null && Matches.Count > 0) {
                lookup = new Dictionary<DBID, MatchEntry>();

                for (int ii = Matches.Count - 1; ii >= 0; --ii) {
                    MatchEntry matchEntry = Matches[ii];

                    if (matchEntry.IsLive && haveLive) {
                        // duplicate
                        Matches.RemoveAt(ii);
                    }
                    else if (lookup.ContainsKey(matchEntry.GameId)) {
                        // duplicate
                        Matches.RemoveAt(ii);
                    }
                    else {
                        lookup.Add(matchEntry.GameId, matchEntry);

                        if (matchEntry.IsLive) {
                            haveLive = true;
                        }
                    }
                }
            }
        }
    }
}
