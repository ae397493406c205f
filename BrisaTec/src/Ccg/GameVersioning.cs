//link #GameVersioning

using System;
using System.Collections.Generic;

using BrisaTec.Util;
using BrisaTec.Util.Versioner;

using UnityEngine;

using Version = BrisaTec.Util.XVersion;
using Conversion = BrisaTec.Util.XVersion.ConversionFunction;
using ConversionList = System.Collections.Generic.List<BrisaTec.Util.XVersion.ConversionFunction>;

//link #VersioningFunctions
namespace BrisaTec.Ccg {
    /// <summary>
    /// Upgrades a serialized phase-state dictionary across step 8 of the data format, filling in
    /// the game-phase name and the target fields that newer phase states carry.
    /// </summary>
    public static class PhaseStateVersioner {
        /// <summary>
        /// Works in place on data and returns true when data is null or when dataVersion and
        /// targetVersion do not straddle 8. For example, dataVersion 7 with targetVersion 8 runs
        /// the conversion, while dataVersion 8 with targetVersion 30 leaves data untouched.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data, string gamePhase) {
            const int DIVINATION = 8;
            if ( (data != null) && (dataVersion < DIVINATION) && (targetVersion >= DIVINATION) ) {
                // The "$type" entry picks which phase-state layout is being converted; if it is
                // missing or is not a string, the method returns false and changes nothing.
                if ( !data.TryGetValue("$type", out object type) ) { return false; }
                if ( !( type is string typeString ) ) { return false; }

                // The type name is compared ignoring case, so "brisatec.ccg.divinationphasestate"
                // also matches.
                if ( string.Compare(typeString, "BrisaTec.Ccg.DivinationPhaseState", true) == 0 ) {    
                    // A divination state accepts only the phase names "Divination" or
                    // "DivinationAndDraw", compared case-sensitively. TryAdd also fails when
                    // "GamePhase" is already present, so data that already has a phase is rejected
                    // here and the result of XDebug.Verify(false) is returned.
                    if ( ( ( string.Compare(gamePhase, "Divination") != 0 ) && ( string.Compare(gamePhase, "DivinationAndDraw") != 0 ) ) || !data.TryAdd("GamePhase", gamePhase) ) { return XDebug.Verify(false); }
                    if( XDebug.Verify(VersionerUtil.TryGetSubobject<object>(data, "actingPlayerIndex", out object actingPlayerIndex)) ) { data.TryAdd("targetPlayerIndex", actingPlayerIndex); }	// Target player index is by default the acting player index.
                    if( XDebug.Verify(VersionerUtil.TryGetSubobject<object>(data, "actingPlayerIID", out object actingPlayerIID)) ) { data.TryAdd("targetPlayerIID", actingPlayerIID); }		// Target player IID is by default the acting player IID.
                    // Sets "count" to the number of entries in "Candidates". For example, three
                    // candidates give a count of 3. TryAdd keeps any "count" that is already
                    // present.
                    if( XDebug.Verify(VersionerUtil.TryGetSubobject<List<object>>(data, "Candidates", out List<object> candidates)) ) { data.TryAdd("count", candidates.Count); }           // Divination target by default the originals card count. 
                }
                else {
                    // Any type other than the divination state must be the draw-and-shuffle state.
                    // If it is neither, no field is added and the method still returns true.
                    if ( XDebug.Verify(string.Compare(typeString, "BrisaTec.Ccg.DrawCardAndShufflePhaseState", true) == 0) ) {     
                        if ( ( string.Compare(gamePhase, "DrawCardAndShuffle") != 0 ) || !data.TryAdd("GamePhase", gamePhase) ) { return XDebug.Verify(false); }
                    }
                }

                dataVersion = DIVINATION;
            }
            return true;
        }
    }

    /// <summary>
    /// Upgrades a game history by walking its "history" list node by node. One Context is created
    /// per step, so player identifiers cached in a step are shared by every node converted in that
    /// step.
    /// </summary>
    public static class GameHistoryVersioner {
        /// <summary>
        /// The history only has conversion steps at 19 and 26. Below 19, both steps run:
        /// dataVersion 10 with targetVersion 26 converts the list once from 10 and then again from
        /// 19.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int ACTIONINSTId = 19;
            const int CONVERTINGIIDTOSTRING = 26;
            if ( (data != null) ) {
                if ( (dataVersion < ACTIONINSTId) && (targetVersion >= ACTIONINSTId) ) {
                    // A new Context starts with an empty playerIids cache, so the mapping of
                    // player slots to identifiers is rebuilt from the first history nodes seen in
                    // this pass.
                    Context context = new Context();
                    // The caller's targetVersion is passed on rather than 19, so the nodes may
                    // also run their own later steps during this call. The result is not checked
                    // in this step, whereas the step to 26 returns false on failure.
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, targetVersion, data, "history", context.NodeVersioner, false);
                    dataVersion = ACTIONINSTId;
                }

                if ( (dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING) ) {
                    Context context = new Context();
                    if ( !XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, targetVersion, data, "history", context.NodeVersioner, false)) ) { return false; }
                    dataVersion = CONVERTINGIIDTOSTRING;
                }
            }
            return true;
        }

        /// <summary>
        /// Holds the state shared by the node, action and target converters during one pass over a
        /// history list. Its methods are passed as delegates so that they can reach playerIids.
        /// </summary>
        public class Context {
            /// <summary>
            /// Caches the first identifier seen for each player slot 0 to 3, which lets later
            /// targets be checked against it.
            /// </summary>
            public string[] playerIids = new string[4];

            /// <summary>
            /// Converts one history node by resetting its checksums at step 19 and then converting
            /// its "Action" subobject at each step. Returns false only when the action conversion
            /// at step 26 fails.
            /// </summary>
            public bool NodeVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                const int ACTIONINSTId = 19;
                const int CONVERTINGIIDTOSTRING = 26;
                if ( (data != null) ) {
                    if ( (dataVersion < ACTIONINSTId) && (targetVersion >= ACTIONINSTId) ) {
                        // Both checksums are overwritten with 0 whatever their earlier value,
                        // because the converted action no longer matches the stored sums.
                        data["PreChecksum"] = 0;
                        data["PostChecksum"] = 0;
                        VersionerUtil.ConvertSubobject(dataVersion, targetVersion, data, "Action", GameActionVersioner);
                        dataVersion = ACTIONINSTId;
                    }

                    if ( (dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING) ) {
                        if ( !XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, targetVersion, data, "Action", GameActionVersioner)) ) { return false; }
                        dataVersion = CONVERTINGIIDTOSTRING;
                    }
                }
                return true;
            }
            /// <summary>
            /// Converts a node's action by running ActionTargetVersioner over its "actor" and over
            /// each entry of its "targets" list. Every target uses the same playerIids cache.
            /// </summary>
            bool GameActionVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if ( (data != null) ) {
                    const int ACTIONINSTid = 19;
                    const int CONVERTINGIIDTOSTRING = 26;
                    if ( (dataVersion < ACTIONINSTid) && (targetVersion >= ACTIONINSTid) ) {
                        VersionerUtil.ConvertSubobject(dataVersion, targetVersion, data, "actor", ActionTargetVersioner);
                        VersionerUtil.ConvertSubobjectListOptional(dataVersion, targetVersion, data, "targets", ActionTargetVersioner, false);
                        dataVersion = ACTIONINSTid;
                    }

                    if ( (dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING) ) {
                        // The && short-circuits, so if the actor conversion fails, the targets are
                        // not converted and false is returned.
                        if ( !( XDebug.Verify( VersionerUtil.ConvertSubobject(dataVersion, targetVersion, data, "actor", ActionTargetVersioner) ) && 
                                XDebug.Verify( VersionerUtil.ConvertSubobjectListOptional(dataVersion, targetVersion, data, "targets", ActionTargetVersioner, false) ) ) ) { return false; }
                        dataVersion = CONVERTINGIIDTOSTRING;
                    }
                }
                return true;
            }
            /// <summary>
            /// Rewrites player targets at step 19 only. It has no step for 26, so calls made at
            /// that step return true without any change.
            /// </summary>
            bool ActionTargetVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if ( (data != null) ) {
                    const int ACTIONINSTId = 19;
                    if ( (dataVersion < ACTIONINSTId) && (targetVersion >= ACTIONINSTId) ) {
                        // Only entries whose "type" is exactly "Player" and that carry an int
                        // "playerIdx" and a string "iid" are rewritten; all other targets pass
                        // through unchanged.
                        if ( VersionerUtil.TryGetSubobject<string>(data, "type", out var type) && (string.Compare(type, "Player") == 0)
                             && VersionerUtil.TryGetSubobject<int>(data, "playerIdx", out var playerIdx) && VersionerUtil.TryGetSubobject<string>(data, "iid", out var iid) ) {
                            // The slot must be below 4 to fit playerIids. The entry's identifier
                            // must also match the one cached for that slot, unless nothing has
                            // been cached for the slot yet. On a mismatch, the iid is left as it
                            // was.
                            if ( XDebug.Verify( (playerIdx < 4) && 
                                                ( (playerIids[playerIdx] == null) || ( string.Compare(playerIids[playerIdx], iid) == 0 ) ) ) ) {
                                // The new identifier is derived from the slot alone. For example,
                                // playerIdx 2 gives "57" (55 + 2), so every reference to the same
                                // slot ends up with the same string.
                                data["iid"] = (55 + playerIdx).ToString();
                                if ( playerIids[playerIdx] == null ) { playerIids[playerIdx] = iid; }	// We cache the player IIDs as we go thru the history to recreate the right IIDs on version conversion.
                            }
                        }
                        dataVersion = ACTIONINSTId;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Removes the "Rewards" entry from a scenario script when crossing step 19. It does nothing at
    /// other versions and returns true.
    /// </summary>
    public static class ScenarioScriptVersioner {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int DROPSUPPORT7 = 19;
            if ( (data != null) ) {
                if ( (dataVersion < DROPSUPPORT7) && (targetVersion >= DROPSUPPORT7) ) {
                    data.TryDeleteKey("Rewards");
                    dataVersion = DROPSUPPORT7;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Upgrades a game setup by converting each entry of its "players" list at steps 19 and 29.
    /// </summary>
    public static class GameSetupVersioner {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int DROPSUPPORT7 = 19;
            const int DELETEPLAYERRATING = 29;
            if ( (data != null) ) {
                if ( (dataVersion < DROPSUPPORT7) && (targetVersion >= DROPSUPPORT7) ) {
                    // The list conversion is capped at this step's number, not at targetVersion,
                    // so each player entry is carried exactly one step per call. For example,
                    // dataVersion 10 with targetVersion 30 first converts the players from 10 to
                    // 19 and then from 19 to 29.
                    VersionerUtil.ConvertSubobjectList(dataVersion, DROPSUPPORT7, data, "players", convertPlayerSetup, false);
                    dataVersion = DROPSUPPORT7;
                }
                if ( (dataVersion < DELETEPLAYERRATING) && (targetVersion >= DELETEPLAYERRATING) ) {
                    VersionerUtil.ConvertSubobjectList(dataVersion, DELETEPLAYERRATING, data, "players", convertPlayerSetup, false);
                    dataVersion = DELETEPLAYERRATING;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts one player entry. Its step 19 converts the optional "AIData" subobject, and its
        /// step 29 renames the queue-group key.
        /// </summary>
        private static bool convertPlayerSetup(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            if ( (data != null) ) {
                const int DROPSUPPORT6  = 19;
                const int MATCHGROUPID  = 29;
                if ( (dataVersion < DROPSUPPORT6) && (targetVersion >= DROPSUPPORT6) ) {
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, DROPSUPPORT6, data, "AIData", convertAIData);
                    dataVersion = DROPSUPPORT6;
                }
                if ( (dataVersion < MATCHGROUPID) && (targetVersion >= MATCHGROUPID) ) {
                    // When "QueueGroupChallengerId" is present, its value moves to "MatchGroupId";
                    // entries without that key are left as they are.
                    data.RenameOptional("QueueGroupChallengerId", "MatchGroupId");
                    dataVersion = MATCHGROUPID;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes two opponent-scoring weights from AI data at step 19 and leaves all other keys
        /// as they are.
        /// </summary>
        private static bool convertAIData(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            if ( (data != null) ) {
                const int DROPSUPPORT6 = 19;
                if ( (dataVersion < DROPSUPPORT6) && (targetVersion >= DROPSUPPORT6) ) {
                    data.TryDeleteKey("scorePerOpponentCardInHand");
                    data.TryDeleteKey("scorePerOpponentCardInLane");
                    dataVersion = DROPSUPPORT6;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Registers each type's version converter with XVersion in one place, and does so at most once
    /// per process.
    /// </summary>
    public class GameVersioning {
        private static          object   cs_initialized = new object();
        /// <summary>
        /// The flag is volatile so that a thread reading it outside the lock sees true only after
        /// another thread has finished every registration.
        /// </summary>
        private static volatile bool     initialized = false;

        /// <summary>
        /// Double-checked locking: the first check skips the lock once setup is done, and the
        /// second check inside the lock stops two racing first callers from registering twice.
        /// </summary>
        public static void Init() {
            if ( !initialized ) {
                lock ( cs_initialized ) {
                    if ( !initialized ) {
                        Version.RegisterVersioning<PlayerSaveData>(PlayerSaveDataVersioner.Convert);
                        Version.RegisterVersioning<Deck>(DeckVersioner.Convert);
                        Version.RegisterVersioning<DeckList>(DeckListVersioner.Convert);
                        Version.RegisterVersioning<CardList>(CardListVersioner.Convert);
                        Version.RegisterVersioning<CardList.CardInfo>(CardInfoVersioner.Convert);
                        Version.RegisterVersioning<SLibrary>(SLibraryVersioner.Convert);
                        Version.RegisterVersioning<SGame>(SGameVersioner.Convert);
                        Version.RegisterVersioning<GameRecord>(GameRecordVersioner.Convert);
                        Version.RegisterVersioning<GauntletState>(GauntletStateVersioner.Convert);
                        Version.RegisterVersioning<ArenaState>(ArenaStateVersioner.Convert);
                        Version.RegisterVersioning<GameSetup>(GameSetupVersioner.Convert);
                        Version.RegisterVersioning<DbDeckList>(DbDeckListVersioner.Convert);
                        Version.RegisterVersioning<DbDeck>(DbDeckVersioner.Convert);
                        // The flag is set only after all thirteen registrations, so a thread that
                        // exits early never sees a half-filled registry.
                        initialized = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Upgrades gauntlet state through six steps between 13 and 36, converting nested draft, stage,
    /// collection and deck data with their own versioners.
    /// </summary>
    public static class GauntletStateVersioner {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int NEWVERSIONNUMBER = 13;
            const int ADDEDDRAFTMODE = 15;
            const int DISABLEDDRAFTMODE = 16;
            const int REPLACESGGAMEWITHOLDGAME = 19;
            const int CONVERTINGIIDTOSTRING = 26;
            const int DROPCOLLECTCORE = 36;
            if ( (data != null) ) {
                if ( (dataVersion < NEWVERSIONNUMBER) && (targetVersion >= NEWVERSIONNUMBER) ) {
                    // Anything older than step 13 is discarded outright: the dictionary is
                    // emptied, and later steps then work on empty data.
                    data.Clear();
                    dataVersion = NEWVERSIONNUMBER;
                }
                if ( (dataVersion < ADDEDDRAFTMODE) && (targetVersion >= ADDEDDRAFTMODE) ) {
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, ADDEDDRAFTMODE, data, "DraftState", DraftVersioner.Convert);
                    dataVersion = ADDEDDRAFTMODE;
                }
                if ( (dataVersion < DISABLEDDRAFTMODE) && (targetVersion >= DISABLEDDRAFTMODE) ) {
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, DISABLEDDRAFTMODE, data, "Stages", GauntletStageVersioner.Convert, false);
                    dataVersion = DISABLEDDRAFTMODE;
                }
                if ( (dataVersion < REPLACESGGAMEWITHOLDGAME) && (targetVersion >= REPLACESGGAMEWITHOLDGAME) ) {
                    // The collection is converted before the deck, and because of the &&
                    // short-circuit, a failure in the collection returns false without converting
                    // the deck.
                    if ( !( XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, REPLACESGGAMEWITHOLDGAME, data, "Collection", CardListVersioner.Convert)) && 
                            XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, REPLACESGGAMEWITHOLDGAME, data, "Deck", DeckVersioner.Convert)) ) ) { return false; }
                    // The stages list is converted at step 19, but its result is not checked; only
                    // the collection and deck results decide whether this step fails.
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, REPLACESGGAMEWITHOLDGAME, data, "Stages", GauntletStageVersioner.Convert, false);
                    dataVersion = REPLACESGGAMEWITHOLDGAME;
                }
                if ( (dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING) ) {
                    // Here the last argument of the list helper is true, while the other list
                    // conversions in this document pass false. A failure returns false.
                    if ( !XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, CONVERTINGIIDTOSTRING, data, "Stages", GauntletStageVersioner.Convert, true)) ) { return false; }
                    dataVersion = CONVERTINGIIDTOSTRING;
                }
                if ( (dataVersion < DROPCOLLECTCORE) && (targetVersion >= DROPCOLLECTCORE) ) {
                    // At step 36, the "Purple" entry is removed from the gauntlet state itself.
                    data.TryDeleteKey("Purple");
                    dataVersion = DROPCOLLECTCORE;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Upgrades one gauntlet stage by carrying its "GameState" through steps 16, 19 and 26 and its
    /// "GameHistory" through steps 19 and 26. Each nested call is capped at the current step.
    /// </summary>
    public static class GauntletStageVersioner {
        /// <summary>
        /// For example, dataVersion 15 with targetVersion 26 converts GameState three times (15→16,
        /// 16→19, 19→26) and GameHistory twice (16→19, 19→26).
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int ADDGAMEHISTORY = 16;
            const int REPLACESGGAMEWITHOLDGAME = 19;
            const int CONVERTINGIIDTOSTRING = 26;
            if ( (data != null) ) {
                if ( (dataVersion < ADDGAMEHISTORY) && (targetVersion >= ADDGAMEHISTORY) ) {
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, ADDGAMEHISTORY, data, "GameState", SGameVersioner.Convert);
                    dataVersion = ADDGAMEHISTORY;
                }
                if ( (dataVersion < REPLACESGGAMEWITHOLDGAME) && (targetVersion >= REPLACESGGAMEWITHOLDGAME) ) {
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, REPLACESGGAMEWITHOLDGAME, data, "GameState", SGameVersioner.Convert);
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, REPLACESGGAMEWITHOLDGAME, data, "GameHistory", GameHistoryVersioner.Convert);
                    dataVersion = REPLACESGGAMEWITHOLDGAME;
                }
                if ( (dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING) ) {
                    if ( !( XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, CONVERTINGIIDTOSTRING, data, "GameState", SGameVersioner.Convert)) && 
                            XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, CONVERTINGIIDTOSTRING, data, "GameHistory", GameHistoryVersioner.Convert)) ) ) { return false; }
                    dataVersion = CONVERTINGIIDTOSTRING;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Upgrades league info by converting each "Ladder" entry when crossing step 12.
    /// </summary>
    public static class LeagueInfoVersioner {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            const int REMOVEDORGCODE = 12;
            if ((data != null) ) {
                if ((dataVersion < REMOVEDORGCODE) && (targetVersion >= REMOVEDORGCODE)) {
                    // The full targetVersion is passed, so a ladder entry also gets its step 19
                    // removal of "Rank" in this same call. That removal is reached only when the
                    // league data itself is below 12.
                    VersionerUtil.ConvertSubobjectList(dataVersion, targetVersion, data, "Ladder", convertLadderEntry, false);
                    dataVersion = REMOVEDORGCODE;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts one ladder entry. At step 12 it clamps a negative "Prev" to 0, and at step 19
        /// it drops "Rank".
        /// </summary>
        private static bool convertLadderEntry(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            if ( (data != null) ) {
                const int REMOVEDORGCODE = 12;
                const int DROPSUPPORT7 = 19;
                if ( (dataVersion < REMOVEDORGCODE) && (targetVersion >= REMOVEDORGCODE) ) { 
                    // An entry without an int "Prev" returns true at once, which also skips the
                    // step 19 removal of "Rank" for that entry.
                    if ( !VersionerUtil.TryGetSubobject<int>(data, "Prev", out var prev) ) { return true; }
                    // There was a bug in the Ladder creation that set the prev player to -1 after rearranging the first 4 players. This statement might not be necessary in newer games created after the bug was fixed, but we don't know how many are in the wild already.
                    if ( prev < 0 ) { data["Prev"] = 0; }
                    dataVersion = REMOVEDORGCODE;
                }
                if ( (dataVersion < DROPSUPPORT7) && (targetVersion >= DROPSUPPORT7) ) { 
                    data.TryDeleteKey("Rank");
                    dataVersion = DROPSUPPORT7;
                }
            }
            return true;
        }
    }

    public static class PlayerSaveDataVersioner {
        /// <summary>
        /// Upgrades a player's save data in order through every step up to 36. It delegates nested
        /// parts (collection, decks, ranking, gauntlet, arena, saved game, missions) to their own
        /// versioners and deletes retired keys directly. Returns false when a checked nested
        /// conversion fails.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            if ( (data != null) ) {
                const int CARD_COMPLETIONS = 2; /* 0.9.3 Added CardCompletions dict */
                const int POWERLEVELS = 3;      /* 0.14.2 Added PowerLevel to decks */
                const int NEW_P_1 = 4;     /* 1.X.X Added additional data points to support new P1 system*/
                const int REDUCEIDPOOL = 6;     /* 1.3.X Removed unused TutorFlags and playerModifiers */
                const int ADDEDRANKING = 12;    /* 1.4.6 added ranking */
                const int DROPTRICKLE = 18;     /* 1.5.6 Removed Trickle */
                const int DROPSUPPORT6 = 19;    /* 1.5.7 Removed v.14 supports for both server and clients. Final drop of v.13, 18 */
                const int CONVERTINGIIDTOSTRING = 26;   /* 1.5.9 Changed PlayerIID into string type for fitting serialization. basically, string value of PlayerIID is Decimal expression of Int since 1.5.7 */
                const int DROPKA = 27;          // 1.5.10 Removed `Ka` which was serialized into `Purple` - leftover from old card files
                const int ADDEDMISSIONS = 28;   // 1.6.1 Added Daily Missions
                const int DAILYREWARDS = 30;    /* 1.6.3 Rewards are now a single item instead of a concatenated mix. */
                const int NERFREOPENER = 33;    /* 1.6.6 ReOpenerRewards nerfed to 0 so lets remove this now that nothing else is on it */ 
                const int DROPCOLLECTCORE = 36; // 1.6.9 Remove CorePurple
                // Each step runs only when dataVersion is below its number and targetVersion
                // reaches it, and then dataVersion advances. For example, data at 25 with
                // targetVersion 28 runs steps 26, 27 and 28 only.
                if ((dataVersion < CARD_COMPLETIONS) && (targetVersion >= CARD_COMPLETIONS)) {
                    // The collection is required at this step and the decks list is converted
                    // entry by entry. If the collection fails, the decks are not touched and false
                    // is returned.
                    if( !( XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, CARD_COMPLETIONS, data, "collection", CardListVersioner.Convert)) && 
                           XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, CARD_COMPLETIONS, data, "decks", DeckVersioner.Convert, false)) ) ) {return false;}
                    dataVersion = CARD_COMPLETIONS;
                }
                if ((dataVersion < POWERLEVELS) && (targetVersion >= POWERLEVELS)) {
                    // The version is copied before the nested calls so that both conversions start
                    // from the same version.
                    int currentDataVersion = dataVersion;
                    if( !( XDebug.Verify(VersionerUtil.ConvertSubobject(currentDataVersion, POWERLEVELS, data, "collection", CardListVersioner.Convert)) && 
                           XDebug.Verify(VersionerUtil.ConvertSubobjectList(currentDataVersion, POWERLEVELS, data, "decks", DeckVersioner.Convert, false)) ) )  {return false;}
                    // After step 3, the save must hold a "decks" list of dictionaries; if it does
                    // not, the whole conversion returns false.
                    if (data.GetList<Dictionary<string,object>>("decks") == null) {return false;}
                    dataVersion = POWERLEVELS;
                }
                if ((dataVersion < NEW_P_1) && (targetVersion >= NEW_P_1)) {
                    int currentDataVersion = dataVersion;
                    if( !( XDebug.Verify(VersionerUtil.ConvertSubobject(currentDataVersion, NEW_P_1, data, "collection", CardListVersioner.Convert)) && 
                           XDebug.Verify(VersionerUtil.ConvertSubobjectList(currentDataVersion, NEW_P_1, data, "decks", DeckVersioner.Convert, false)) ) )  {return false;}
                    dataVersion = NEW_P_1;
                }
                if ((dataVersion < REDUCEIDPOOL) && (targetVersion >= REDUCEIDPOOL)) {
                    data.TryDeleteKey("TutorFlags");
                    data.TryDeleteKey("playerModifiers");
                    dataVersion = REDUCEIDPOOL;
                }
                if ((dataVersion < ADDEDRANKING) && (targetVersion >= ADDEDRANKING)) {
                    if( !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, ADDEDRANKING, data, "Ranking", RankingVersioner.Convert)) ) { return false; }
                    dataVersion = ADDEDRANKING;
                }
                if ((dataVersion < DROPTRICKLE) && (targetVersion >= DROPTRICKLE)) {
                    data.TryDeleteKey("TrickleGoldDay");
                    data.TryDeleteKey("TrickleGoldEarnedToday");
                    dataVersion = DROPTRICKLE;
                }
                // The decks are converted at step 19 without checking the result, and the
                // "DeckIdCounter" entry is removed.
                if ((dataVersion < DROPSUPPORT6) && (targetVersion >= DROPSUPPORT6)) {
                    VersionerUtil.ConvertSubobjectList(dataVersion, DROPSUPPORT6, data, "decks", DeckVersioner.Convert, false);
                    data.TryDeleteKey("DeckIdCounter");
                    dataVersion = DROPSUPPORT6;
                }
                // The gauntlet, arena and saved-game states are each converted only if present.
                // The && short-circuit stops at the first failure and returns false.
                if ((dataVersion < CONVERTINGIIDTOSTRING) && (targetVersion >= CONVERTINGIIDTOSTRING)) {
                    int currentDataVersion = dataVersion;
                    if( !( XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(currentDataVersion, CONVERTINGIIDTOSTRING, data, "GauntletState", GauntletStateVersioner.Convert)) &&
                           XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(currentDataVersion, CONVERTINGIIDTOSTRING, data, "ArenaState", ArenaStateVersioner.Convert)) &&
                           XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(currentDataVersion, CONVERTINGIIDTOSTRING, data, "SavedGameState", SGameVersioner.Convert)) ) ) { return false; }
                    dataVersion = CONVERTINGIIDTOSTRING;
                }
                if ((dataVersion < DROPKA) && (targetVersion >= DROPKA)) {
                    data.TryDeleteKey("Ka");
                    dataVersion = DROPKA;
                }
                if ((dataVersion < ADDEDMISSIONS) && (targetVersion >= ADDEDMISSIONS)) {
                    // Daily missions are converted at step 28 and again at step 33, each time
                    // capped at that step.
                    if( !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, ADDEDMISSIONS, data, "DailyMissionCollection", DailyMissionCollectionVersioner.Convert)) ) { return false; }
                    dataVersion = ADDEDMISSIONS;
                }
                if ((dataVersion < DAILYREWARDS) && (targetVersion >= DAILYREWARDS)) {
                    data.TryDeleteKey("DailyWinsDay");
                    dataVersion = DAILYREWARDS;
                }
                if ((dataVersion < NERFREOPENER) && (targetVersion >= NERFREOPENER)) {
                    if( !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, NERFREOPENER, data, "DailyMissionCollection", DailyMissionCollectionVersioner.Convert)) ) { return false; }
                    dataVersion = NERFREOPENER;
                }
                if ((dataVersion < DROPCOLLECTCORE) && (targetVersion >= DROPCOLLECTCORE)) {
                    // At step 36, the gauntlet state is run through its own step 36, which removes
                    // its "Purple" entry.
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, DROPCOLLECTCORE, data, "GauntletState", GauntletStateVersioner.Convert, false);
                    //There was a bug prior to this version that caused this dict to be created even if it should've been null, so only run if there's stuff to do
                    if ( VersionerUtil.TryGetSubobject<Dictionary<string, object>>(data, "CardCompletion", out var cardCompletion) && (cardCompletion != null) ) { cardCompletion.TryDeleteKey("CorePurple"); }
                    dataVersion = DROPCOLLECTCORE;
                }
            }
            // Reached on success, and also when data is null, in which case nothing is changed.
            return true;
        }
    }
}
