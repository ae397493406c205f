/*
 * Holds the whole runtime state of a match: setup, phase, turn and current seat, RNG, players, two
 * teams, an IID-keyed entity lookup, a trigger queue and a stack of phase states. Seat arithmetic
 * for free-for-all and two-headed giant drives relations, lane control, turn order and target
 * search. In two-headed giant, seats 0–1 and 2–3 form the teams, and lanes 0–5, 6 and 7–12 are the
 * left, shared and right lanes. Clone builds a copy for simulation or validation. Checksum and
 * Print fold the same fields in the same order, so Verify and ValidateHistory can compare games.
 * OnAfterJsonDeserialize rebuilds the teams and links players and phase states in two passes.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// This is the runtime object for the game, the main state of the game.
    /// </summary>
    [Serializable]
    public partial class SGame : IJsonSerializeReceiver
    {
        // Note: add to the constructors if adding new non-serializable fields
        // Keep these from automatically getting Serialized as it will break replays.
        [OmitFromChecksum]
        [SerializeToJson]
        private GameSetup gameSetup;

        static int fieldCount = Extensions.GetFieldCount(typeof(SGame)) - 2;

        [OmitFromChecksum]
        public string LastAction;

        public GamePhaseT GamePhase;
        public Rng rng;

        /// <summary>
        /// Every registered entity, keyed by IID. SortedList iterates in key order. Excluded from
        /// the checksum.
        /// </summary>
        [OmitFromChecksum]
        private SortedList<IID, SEntity> entityLookup;
        [NonSerialized]
        public STeam[] teams;
        public List<SPlayer> players = new List<SPlayer>();

        /// <summary>
        /// FIFO work filled by Schedule, ExecuteOrScheduleTriggeredActivation,
        /// ScheduleUpdateAbilityId and ScheduleDamageArtifacts. Clone does not copy it, so the
        /// field initializer leaves a clone with an empty queue, and likewise an empty
        /// pending-ability set.
        /// </summary>
        [NonSerialized]
        private Queue<TriggerQueueNode> triggerQueue = new Queue<TriggerQueueNode>();
        [NonSerialized]
        private HashSet<IID> pendingOnAddRemoveAbilities = new HashSet<IID>();
        public int turn;                                // Zero-based, but since the game starts "in" turn 0, there's 2 moves before the turn is updated
        public int curPlayerIdx;                        // Index into players of whose turn it is
        public IID curIid;
        public int StartingTeam;                     // The team index that went first in the game

        /// <summary>
        /// Stack of pending phase states read from index 0. Null and empty both mean none are
        /// pending. PushPhaseState and PopPhaseState keep GamePhase in step with the front entry.
        /// </summary>
        public List<PhaseState> PhaseStates;

        [SerializeToJson]
        private ScenarioScript scenarioScript;

        public GameSetup GameSetup => gameSetup;
        public GameMode GameMode => GameSetup.gameMode;
        public MatchType MatchType => GameSetup.MatchType;
        public DBID GameId => GameSetup.id;
        public int Turn => turn;
        public int CurrentPlayerIdx => curPlayerIdx;
        /// <summary>
        /// Seat divided by seats per team. With 4 players, seat 3 gives 3 / 2 = 1; with 2 players,
        /// seat 1 gives 1 / 1 = 1.
        /// </summary>
        public int CurrentTeam => curPlayerIdx / (players.Count / 2);
        /// <summary>
        /// Two-headed giant uses 13 lanes per side. The rest of this class treats lanes 0–5 as the
        /// first seat's, 6 as shared and 7–12 as the second seat's. Every other mode uses 7.
        /// </summary>
        public int LanesPerSide => GameMode == GameMode.TwoHeadedGiant ? 13 : 7;

        /// <summary>
        /// Advances the shared IID counter and returns the new value. Clone copies curIid, so a
        /// clone and its source mint the same IIDs from that point on.
        /// </summary>
        public IID GenerateIID()
        {
            curIid.Increment();
            return curIid;
        }

        public uint AllPlayersRevealedFlags => CalculateAllPlayersRevealedFlags(players.Count);

        /// <summary>
        /// One bit per seat. 4 players give (1 &lt;&lt; 4) - 1 = 15, binary 1111; 2 players give 3.
        /// </summary>
        public static uint CalculateAllPlayersRevealedFlags(int playerCount)
        {
            return (uint)((1 << playerCount) - 1);
        }

        /// <summary>Only valid after players is added. Always in index form.</summary>
        public uint RevealedMask => (uint)(1 << players.Count) - 1;

        public bool IsFourPlayer => GameSetup.IsFourPlayer;

        public bool IsGameStarted => GamePhase != GamePhaseT.None;

        public bool IsGameOver => GamePhase == GamePhaseT.GameOver;

        public bool IsGameOn => GamePhase != GamePhaseT.None && !IsGameOver;

        public bool IsNormalPlayGamePhase => GamePhase == GamePhaseT.Play || GamePhase == GamePhaseT.GameOver;

        public bool IsValidPlayerIndex(int index)
        {
            return index >= 0 && index < players.Count;
        }

        public bool IsValidLaneIndex(int index)
        {
            return index >= 0 && index < LanesPerSide;
        }

        public SortedList<IID, SEntity> Entities => entityLookup;

        public Queue<TriggerQueueNode> TriggerQueue => triggerQueue;

        public HashSet<IID> PendingOnAddRemoveAbilities => pendingOnAddRemoveAbilities;

        public ScenarioScript ScenarioScript => scenarioScript;

        [Flags]
        enum GameFlag
        {
            /// <summary>
            /// ActingPlayer is a 3-bit field under mask 7, not a single flag. The real flags start
            /// at 8, so they never overlap it.
            /// </summary>
            ActingPlayer = 7,
            Preview = 8,            // called from UI with a preview flag set
            NonOmniscient = 16,     // Not sent all information from the server (can not backtrack in debugging)
            Retry = 32,             // Attempting to retry the game, a specific action could not be taken, but should be retried.
            IsValidateAction = 64,  // Is validating an action
            PopulateOnReload = 128, // Reload Entities in the game as part of the action
            Simulation = 256,       // Game is being used to run a simulation
        };
        [NonSerialized]
        GameFlag flags;

        /// <summary>This game is present by the presentation system or the local UI as opposed to a simulation or for validating an action (received from the server).</summary>
        public bool IsPresentation => (flags & GameFlag.Simulation) == 0;
        /// <summary>This game is running a simulation.</summary>
        public bool IsSimulation
        {
            get => (flags & GameFlag.Simulation) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.Simulation;
                else
                    flags &= ~GameFlag.Simulation;
            }
        }
        /// <summary>
        /// Like IsSimulation, this property and the ones after it set or clear one bit through a
        /// mask, leaving the other flags and the acting-player field untouched.
        /// </summary>
        public bool IsPreview
        {
            get => (flags & GameFlag.Preview) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.Preview;
                else
                    flags &= ~GameFlag.Preview;
            }
        }
        public bool IsNonOmniscient
        {
            get => (flags & GameFlag.NonOmniscient) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.NonOmniscient;
                else
                    flags &= ~GameFlag.NonOmniscient;
            }
        }
        public bool Retry
        {
            get => (flags & GameFlag.Retry) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.Retry;
                else
                    flags &= ~GameFlag.Retry;
            }
        }
        public bool IsValidateAction
        {
            get => (flags & GameFlag.IsValidateAction) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.IsValidateAction;
                else
                    flags &= ~GameFlag.IsValidateAction;
            }
        }
        public bool IsPopulateOnReload
        {
            get => (flags & GameFlag.PopulateOnReload) != 0;
            set 
            {
                if (value)
                    flags |= GameFlag.PopulateOnReload;
                else
                    flags &= ~GameFlag.PopulateOnReload;
            }
        }

        /// <summary>
        /// Stored as seat + 1 in the low three bits, so zero means no acting player and reads back
        /// as -1. For example, setting 2 stores 3 and reads back 2. Seats -1 through 6 round-trip,
        /// and the setter's mask keeps the other flag bits.
        /// </summary>
        public int ActingPlayer
        {
            get => ((int)flags & (int)GameFlag.ActingPlayer) - 1;   // To get a Global Index
            set => flags = (GameFlag)(((int)flags & ~(int)GameFlag.ActingPlayer) | ((value + 1) & (int)GameFlag.ActingPlayer));        // To combine with a Global / Game Index
        }

        /// <summary>
        /// True when no seat fails IsPlayerAlive. An empty player list also gives true.
        /// </summary>
        public bool AreAllPlayersAlive()
        {
            return players.FindIndex(x => !IsPlayerAlive(x.Index)) == -1;
        }

        /// <summary>
        /// Lazy: the player list is scanned each time the sequence is enumerated, so results follow
        /// later changes to IsWinner.
        /// </summary>
        public IEnumerable<SPlayer> Winners
        {
            get
            {
                foreach (SPlayer p in players)
                {
                    if (p.IsWinner)
                        yield return p;
                }
            }
        }

        public IEnumerable<SPlayer> Losers
        {
            get
            {
                foreach (SPlayer p in players)
                {
                    if (p.IsLoser)
                        yield return p;
                }
            }
        }

        /// <summary>
        /// Construct an SGame.
        /// </summary>
        SGame()
        {
            //  Suppress warning - lazy init
            entityLookup = new SortedList<IID, SEntity>();
            // Team slots are left null here; OnAfterJsonDeserialize replaces the array with built
            // teams. Setup and rng stay unset.
            teams = new STeam[2];
        }

        /// <summary>
        /// Construct an SGame from the specified GameSetup.  I.e. at the start of a game.  Only used by the client constructor
        /// </summary>
        public SGame(GameSetup gameSetup, bool simulation = false)
        {
            this.gameSetup = gameSetup;
            curIid = Globals.InitialIid;
            // A zero seed means the clock seeds the RNG. Any other value is applied with SetSeed,
            // so games with the same setup seed start from the same RNG state.
            if (gameSetup.rngSeed == 0)
                rng = new Rng(Rng.GetClockSeed());
            else
            {
                rng = new Rng(0);
                rng.SetSeed(gameSetup.rngSeed);
            }
            //  Suppress warning - lazy init
            entityLookup = new SortedList<IID, SEntity>();
            teams = new STeam[2];
            // Only the simulation bit can be set at construction, so the acting player starts at
            // -1.
            flags = simulation ? GameFlag.Simulation : 0;
        }

        /// <summary>Create a new SGame for the mindset of cloning</summary>
        SGame(bool simulation)
        {
            // Clone fills every other field, including entityLookup, after this runs.
            teams = new STeam[2];
            flags = simulation ? GameFlag.Simulation : 0;
        }

        public void SetScenarioScript(ScenarioScript scenarioScript)
        {
            this.scenarioScript = scenarioScript;
        }

        /// <summary>
        /// Debug helper that logs both lookup counts and warns about IIDs found in one game's
        /// lookup but not the other's, checking both directions. Neither game is changed.
        /// </summary>
        static void validateLookup(SGame original, SGame clone)
        {
            XDebug.Log("validateLookup: original:{0}  clone:{1}", original.entityLookup.Count, clone.entityLookup.Count);
            XDebug.Log("Last Action: {0}", original.LastAction);
            foreach (var entity in original.entityLookup)
            {
                if (!clone.entityLookup.ContainsKey(entity.Key))
                    XDebug.LogWarning("Entity: {0} missing in clone.", entity.Value.ISEntity.Desc);
            }
            foreach (var cloneEntity in clone.entityLookup)
            {
                if (!original.entityLookup.ContainsKey(cloneEntity.Key))
                    XDebug.LogWarning("Entity: {0} missing in original.", cloneEntity.Value.ISEntity.Desc);
            }
        }

        /// <summary>
        /// The result is a simulation when asked for or when this game already is one. Teams,
        /// players and phase states are cloned against the new game, while the GameSetup object is
        /// shared rather than copied. Returns null as soon as any player clone fails in
        /// limited-information mode for povPlayer. The entity lookup starts empty with the source's
        /// capacity; cloneLookupEntities adds a sweep that clones entities still missing from it.
        /// </summary>
        public SGame Clone(bool simulation = true, bool limitedInformation = false, int povPlayer = -1, bool cloneLookupEntities = false)
        {
            SGame clone = new SGame(simulation || IsSimulation);
            clone.gameSetup = gameSetup;
            clone.GamePhase = GamePhase;
            clone.rng = new Rng(rng);
            clone.entityLookup = new SortedList<IID, SEntity>(entityLookup.Count);

            for (int i = 0; i < teams.Length; i++)
                clone.teams[i] = teams[i].Clone(clone);

            clone.players = new List<SPlayer>(players.Count);
            foreach (var player in players)
            {
                SPlayer cloneSPlayer = player.Clone(clone, limitedInformation, povPlayer);
                if (cloneSPlayer == null)
                    return null;                    // Failure happens because a in limitedInformation mode, a player can not perform actions (include triggers) on previous turns
                clone.players.Add(cloneSPlayer);
            }

            clone.turn = turn;
            clone.curPlayerIdx = curPlayerIdx;
            clone.StartingTeam = StartingTeam;
            clone.curIid = curIid;
            // EffectInvocationId is declared NonSerialized at the end of the class but is carried
            // into clones here.
            clone.EffectInvocationId = EffectInvocationId;

            // A null or empty stack leaves the clone's PhaseStates null. Null entries fail a
            // verify and are dropped.
            if (PhaseStates != null && PhaseStates.Count > 0)
            {
                clone.PhaseStates = new List<PhaseState>();
                foreach (var phaseState in PhaseStates)
                {
                    if (XDebug.Verify(phaseState != null))
                        clone.PhaseStates.Add(phaseState.Clone(clone));
                }
            }

            // Simulation clones keep a null scenario script, and non-simulation clones get their
            // own copy. CloneForValidation adds one afterwards even though it clones as a
            // simulation.
            if (!simulation && scenarioScript != null)
                clone.scenarioScript = scenarioScript.Clone();

            // Don't copy the IsSimulation flag
            clone.flags |= flags & ~GameFlag.Simulation;

            // Runs last because it skips every IID the clone's lookup already holds after teams
            // and players are cloned.
            if (cloneLookupEntities)
                cloneEntityLookup(clone);

            return clone;
        }

        /// <summary>
        /// Same as Clone(true), except the copy also gets its own scenario script, which a
        /// simulation clone leaves null.
        /// </summary>
        public SGame CloneForValidation()
        {
            SGame clone = Clone(true);
            if (scenarioScript != null)
                clone.scenarioScript = scenarioScript.Clone();
            return clone;
        }

        /// <summary>
        /// Makes two passes over the source lookup. The first collects the IIDs of cards held by
        /// creatures, lane enchantments and player modifiers that are still missing from the clone.
        /// The second clones each remaining missing entity by concrete type and skips those held
        /// cards. Unknown entity types only log a warning.
        /// </summary>
        void cloneEntityLookup(SGame clone)
        {
            var subentities = new HashSet<IID>();
            foreach (SEntity sentity1 in entityLookup.Values)
            {
                if (!clone.entityLookup.TryGetValue(sentity1.ISEntity.Iid, out var _))
                    buildSubEntities(subentities, sentity1.ISEntity, 0);
            }
            foreach (SEntity sentity in entityLookup.Values)
            {
                if (!clone.entityLookup.TryGetValue(sentity.ISEntity.Iid, out var _) && !subentities.Contains(sentity.ISEntity.Iid))
                {
                    switch (sentity)
                    {
                        case SCard scard: scard.Clone(clone); break;
                        case SCreature screature: screature.Clone(clone); break;
                        case SLaneEnchantment slenchantment: slenchantment.Clone(clone); break;
                        case SPlayerModifier smodifier: smodifier.Clone(clone); break;
                        default:
                            XDebug.LogWarning($"Unhandled sentity: {sentity}"); break;
                    }
                }
            }
        }

        /// <summary>
        /// Only player modifiers recurse, through a SubEntity that is an ISubSEntity. The cap of
        /// 1000 levels ends a deep or cyclic chain with a warning. Cards add nothing, and a
        /// creature, enchantment or modifier without a card falls to the default warning.
        /// </summary>
        void buildSubEntities(HashSet<IID> subentities, ISEntity sentity, int recursionCount)
        {
            if (recursionCount > 1000)
            {
                XDebug.LogWarning("Recursion max exceeded.");
                return;
            }
            switch (sentity)
            {
                case SCard scard: break;
                case SCreature screature when screature.HasCard: subentities.Add(screature.SCard.Iid); break;
                case SLaneEnchantment slenchantment when slenchantment.HasCard: subentities.Add(slenchantment.SCard.Iid); break;
                case SPlayerModifier smodifier when smodifier.HasCard:
                    subentities.Add(smodifier.SCard.Iid);
                    if (smodifier.SubEntity is ISubSEntity subSEntity)
                    {
                        buildSubEntities(subentities, subSEntity, recursionCount + 1);
                    }
                    break;
                default: XDebug.LogWarning($"Unhandled sentity: {sentity}"); break;
            }
        }

        /// <summary>
        /// Replaces the setup with a copy. Clone leaves a clone pointing at the same GameSetup as
        /// its source, so call this before changing either game's setup.
        /// </summary>
        public void CloneGameSetup()
        {
            gameSetup = gameSetup.Clone();
        }

        /// <summary>
        /// Static IIDs are laid out back to back from 1: libraries 1–4, graveyards 5–8, player
        /// modifiers 9–28 (five per pot), lanes 29–54 (13 per side), players 55–58, board
        /// left/right from 59. Dynamic IIDs come from curIid, which starts at Globals.InitialIid.
        /// </summary>
        private const uint staticIID_libraryBegin = 1;
        private const uint staticIID_librarySpace = 1;
        private const uint staticIID_graveyardBegin = staticIID_libraryBegin + staticIID_librarySpace * 4;
        private const uint staticIID_graveyardSpace = 1;
        private const uint staticIID_playerModifierBegin = staticIID_graveyardBegin + staticIID_graveyardSpace * 4;
        private const uint staticIID_playerModifierSpace = 5;
        private const uint staticIID_lanesBegin = staticIID_playerModifierBegin + staticIID_playerModifierSpace * 4;
        private const uint staticIID_lanesSpace = 13;
        private const uint staticIID_playerBegin = staticIID_lanesBegin + staticIID_lanesSpace * 2;
        private const uint staticIID_playerSpace = 1;
        private const uint staticIID_boardBegin = staticIID_playerBegin + staticIID_playerSpace * 4;
        private const uint staticIID_boardLRBegin = staticIID_boardBegin;
        private const uint staticIID_boardLRSpace = 2;

        public enum StaticIIDType { Lane, PlayerModifier, Library, Graveyard, Player, BoardLR }

        /// <summary>
        /// Creates an IID for a specific static Entity
        /// </summary>
        /// <param name="type">The type of Entity</param>
        /// <param name="pot">The pot for the entity.  I.e. famine, despair, conquest or death</param>
        /// <param name="index">Either Lane index or player index</param>
        public IID CreateStaticIID(StaticIIDType type, int pot, int index = 0)
        {
            // Lane with pot 1 and lane 3 gives 29 + 1*13 + 3 = 45. PlayerModifier with pot 2 and
            // slot 4 gives 9 + 2*5 + 4 = 23. Library, Graveyard and Player use only pot, and
            // BoardLR uses only index, giving 59 or 60.
            switch (type)
            {
                case StaticIIDType.Lane: return new IID((uint)(staticIID_lanesBegin + pot * staticIID_lanesSpace + index));   // index here is the lane index
                case StaticIIDType.PlayerModifier: return new IID((uint)(staticIID_playerModifierBegin + pot * staticIID_playerModifierSpace + index));   // index here is the index within the modifier group for a pot
                case StaticIIDType.Library: return new IID((uint)(staticIID_libraryBegin + pot));   // index here incorrectly signifies the pot
                case StaticIIDType.Graveyard: return new IID((uint)(staticIID_graveyardBegin + pot));    // index here incorrectly signifies the pot
                case StaticIIDType.Player: return new IID((uint)(staticIID_playerBegin + pot));       // index here incorrectly signifies the pot
                case StaticIIDType.BoardLR: return new IID((uint)(staticIID_boardLRBegin + index));
            }
            // Reached only for a value outside the enum's six cases, which logs an error and
            // returns IID.Invalid.
            XDebug.LogError("Unknown static IID type");
            return IID.Invalid;
        }

        public IID GetBoardLRIid(int playerIndex)
        {
            // Passes the team as pot, and as index 0 for the team's primary seat and 1 for its
            // other seat. In free-for-all every seat is its own primary, so index is 0.
            return CreateStaticIID(StaticIIDType.BoardLR, GetTeamIndex(playerIndex), GetPrimaryPlayerIndex(playerIndex) == playerIndex ? 0 : 1);
        }

        /// <summary>
        /// Same checks as AddEntity: an invalid IID, null or the null-entity singleton fails a
        /// verify and is not added. A duplicate IID makes SortedList.Add throw.
        /// </summary>
        public void AddEntityClone(IID iid, SEntity entity)
        {
            if (XDebug.Verify(iid.IsValid && entity != null && entity != NullSEntity.Instance))
                entityLookup.Add(iid, entity);
        }

        public void AddEntity(IID iid, SEntity entity)
        {
            if (XDebug.Verify(iid.IsValid && entity != null && entity != NullSEntity.Instance))
                entityLookup.Add(iid, entity);
        }

        /// <summary>
        /// Unlike AddEntity, this raises curIid to the restored IID when the IID is higher, so
        /// GenerateIID continues from the highest restored value.
        /// </summary>
        public void RestoreEntity(IID iid, SEntity entity)
        {
            AddEntity(iid, entity);
            if (iid.value > curIid.value)
                curIid = iid;
        }

        /// <summary>
        /// A missing IID only logs a verify failure; nothing throws.
        /// </summary>
        public void RemoveEntity(IID iid)
        {
            XDebug.Verify(entityLookup.Remove(iid), "Failed to remove entity: {0}", iid);
        }

        /// <summary>
        /// Returns null for an unknown IID, not the null-entity singleton.
        /// </summary>
        public ISEntity GetEntity(IID iid)
        {
            return entityLookup.TryGetValue(iid, out var entity) ? entity.ISEntity : null;
        }

        public T GetEntity<T>(IID iid) where T : SEntity
        {
            // Null both when the IID is unknown and when the entity is not a T.
            return GetEntity(iid) as T;
        }

        /// <summary>
        /// True only in free-for-all; two-headed giant and any other mode return false.
        /// </summary>
        public bool SinglularEnemy
        {
            get
            {
                switch (GameMode)
                {
                    case GameMode.FreeForAll: return true;
                    case GameMode.TwoHeadedGiant:
                    default: return false;
                }
            }
        }

        public static int GetOppositePlayerIndex(GameSetup gameSetup, int player)
        {
            // With no setup, no player list or at most one player, the result is seat 1 whatever
            // the input.
            if (gameSetup == null || gameSetup.players == null || gameSetup.players.Count <= 1)
                return 1;
            switch (gameSetup.gameMode)
            {
                // Free-for-all gives the next seat with wrap, so with 2 players 0 gives 1 and 1
                // gives 0. Two-headed giant goes two seats on, so with 4 players 0↔2 and 1↔3.
                // Other modes give -1, which GetOppositePlayer turns into null.
                case GameMode.FreeForAll: return (player + 1) % gameSetup.players.Count;
                case GameMode.TwoHeadedGiant: return (player + 2) % gameSetup.players.Count;
                default: return -1;
            }
        }

        public int GetOppositePlayerIndex(int player)
        {
            return GetOppositePlayerIndex(gameSetup, player);
        }

        public SPlayer GetOppositePlayer(int player)
        {
            int index = GetOppositePlayerIndex(player);
            if (index < 0)
                return null;
            return GetPlayer(index);
        }

        public static int GetAlliedPlayerIndex(GameSetup gameSetup, int player)
        {
            switch (gameSetup.gameMode)
            {
                // Flips the low bit within the team, so 0↔1 and 2↔3. Any other mode logs an error
                // and returns -1.
                case GameMode.TwoHeadedGiant: return (player / 2) * 2 + (1 - (player % 2));
                default:
                    XDebug.LogError("No allied player for this game mode.");
                    return -1;
            }
        }

        public int GetAlliedPlayerIndex(int player)
        {
            return GetAlliedPlayerIndex(gameSetup, player);
        }

        public SPlayer GetAlliedPlayer(int player)
        {
            int index = GetAlliedPlayerIndex(player);
            if (index < 0)
                return null;
            return GetPlayer(index);
        }

        /// <summary>
        /// Negative seats give Invalid. Free-for-all has only Owner and Opponent, and unknown modes
        /// return Owner for any pair.
        /// </summary>
        public Relation GetRelation(int player1, int player2)
        {
            if (player1 < 0 || player2 < 0)
                return Relation.Invalid;
            switch (GameMode)
            {
                case GameMode.FreeForAll:
                    if (player1 == player2)
                        return Relation.Owner;
                    else
                        return Relation.Opponent;
                case GameMode.TwoHeadedGiant:
                    if (player1 / 2 == player2 / 2) // Teammates
                    {
                        if (player1 == player2)
                            return Relation.Owner;
                        else
                            return Relation.Ally;
                    }
                    else
                    {
                        // Across teams, seats of the same parity are Opponent and seats of
                        // different parity are OpponentAlly. For example, 0 vs 2 is Opponent, 0 vs
                        // 3 is OpponentAlly, and 0 vs 1 is Ally.
                        if (player1 % 2 != player2 % 2) // Arch enemies
                            return Relation.OpponentAlly;
                        else
                            return Relation.Opponent;
                    }
                default:
                    return Relation.Owner;

            }
        }

        /// <summary>Determine the index into the player list for the specified</summary>
        internal int getPlayerIdx(ActionTarget.Type type, int team, int lane)
        {
            // NOTE: On creature, lane enchantment and lane types, we can correctly interpret the relation if the team the creature is on is player's perspective.
            //       However, there's no way to determine priority if both players are on the same team in a given lane (non-local player gets priority on center lane)
            if (!XDebug.Verify(type == ActionTarget.Type.Creature || type == ActionTarget.Type.LaneEnchantment || type == ActionTarget.Type.Lane))
                return -1;

            // With 13 lanes the middle is 13 / 2 = 6, so lanes 0–5 go to seat team * 2 and 7–12 to
            // seat team * 2 + 1. Lane 6 goes to the acting player if it is on this team, else to
            // the team seat with the same parity. With no acting player, lane 6 goes to team * 2 +
            // (turn / 2) % 2. The result therefore depends on ActingPlayer, which GetTargets sets.
            // Other modes use the team index as the seat.
            switch (GameMode)
            {
                case GameMode.TwoHeadedGiant:
                    {
                        if (lane < (LanesPerSide / 2))
                            return team * 2;   // Left
                        else if (lane > (LanesPerSide / 2))
                            return team * 2 + 1; // Right
                        int playerIndex = ActingPlayer;
                        if (playerIndex >= 0)
                        {
                            if (playerIndex / 2 == team)
                                return playerIndex;
                            else
                                return team * 2 + playerIndex % 2;
                        }
                        return team * 2 + (turn / 2) % 2; // active player, but that team isn't it.
                    }
                default:
                    return team;
            }
        }

        /// <summary>
        /// Resolves each entity to a seat with its own GetPlayerIdx and compares the seats. A null
        /// entity, or one with target type None, gives Invalid.
        /// </summary>
        public Relation GetRelation(ISEntity entity1, ISEntity entity2)
        {
            if (entity1 == null || entity2 == null || entity1.ActionTargetType == ActionTarget.Type.None || entity2.ActionTargetType == ActionTarget.Type.None)
                return Relation.Invalid;
            int player1Index = entity1.GetPlayerIdx(this);
            int player2Index = entity2.GetPlayerIdx(this);
            return GetRelation(player1Index, player2Index);
        }

        public Relation GetRelation(int player1, ISEntity entity2)
        {
            if (!XDebug.Verify(entity2 != null) || entity2.ActionTargetType == ActionTarget.Type.None)
                return Relation.Invalid;
            int player2Index = entity2.GetPlayerIdx(this);
            return GetRelation(player1, player2Index);
        }

        public STeam GetTeam(int team)
        {
            return teams[team];
        }

        public STeam GetOpposingTeamFromPlayerIndex(int playerIdx)
        {
            return GetTeam(GetOppositePlayer(playerIdx).TeamIndex);
        }

        public void AddPlayer(SPlayer pl)
        {
            players.Add(pl);
        }

        public SPlayer GetPlayer(int idx)
        {
            if (!XDebug.Verify(players != null))
                return null;
            if (!XDebug.Verify(idx >= 0 && idx < players.Count, "Invalid player index:{0}", idx))
                return null;
            return players[idx];
        }

        /// <summary>
        /// Searches the setup's player list, not players. Returns the position, or -1 after a
        /// verify failure when the account is absent.
        /// </summary>
        public int GetPlayer(DBID accountId)
        {
            var index = -1;
            if (XDebug.Verify(players != null))
            {
                index = GameSetup.players.FindIndex(ii => ii.id == accountId);
                XDebug.Verify(index >= 0);
            }
            return index;
        }

        /// <summary>
        /// Two-headed giant pairs seats 0–1 and 2–3 into teams 0 and 1; every other mode treats
        /// each seat as its own team.
        /// </summary>
        public int GetTeamIndex(int playerIndex)
        {
            switch (GameMode)
            {
                case GameMode.TwoHeadedGiant: return playerIndex / 2;
            }
            return playerIndex;
        }

        /// <summary>
        /// Only two-headed giant has a shared lane, the middle lane 6.
        /// </summary>
        public bool IsSharedLane(int laneIndex)
        {
            return GameMode == GameMode.TwoHeadedGiant && laneIndex == 6;
        }

        /// <summary>
        /// This determines if a player can control the specified team's lane.  It's assumed that visual traversal is done by the lane.
        /// </summary>
        public bool CanControl(int player, int lanePlayer, int laneTeam, int laneIndex)
        {
            // A player controls their own lanes. They control another player's lane only when it
            // is the shared lane and they are on that lane's team.
            if (player == lanePlayer)
                return true;
            if (!IsSharedLane(laneIndex))
                return false;
            return GetTeamIndex(player) == laneTeam;
        }

        /// <summary>
        /// This determines if a player can control the specified team's lane given a lane index 
        /// </summary>
        public bool CanControlLane(int player, int team, int lane)
        {
            switch (GameMode)
            {
                case GameMode.TwoHeadedGiant:
                    {
                        // The player must be on the team. Lane 6 is open to both seats, lanes 0–5
                        // to seat team * 2, and the rest to seat team * 2 + 1. For example, player
                        // 3, team 1, lane 9 gives 3 == 2 + 1, which is true.
                        if (player / 2 != team)
                            return false;
                        if (IsSharedLane(lane))
                            return true;
                        return player == team * 2 + (lane < 6 ? 0 : 1);
                    }
                default:
                    return team == player;
            }
        }

        public bool CanApplyPersistentOwnerAbility(int sourceLane, int targetLane)
        {
            switch (GameMode)
            {
                case GameMode.TwoHeadedGiant:
                    {
                        // The shared lane reaches either side. Otherwise source and target must
                        // both be below 6 or both 6 or above.
                        if (sourceLane == 6 || targetLane == 6)
                            return true;

                        // src + dst must be on same side 
                        return sourceLane < 6 == targetLane < 6;

                    }
                default:
                    return true;
            }
        }

        /// <summary>
        /// The primary seat is the team's first, so 3 gives 2 and 1 gives 0. Free-for-all returns
        /// the seat unchanged, and other modes log an error and return -1.
        /// </summary>
        public int GetPrimaryPlayerIndex(int playerIndex)
        {
            switch (GameMode)
            {
                case GameMode.FreeForAll:
                    return playerIndex;
                case GameMode.TwoHeadedGiant:
                    return (playerIndex / 2) * 2;
            }
            XDebug.LogError("Invalid game mode");
            return(-1);
        }

        /// <summary>
        /// Same mapping as GetPrimaryPlayerIndex but returns the player, or null for other modes or
        /// an invalid seat.
        /// </summary>
        SPlayer getPrimaryPlayer(int playerIndex)
        {
            switch(GameMode)
            {
                case GameMode.FreeForAll:
                    return GetPlayer(playerIndex);
                case GameMode.TwoHeadedGiant:
                    return GetPlayer((playerIndex / 2) * 2);
            }
            XDebug.LogError("Invalid game mode");
            return null;
        }

        /// <summary>
        /// Indexes players directly, so an out-of-range seat throws instead of returning false.
        /// </summary>
        public bool IsPlayerAlive(int playerIndex)
        {
            return players[playerIndex].IsAlive;
        }

        public bool IsTeamsTurn(int idx)
        {
            switch (GameMode)
            {
                case GameMode.FreeForAll: return curPlayerIdx == idx;
                // Here idx is a team index: it is team 1's turn when curPlayerIdx is 2. Unknown
                // modes fail a verify.
                case GameMode.TwoHeadedGiant: return curPlayerIdx == idx * 2;
            }
            return XDebug.Verify(false);
        }

        public bool IsPlayersTurn(int idx)
        {
            switch(GameMode)
            {
                case GameMode.FreeForAll: return curPlayerIdx == idx;
                // Initiative and NextTurn keep curPlayerIdx even in two-headed giant, so both
                // teammates count as on turn. For example, seats 2 and 3 both match curPlayerIdx
                // 2.
                case GameMode.TwoHeadedGiant: return curPlayerIdx == (idx / 2) * 2;
            }
            return XDebug.Verify(false);
        }

        public int GetNextTurn(int playerIndex)
        {
            switch (GameMode)
            {
                case GameMode.FreeForAll:
                case GameMode.TwoHeadedGiant:
                    // Returns Turn + 2 for a player who is on turn and Turn + 1 for anyone else.
                    // Other modes return Turn unchanged.
                    if (!IsPlayersTurn(playerIndex))
                        return Turn + 1;
                    else
                        return Turn + 2;
            }
            return Turn;
        }

        void rollInitiativeFFA()
        {
            curPlayerIdx = 0;
            // Seats roll in order, each adding its initiative bonus. Only a strictly higher roll
            // takes the lead, so ties go to the lower seat. Each seat draws once from rng.
            int highRoll = rng.GenerateInt(1, 20) + players[0].InitiativeBonus;
            for (int i = 1; i < players.Count; i++)
            {
                int roll = rng.GenerateInt(1, 20) + players[i].InitiativeBonus;
                if (roll > highRoll)
                {
                    curPlayerIdx = i;
                    highRoll = roll;
                }
            }
            StartingTeam = GetTeamIndex(curPlayerIdx);
        }

        void rollInitiative2HG()
        {
            rollInitiativeFFA();
            // Moves an odd winner to its team's first seat (1→0, 3→2), keeping curPlayerIdx even
            // as IsPlayersTurn and NextTurn expect.
            if (curPlayerIdx == 1)
                curPlayerIdx = 0;
            else if (curPlayerIdx == 3)
                curPlayerIdx = 2;
            StartingTeam = GetTeamIndex(curPlayerIdx);
        }

        public void RollInitiative()
        {
            switch(GameMode)
            {
                case GameMode.FreeForAll:
                    rollInitiativeFFA();
                    break;
                case GameMode.TwoHeadedGiant:
                    rollInitiative2HG();
                    break;
            }
        }

        public void NextTurn()
        {
            ++turn;
            // Two-headed giant steps a whole team (0→2→0 with 4 players), and free-for-all steps
            // one seat. The modulo wraps back to seat 0.
            curPlayerIdx += GameMode == GameMode.TwoHeadedGiant ? 2 : 1;
            curPlayerIdx %= players.Count;
        }

        /// <summary>
        /// Automatically determine which entities the specified spell can target, as defined by its Empower and Impact TargetPatterns
        /// </summary>
        public IEnumerable<ISEntity> GetTargets(SPlayer splayer, ISEntity sactor, SCardAbility ability, int abilityIndex, IDictionary<string, object> valueStore = null)
        {
            // This is an iterator, so nothing here runs until enumeration starts. ActingPlayer is
            // then set to the caster's seat and stays set afterwards, and getPlayerIdx reads it
            // for the shared lane.
            ActingPlayer = splayer.Index;
            // Abilities not triggered by Activate or TriggeredActivation yield nothing. A None
            // target set yields the null-entity singleton once. The controller, opposing-player
            // and activator cases each yield at most one entity and skip the general search.
            if (!ability.IsTriggered(new TriggerSet(Trigger.Activate, Trigger.TriggeredActivation)))
            { }
            else if (ability.Data.targetFlags == TargetFlagPreset.None)
                yield return NullSEntity.Instance;
            else if (ability.Data.targetFlags.TargetsEffectController)
            {
                yield return splayer;
            }
            else if (ability.Data.targetFlags.TargetsOpposingPlayer)
            {
                yield return GetPlayer(GetOppositePlayerIndex(splayer.Index));
            }
            else if (ability.Data.targetFlags.TargetsActivator)
            {
                if (ability.Data.targetFlags.IsValidActivatorTarget(sactor.ActionTargetType))
                    yield return sactor;
            }
            else
            {
                // A player's own entities are searched only when the flags allow the relation
                // between caster and that player. Each candidate is tested with the ability's
                // on-target trigger check in a context built for it.
                var triggers = ability.Data.triggerFlags;
                TargetFlagSet targetFlags = ability.Data.targetFlags;
                foreach (SPlayer curSPlayer in players)
                {
                    Relation relation = GetRelation(splayer.Index, curSPlayer.Index);
                    if (targetFlags.CanTargetRelation(relation))
                    {
                        foreach (var target in GetTargets(curSPlayer, targetFlags, sentity => ability.IsTriggeredOnTarget(new SActivationContext(this, sactor, triggers, sentity, relation, valueStore))))
                            yield return target;
                    }
                }
                // Creatures, lane enchantments and lanes on both teams are searched only when no
                // card, hand, library or graveyard flag is present, so a card-zone ability never
                // also picks board targets. The context passes the actor's and target's lanes.
                if (targetFlags.HasAnyFlags(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Lane) && !targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlagPreset.CardsInHand | TargetFlagPreset.CardsInLibrary | new TargetFlagSet(TargetFlag.Card, TargetFlag.InLibrary, TargetFlag.InGraveyard, TargetFlag.Library, TargetFlag.Graveyard)))
                {
                    foreach (STeam curSTeam in teams)
                    {
                        foreach (var target in GetTargets(this, splayer.Index, curSTeam, targetFlags, (sentity, relation) => ability.IsTriggeredOnTarget(new SActivationContext(this, sactor, triggers, sentity, new ACTargets(sentity), relation, sactor.Lane, sentity.Lane, sactor.Lane, sentity.Lane, valueStore))))
                            yield return target;
                    }
                }
            }
        }

        /// <summary>
        /// Automatically determine which entities the specified spell can target, as defined by its Empower and Impact TargetPatterns
        /// </summary>
        public IEnumerable<ISEntity> GetTargets(SCard scard, Trigger trigger)
        {
            // Collects the target flags of every live ability on the card that has this trigger,
            // once combined and once per relation the ability allows. Each player is then searched
            // only with the flags of abilities that may target that relation.
            TargetFlagSet aggregateTargetFlags = TargetFlagPreset.None;
            TargetFlagSet ownerTargetFlags = TargetFlagPreset.None;
            TargetFlagSet allyTargetFlags = TargetFlagPreset.None;
            TargetFlagSet opponentTargetFlags = TargetFlagPreset.None;
            TargetFlagSet opponentAllyTargetFlags = TargetFlagPreset.None;
            foreach (SCardAbility ability in scard.GetAbilities())
            {
                if (ability.IsAlive && ability.Data.triggerFlags.HasTrigger(trigger))
                {
                    aggregateTargetFlags |= ability.Data.targetFlags;
                    if (ability.Data.targetFlags.CanTargetRelation(Relation.Owner))
                        ownerTargetFlags |= ability.Data.targetFlags;
                    if (ability.Data.targetFlags.CanTargetRelation(Relation.Ally))
                        allyTargetFlags |= ability.Data.targetFlags;
                    if (ability.Data.targetFlags.CanTargetRelation(Relation.Opponent))
                        opponentTargetFlags |= ability.Data.targetFlags;
                    if (ability.Data.targetFlags.CanTargetRelation(Relation.OpponentAlly))
                        opponentAllyTargetFlags |= ability.Data.targetFlags;
                }
            }

            // When no live ability matches, or none has target flags, this yields the null-entity
            // singleton once.
            if(aggregateTargetFlags == TargetFlagPreset.None)
                yield return NullSEntity.Instance;
            else
            {
                SPlayer ownerPlayer = players[scard.owner];
                // The exact controller set yields the owner, and the exact opposing set yields the
                // owner's opposite seat, with no further search. Any other mix of flags goes to
                // the general search.
                if (aggregateTargetFlags.TargetsEffectController && aggregateTargetFlags == new TargetFlagSet(TargetFlag.EffectController, TargetFlag.Owner, TargetFlag.Player))
                    yield return ownerPlayer;
                else if (aggregateTargetFlags.TargetsOpposingPlayer && aggregateTargetFlags == new TargetFlagSet(TargetFlag.OpposingPlayer, TargetFlag.Opponent, TargetFlag.Player))
                    yield return players[GetOppositePlayerIndex(scard.owner)];
                else
                {
                    foreach (SPlayer splayer in players)
                    {
                        // Relation is measured from each player to the owner. GetRelation is
                        // symmetric for every mode it handles, so this matches owner to player.
                        TargetFlagSet targetFlags = GetRelation(splayer.Index, ownerPlayer.Index) switch
                        {
                            Relation.Owner => ownerTargetFlags,
                            Relation.Ally => allyTargetFlags,
                            Relation.Opponent => opponentTargetFlags,
                            Relation.OpponentAlly => opponentAllyTargetFlags,
                            _ => TargetFlagPreset.None
                        };
                        if (targetFlags != TargetFlagPreset.None)
                        {
                            foreach (var target in GetTargets(splayer, targetFlags, sentity => scard.CanTarget(this, sentity)))
                                yield return target;
                        }
                    }
                    // The board search uses the combined flags. The team helper still checks each
                    // board entity's relation, and the card's CanTarget decides the rest.
                    foreach (STeam team in teams)
                    {
                        foreach (var target in GetTargets(this, scard.owner, team, aggregateTargetFlags, (sentity, relation) => scard.CanTarget(this, sentity)))
                            yield return target;
                    }
                }
            }
        }

        static IEnumerable<ISEntity> GetTargets(SPlayer splayer, TargetFlagSet targetFlags, Func<ISEntity, bool> canTarget)
        {
            // Graveyard and library cards are offered when their presets are set, or a card type
            // plus InGraveyard or InLibrary. Hand cards are offered only when neither zone is. The
            // player's other entities follow in a fixed order: player, modifiers, brands, slots,
            // path and power. The graveyard and library themselves come last, and only when their
            // cards are not targeted.
            var canTargetCardInGraveyard = targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard) || (targetFlags.CanTargetCardType && targetFlags.HasFlags(TargetFlag.InGraveyard));
            var canTargetCardInLibrary = targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary) || (targetFlags.CanTargetCardType && targetFlags.HasFlags(TargetFlag.InLibrary));
            if (canTargetCardInGraveyard)
            {
                foreach (var target in splayer.Graveyard.Cards)
                {
                    if (canTarget(target))
                        yield return target;
                }
            }
            if (canTargetCardInLibrary)
            {
                foreach (var target in splayer.library.LibCardEntities)
                {
                    if (canTarget(target))
                        yield return target;
                }
            }
            if (!canTargetCardInGraveyard && !canTargetCardInLibrary)
            {
                for (int ii = 0; ii < splayer.hand.Count; ++ii)
                {
                    if (canTarget(splayer.hand[ii]))
                        yield return splayer.hand[ii];
                }
            }
            {
                if (targetFlags.CanTargetType(ActionTarget.Type.Player) && canTarget(splayer))
                    yield return splayer;
                // Modifiers and brands both come from PlayerModifiers and are told apart by
                // ActionTargetType. Null entries are skipped.
                if (targetFlags.CanTargetType(ActionTarget.Type.PlayerModifier))
                    foreach (SPlayerModifier mod in splayer.PlayerModifiers)
                        if (mod != null && mod.ActionTargetType == ActionTarget.Type.PlayerModifier && canTarget(mod)) yield return mod;
                if (targetFlags.CanTargetType(ActionTarget.Type.Brand))
                    foreach (SPlayerModifier mod in splayer.PlayerModifiers)
                        if (mod != null && mod.ActionTargetType == ActionTarget.Type.Brand && canTarget(mod)) yield return mod;
                if (targetFlags.CanTargetType(ActionTarget.Type.PlayerModifierSlot))
                    foreach (SPlayerModifierSlot slot in splayer.PlayerModifierSlots)
                        if (canTarget(slot)) yield return slot;
                if (targetFlags.CanTargetType(ActionTarget.Type.Path) && splayer.Path != null && canTarget(splayer.Path))
                    yield return splayer.Path;
                if (targetFlags.CanTargetType(ActionTarget.Type.Power) && splayer.Power != null && canTarget(splayer.Power))
                    yield return splayer.Power;
                if (!canTargetCardInGraveyard && targetFlags.CanTargetType(ActionTarget.Type.Graveyard) && canTarget(splayer.Graveyard))
                    yield return splayer.Graveyard;
                if (!canTargetCardInLibrary && targetFlags.CanTargetType(ActionTarget.Type.Library) && canTarget(splayer.Library))
                    yield return splayer.Library;
            }
        }

        /// <summary>
        /// Scans the team's lanes three times, for creatures, then lane enchantments, then lane
        /// entities, so results are grouped by kind in lane order. Each candidate's relation is
        /// taken from actingPlayer to the entity and must be allowed by the flags before canTarget
        /// is asked. Empty creature and enchantment slots are skipped, while every lane yields a
        /// lane-entity candidate.
        /// </summary>
        static IEnumerable<ISEntity> GetTargets(SGame sgame, int actingPlayer, STeam team, TargetFlagSet targetFlags, Func<ISEntity, Relation, bool> canTarget)
        {
            {
                if (targetFlags.CanTargetType(ActionTarget.Type.Creature))
                    for (int lane = 0; lane < team.lanes.Count; ++lane)
                    {
                        SCreature screature = team.lanes[lane].creature;
                        if (screature != null)
                        {
                            var relation = sgame.GetRelation(actingPlayer, screature);
                            if (targetFlags.CanTargetRelation(relation) && canTarget(screature, relation))
                                yield return screature;
                        }
                    }
                if (targetFlags.CanTargetType(ActionTarget.Type.LaneEnchantment))
                    for (int lane = 0; lane < team.lanes.Count; ++lane)
                    {
                        if (team.lanes[lane].enchantment != null)
                        {
                            var relation = sgame.GetRelation(actingPlayer, team.lanes[lane].enchantment);
                            if (targetFlags.CanTargetRelation(relation))
                            {
                                if (canTarget(team.lanes[lane].enchantment, relation))
                                    yield return team.lanes[lane].enchantment;
                            }
                        }
                    }
                if (targetFlags.CanTargetType(ActionTarget.Type.Lane))
                    for (int lane = 0; lane < team.lanes.Count; ++lane)
                    {
                        SLaneEntity slane = team.GetLaneEntity(lane);
                        var relation = sgame.GetRelation(actingPlayer, slane);
                        if (targetFlags.CanTargetRelation(relation) && canTarget(slane, relation))
                            yield return slane;
                    }
            }
        }

        /// <summary>
        /// A lane holding a creature that passes SCreature.IsValid is blocked by it. Otherwise the
        /// attack hits the defending player through that lane.
        /// </summary>
        public static ActionTarget GetAttackTarget(SPlayer defendingPlayer, int lane)
        {
            var screature = defendingPlayer.Team.GetCreatureFromLane(lane);
            if (SCreature.IsValid(screature))
                return ActionTarget.BuildCreature(screature);
            return ActionTarget.BuildPlayer(defendingPlayer, lane);
        }

        /// <summary>
        /// Compares full checksums started from 0. On a mismatch, both games are dumped to the log
        /// under the given labels.
        /// </summary>
        public bool Verify(SGame other, string thisGameLabel, string otherGameLabel)
        {
            if (Checksum(0) == other.Checksum(0))
                return true;

            DebugLog(thisGameLabel);
            other.DebugLog(otherGameLabel);
            return false;
        }

        public bool IsTriggerQueueEmpty => TriggerQueue.Count == 0;

        /// <summary>
        /// The node only waits in the queue behind earlier nodes; nothing runs here.
        /// </summary>
        public void Schedule(TriggerQueueNode.Type type, SActivationContext context)
        {
            TriggerQueueNode node = new TriggerQueueNode(type, context);
            TriggerQueue.Enqueue(node);
        }

        public string ExecuteOrScheduleTriggeredActivation(SActivationContext context, SCardAbility ability)
        {
            // Immediate abilities run now and their result string is returned. When that result is
            // null and the ability asks to be removed, the removal's result is returned instead.
            // Other abilities are queued, and null is returned at once.
            if (ability.IsExecuteImmediate)
            {
                var success = ability.Activate(context, out var removeAbility);
                if (success == null && removeAbility)
                    success = GameSimulator.RemoveAbility(ref context, ability.Data, ability.Source);
                return success;
            }
            TriggerQueueNodeActivateAbility node = new TriggerQueueNodeActivateAbility(context, ability);
            TriggerQueue.Enqueue(node);
            return null;
        }

        /// <summary>
        /// The node keeps the source's IID and the ability GUIDs, with a context built from the
        /// source alone.
        /// </summary>
        public void ScheduleUpdateAbilityId(TriggerQueueNode.Type type, ISEntity source, HashSet<GUID> abilityGuids)
        {
            TriggerQueueNodeUpdateAbilities node = new TriggerQueueNodeUpdateAbilities(type, new SActivationContext(this, source), source.Iid, abilityGuids);
            TriggerQueue.Enqueue(node);
        }

        /// <summary>
        /// The damage amount is stored in the node, and the context carries actor and target with
        /// no triggers.
        /// </summary>
        public void ScheduleDamageArtifacts(ISEntity sactor, ISEntity starget, int damage)
        {
            TriggerQueueNodeDamageArtifacts node = new TriggerQueueNodeDamageArtifacts(new SActivationContext(this, sactor, TriggerSet.None, starget), damage);
            TriggerQueue.Enqueue(node);
        }

        /// <summary>
        /// Folds state into a CRC32 in a fixed order: phase, teams, players, turn, current seat,
        /// curIid unless IgnoreIid, then phase states. Print repeats this order and verifies the
        /// result, so the two must change together. Setup, rng, flags, LastAction, the trigger
        /// queue and the entity lookup are not folded in here.
        /// </summary>
        public uint Checksum(uint cur = 0, ChecksumFlags checksumFlags = 0)
        {
            uint checksum = cur;

            checksum = CRC32.Add((uint)GamePhase, checksum);

            for (int i = 0; i < teams.Length; i++)
                checksum = teams[i].Checksum(checksum, checksumFlags);

            for (int i = 0; i < players.Count; i++)
                checksum = players[i].Checksum(checksum, checksumFlags);

            checksum = CRC32.Add((uint)turn, checksum);
            checksum = CRC32.Add((uint)curPlayerIdx, checksum);
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                checksum = CRC32.Add((uint)curIid, checksum);

            // A null stack adds nothing. Null entries fail a verify and are skipped, the same as
            // in Print.
            if (PhaseStates != null)
                foreach (var phaseState in PhaseStates)
                {
                    if (XDebug.Verify(phaseState != null))
                        checksum = phaseState.Checksum(checksum, checksumFlags);
                }

            return checksum;
        }

        public void DebugLog(string label, ChecksumFlags checksumFlags = 0)
        {
            System.Text.StringBuilder strb = new System.Text.StringBuilder();
            strb.AppendFormat("==============================================================\n{0}:\n", label);
            Print(strb, 0, checksumFlags);
            XDebug.Log(strb.ToString());
        }

        /// <summary>
        /// Writes each checksummed field with its running CRC in hex and returns the value Checksum
        /// would give. The flags line is printed but not folded in.
        /// </summary>
        public uint Print(System.Text.StringBuilder strb, uint cur = 0, ChecksumFlags checksumFlags = 0)
        {
            uint checksum = cur;
            strb.AppendFormat("GamePhase: {0} [{1:x}]\n", GamePhase, checksum = CRC32.Add((uint)GamePhase, checksum));
            for (int i = 0; i < teams.Length; i++)
            {
                strb.AppendFormat("Team: {0}\n", i);
                checksum = teams[i].Print(strb, checksum, checksumFlags);
                strb.Append("\n");
            }

            for (int i = 0; i < players.Count; i++)
            {
                strb.AppendFormat("Player: {0}\n", i);
                checksum = players[i].Print(strb, checksum, checksumFlags);
                strb.Append("\n");
            }
            strb.AppendFormat("turn: {0} [{1:x}]\n", turn, checksum = CRC32.Add((uint)turn, checksum));
            strb.AppendFormat("curPlayerIdx: {0} [{1:x}]\n", curPlayerIdx, checksum = CRC32.Add((uint)curPlayerIdx, checksum));
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                strb.AppendFormat("CurIid: {0} [{1:x}]\n", curIid, checksum = CRC32.Add((uint)curIid, checksum));

            strb.AppendFormat("PhaseStates:");
            if (PhaseStates == null || PhaseStates.Count == 0)
                strb.AppendFormat(" null\n");
            else
            {
                foreach (var phaseState in PhaseStates)
                {
                    if (XDebug.Verify(phaseState != null))
                    {
                        strb.Append("  ");
                        checksum = phaseState.Print(strb, checksum, checksumFlags);
                    }
                }
            }

            strb.AppendFormat("Game Flags: {0}", flags);

            // Both start from cur with the same flags, so any change to the field order in one but
            // not the other shows up here.
            XDebug.Verify(checksum == Checksum(cur, checksumFlags), "Checksum mismatch in Print");

            return checksum;
        }

        /// <summary>
        /// Returns false when recording is not live or no save callback is set; otherwise returns
        /// the callback's result.
        /// </summary>
        public bool SaveState(GameHistory history)
        {
            if (!GameRecorder.IsLive)
                return false;
            return GameSetup.SaveFunc != null && GameSetup.SaveFunc(this, history);
        }

        /// <summary>
        /// True only for these six phases; Play, EndTurn, GameOver and the rest give false.
        /// </summary>
        public bool IsDecisionPending
        {
            get
            {
                switch (GamePhase)
                {
                    case GamePhaseT.Divination:
                    case GamePhaseT.DivinationAndDraw:
                    case GamePhaseT.DrawCardAndShuffle:
                    case GamePhaseT.ActivateTargetedAbility:
                    case GamePhaseT.Pillage:
                    case GamePhaseT.PlayCardOutOfTurn:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The first push puts the new state at index 0 and makes its phase current. Later pushes
        /// go behind it, before a last entry that is not a BasePhaseState, which stays last.
        /// GamePhase then follows index 0, so a later push does not change the current phase.
        /// </summary>
        public void PushPhaseState(PhaseState state)
        {
            if (!XDebug.Verify(state != null))
                return;

            XList.GetAndCreateIfNull(ref PhaseStates);
            if (PhaseStates.Count == 0)
            {
                PhaseStates.Add(state);

                // For example, pushing S with an empty stack during Divination gives [S,
                // PhaseState(Divination)] with GamePhase set to S's phase, and popping S restores
                // Divination. In Play nothing is appended, since an empty stack pops back to Play
                // anyway.
                if (GamePhase != GamePhaseT.Play)
                    PhaseStates.Add(new PhaseState(GenerateIID(), GamePhase));
                GamePhase = state.GamePhase;
            }
            else
            {
                if (!(PhaseStates[PhaseStates.Count - 1] is BasePhaseState))
                {
                    PhaseStates.Insert(PhaseStates.Count - 1, state);
                }
                else
                    PhaseStates.Add(state);
                GamePhase = PhaseStates[0].GamePhase;
            }
        }
        /// <summary>
        /// Appends an EndTurn entry at the back unless the last entry is already a BasePhaseState
        /// in EndTurn. Entries ahead of it stay current.
        /// </summary>
        public void PushEndTurnPhaseState()
        {
            XList.GetAndCreateIfNull(ref PhaseStates);
            if (PhaseStates.Count == 0 || !(PhaseStates[PhaseStates.Count - 1] is BasePhaseState bposBeforeEndTurn && bposBeforeEndTurn.GamePhase == GamePhaseT.EndTurn))
                PhaseStates.Add(new PhaseState(GenerateIID(), GamePhaseT.EndTurn));
        }
        /// <summary>
        /// Index 0 of the stack, or null when the stack is null or empty.
        /// </summary>
        public PhaseState CurrentPhaseState => PhaseStates != null && PhaseStates.Count > 0 ? PhaseStates[0] : null;
        /// <summary>
        /// Removes the front state and takes GamePhase from the new front. When the stack empties,
        /// EndTurn and GameOver carry over and every other phase returns to Play. The removed state
        /// is then passed to presentEndPhaseState.
        /// </summary>
        public void PopPhaseState()
        {
            if (!XDebug.Verify(PhaseStates != null && PhaseStates.Count > 0))
                return;
            var gamePhase = PhaseStates[0].GamePhase;
            var robPhaseState = CurrentPhaseState;
            PhaseStates.RemoveAt(0);
            if (PhaseStates.Count > 0)
                GamePhase = PhaseStates[0].GamePhase;
            else
            {
                GamePhase = gamePhase switch
                {
                    GamePhaseT.EndTurn => GamePhaseT.EndTurn,
                    GamePhaseT.GameOver => GamePhaseT.GameOver,
                    _ => GamePhaseT.Play
                };
            }
            presentEndPhaseState(robPhaseState);
        }

        public void presentEndPhaseState(PhaseState phaseState)
        {
            // Simulations skip presentation. The queued callback lets the finished state present
            // its end, then refreshes the game controller's action indicators.
            if (IsPresentation)
            {
                using (var presentation = Presentation.Build(this, "PresentEndPhaseState"))
                {
                    if (presentation.IsActive)
                    {
                        presentation.Sequence(Globals.GameIid, PresentationChannel.All, 0, 0, () =>
                        {
                            phaseState.PresentEnd(presentation);
                            SceneSingleton<GameController>.Instance.UpdateActionIndicators();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// An active phase state alone decides who may act, even off turn. Without one, the player
        /// must be on turn and alive, and the phase must be Play, GameOver or EndTurn.
        /// </summary>
        public bool CanPerformAnyAction(int playerIndex)
        {
            if (!IsGameStarted)
                return false;
            if(!IsValidPlayerIndex(playerIndex))
                return false;
            var phaseState = CurrentPhaseState;
            if (phaseState != null)
                return phaseState.CanAct(this, playerIndex);

            if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex))
                return false;

            if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver && GamePhase != GamePhaseT.EndTurn)
                return false;

            return true;
        }

        /// <summary>
        /// Stricter than CanPerformAnyAction: any pending phase state blocks, and EndTurn is not
        /// allowed.
        /// </summary>
        public bool CanPerformNormalTurnActions(int playerIndex)
        {
            if (!IsGameStarted)
                return false;
            if (!IsValidPlayerIndex(playerIndex))
                return false;
            if(CurrentPhaseState != null)        // There's pending actions, so can't commence normal actions
                return false;

            if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex))
                return false;
            if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver)
                return false;

            return true;
        }

        /// <summary>
        /// A single bit for one seat; seat 2 gives 4.
        /// </summary>
        public uint RevealMask(int playerIndex)
        {
            return (uint)(1 << playerIndex);
        }

        public uint TeamRevealMask(int playerIndex)
        {
            switch (GameMode)
            {
                case GameMode.TwoHeadedGiant:
                    // Sets both bits of the seat's team. Seat 3 is team 1, giving 3 << 2 = 12,
                    // binary 1100. Other modes set the seat's own bit.
                    return (uint)(3 << ((playerIndex / 2) * 2));
                default:
                    return (uint)(1 << playerIndex);
            }
        }

        public int GetDefaultPlayerIndexFromTeamAndLaneIndex(int teamIndex, int laneIndex)
        {
            switch (GameSetup.gameMode)
            {
                // Lanes 0–6 map to the team's first seat and 7–12 to its second, so the shared
                // lane 6 defaults to the primary seat.
                case GameMode.TwoHeadedGiant: return teamIndex * 2 + (laneIndex <= 6 ? 0 : 1);   // I think where the presentation is concerned, the team is the effective player
                default: return teamIndex;
            }
        }

        /// <summary>
        /// Only flagged abilities consume a new IID. That advances curIid, which changes the
        /// checksum unless IgnoreIid is set.
        /// </summary>
        public IID GenerateAbilityIid(SCardAbility.Flags flags, IID sourceIid)
        {
            if ((flags & SCardAbility.Flags.AbilityIid) == 0)
                return sourceIid;   // Flag not set, use the IID of the source (card, modifier, etc...)
            return GenerateIID();
        }

        public void OnBeforeJsonSerialize(BrisaTec.Util.Json.OptionFlags flags)
        {
        }

        /// <summary>
        /// Rebuilds the teams and links loaded objects to this game in order: fresh teams, each
        /// team's load step, self passes for players then phase states, then post passes for
        /// players then phase states. Every post step therefore runs after all self steps. A
        /// failure in a team step, a self step or a player post step returns early and skips
        /// everything after it, including the version stamp. A missing setup does nothing.
        /// </summary>
        public void OnAfterJsonDeserialize(BrisaTec.Util.Json.OptionFlags flags)
        {
            if (!XDebug.Verify(GameSetup != null))
                return;
            teams = new STeam[2];
            for (int ii = 0; ii < teams.Length; ++ii)
            {
                teams[ii] = new STeam(this, ii);
            }

            for (int ii = 0; ii < teams.Length; ++ii)
            {
                if (!teams[ii].OnAfterJsonDeserialize(this, ii))
                    return;
            }

            foreach (SPlayer sp in players)
            {
                if (!XDebug.Verify(sp != null) || !sp.OnAfterJsonDeserialize1Self(this))
                    return;
            }
            if (PhaseStates != null)
            {
                foreach (var phaseState in PhaseStates)
                {
                    if (XDebug.Verify(phaseState != null) && !phaseState.OnAfterJsonDeserialize1Self(this))
                        return;
                }
            }

            foreach (SPlayer sp in players)
            {
                if (!XDebug.Verify(sp != null) || !sp.OnAfterJsonDeserialize2Post(this))
                    return;
            }
            if (PhaseStates != null)
            {
                foreach (var phaseState in PhaseStates)
                {
                    if (XDebug.Verify(phaseState != null))
                        phaseState.OnAfterJsonDeserialize2Post(this);
                }
            }
            // Stamped last, so only a game that got through every step carries the current
            // version.
            GameSetup.Version = XVersion.Current;
        }

        /// <summary>
        /// With no recorded actions the game must still be on turn 0. Otherwise every action must
        /// exist, and this game's checksum from 0 must equal the last action's PostChecksum.
        /// </summary>
        public bool ValidateHistory(GameHistory history)
        {
            if (history == null || history.GameActionCount == 0)
                return XDebug.Verify(turn == 0);
            for (int ii = 0; ii < history.GameActionCount; ++ii)
            {
                if (!XDebug.Verify(history[ii] != null))
                    return false;
            }
            return XDebug.Verify(Checksum(0) == history.GameAction(history.GameActionCount - 1).PostChecksum);
        }
        /// <summary>
        /// Neither field is checksummed or printed. Clone copies EffectInvocationId but not
        /// CurrentGameAction.
        /// </summary>
        [NonSerialized]
        public GameAction CurrentGameAction;
        [NonSerialized]
        public int EffectInvocationId;
    }
}
