/*
 * Holds one player's arena run and moves it through its states. Begin resets the run and starts a
 * draft, SetDeck or OnDeck moves a finished draft to OnDeck, HandleNextBout records each opponent
 * stage, and HandleBoutResult records outcomes until the ninth stage marks the run Complete.
 * Drafted cards, relics and colours live in Collection, Relics and AvailableDraftColors, and the
 * SDraft is built over those sets, so PostReceiveFixup rebuilds the draft over them after the
 * object is received. GetRewards holds each bout's gold in RewardsEscrow, and GetFinalRewards pays
 * it out together with loot chosen by win count.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;
using static BrisaTec.Util.Json;

using UnityEngine;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class ArenaState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData, IPersistenceData
    {
        /// <summary>
        /// Expressed in milliseconds: 60 days × 86,400,000 ms per day = 5,184,000,000.
        /// </summary>
        public static long Expiry = 5184000000L; // 60 days
        public static ManaType ColorRange = ManaType.Green;

        /// <summary>
        /// One opponent slot of the run, kept in Stages at StageIndex, which HandleNextBout and
        /// HandleBoutResult require to be 0 through 8.
        /// </summary>
        [Serializable]
        public class ArenaStage
        {
            public enum EState
            {
                None,
                InProgress,
                Won,
                Lost
            }

            public int StageIndex;
            public DBID Id;
            public string Name;
            public GUID Art;
            public uint Params;
            public EState State;
            public SGame GameState;
            public GameHistory GameHistory;

            /// <summary>
            /// Private parameterless constructor, so code outside the class must supply an index
            /// and id.
            /// </summary>
            ArenaStage()
            {
            }

            /// <summary>
            /// A new stage starts with no result (EState.None) and no game state.
            /// </summary>
            public ArenaStage (int stageIndex, DBID id)
            {
                State = EState.None;
                StageIndex = stageIndex;
                Id = id;
                GameState = null;
            }
        }

        /// <summary>
        /// Declaration order matters: GetFinalRewards compares with &gt;=, so only BonusDraft,
        /// OnDeck and Complete pass its check.
        /// </summary>
        public enum EState
        {
            None,
            Expired,
            Drafting,
            BonusDraft,
            OnDeck,
            Complete
        }

        public long PersistenceSequenceNumber;
        public long StartTime;
        public long LastPlayTime;
        public EState State;
        /// <summary>
        /// Index into Stages of the next bout; HandleBoutResult advances it.
        /// </summary>
        public int Stage;
        public int Wins;
        public int Losses;
        public HashSet<GUID> Relics;
        public CardList Collection;
        public HashSet<ManaType> AvailableDraftColors;
        public Deck Deck;
        public ArenaState.ArenaStage[] Stages;
        public SDraft DraftState;
        /// <summary>
        /// Set from the draft parameters by Begin; clear leaves it alone, so it keeps its value
        /// until the next Begin.
        /// </summary>
        public int MinDeckSize;
        /// <summary>
        /// Gold held back by GetRewards until GetFinalRewards hands it out; clear does not touch
        /// it.
        /// </summary>
        public Rewards RewardsEscrow;

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }

        #region ISequencedPersistenceData
        /// <summary>
        /// Explicit interface implementation that exposes the public field, so persistence code and
        /// direct callers read the same value.
        /// </summary>
        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get
            {
                return PersistenceSequenceNumber;
            }
            set
            {
                PersistenceSequenceNumber = value;
            }
        }
        #endregion

        /// <summary>
        /// Drops all per-run data but leaves State, MinDeckSize, RewardsEscrow and
        /// PersistenceSequenceNumber for the caller to set or keep.
        /// </summary>
        private void clear()
        {
            Stage = 0;
            Wins = Losses = 0;
            Relics = null;
            Collection = null;
            AvailableDraftColors = null;
            Deck = null;
            DraftState = null;
            Stages = null;
            StartTime = LastPlayTime = 0;
        }

        private void reset(string reason)
        {
            if (reason != null)
            {
                XDebug.Log("Reset arena state: {0}", reason);
            }

            State = EState.None;
            StartTime = 0;
            LastPlayTime = 0;
            clear();
        }

        /// <summary>
        /// Marks the run Expired rather than None, so InProgress is false while the state stays
        /// distinct from a run that never started.
        /// </summary>
        private void expire()
        {
            XDebug.Log("Expired arena state");

            State = EState.Expired;

            clear();
        }

        /// <summary>
        /// Callers work on the Clone result, and initParams raises TargetRounds on that object.
        /// </summary>
        private SDraftParameters getDraftParameters()
        {
            return SDraftParameters.GetOrLoadFromResource("DraftParameters").Clone();
        }

        #region IJsonSerializeReceiver
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            // A deserialized deck without a name gets the localized default draft-deck name.
            if (Deck != null && Deck.Name == null)
            {
                Deck.Name = Localization.Get("DraftDeck");
            }
        }

        public bool PostReceiveFixup()
        {
            // In all cases, if Relics is null, create a new one, before the draft shares it.
            XHashSet.GetOrCreate(ref Relics);

            // A draft in progress is rebuilt over this object's Relics, Collection and
            // AvailableDraftColors, so the draft adds to the same sets that are saved; if any of
            // them is missing the fixup fails.
            if (State == EState.Drafting)
            {
                if (!XDebug.Verify(Collection != null, ParamGuard.Default) ||
                    !XDebug.Verify(AvailableDraftColors != null, ParamGuard.Default) ||
                    !XDebug.Verify(DraftState != null, ParamGuard.Default))
                {
                    return false;
                }

                // If the parameters fail to load, the draft is left without Init but the method
                // still returns true.
                SDraftParameters draftParams = getDraftParameters();
                if (XDebug.Verify(draftParams != null, ParamGuard.Default))
                {
                    DraftState.Init(null, draftParams, Relics, Collection, AvailableDraftColors);
                }
            }

            // Because the parameters are reloaded here, a bonus draft needs its bonus picks added
            // to TargetRounds again through initParams before Init.
            if (State == EState.BonusDraft)
            {
                if (!XDebug.Verify(Collection != null, ParamGuard.Default) ||
                    !XDebug.Verify(AvailableDraftColors != null, ParamGuard.Default) ||
                    !XDebug.Verify(DraftState != null, ParamGuard.Default))
                {
                    return false;
                }

                SDraftParameters draftParams = getDraftParameters();
                if (XDebug.Verify(draftParams != null, ParamGuard.Default))
                {
                    this.initParams(draftParams);
                    DraftState.Init(null, draftParams, Relics, Collection, AvailableDraftColors);
                }
            }

            // Also true for states that have no draft to rebuild.
            return true;
        }
        #endregion IJsonSerializeReceiver

        /// <summary>
        /// A win counts twice as much as a loss, scaled by 150: 3 wins and 2 losses give (6 + 2) ×
        /// 150 = 1200.
        /// </summary>
        public static int CalculateArenaMmr(int wins, int losses)
        {
            return (wins * 2 + losses) * 150;
        }

        /// <summary>
        /// Linear scale that maps 1200 (8 × 150) to 49999; multiplying before dividing keeps
        /// precision, e.g. 600 × 49999 / 1200 = 24999 after integer division.
        /// </summary>
        public static int ArenaMmrToRpEquivalent(int arenaMmr)
        {
            const int maxRpEquiv = 49999; // Rank 10
            const int maxArenaMmrEquiv = 8 * 150;
            return arenaMmr * maxRpEquiv / maxArenaMmrEquiv;
        }

        public int ArenaMmr { get { return CalculateArenaMmr(Wins, Losses); } }
        /// <summary>
        /// A null deck is never valid; otherwise the deck needs at least MinDeckSize cards.
        /// </summary>
        public bool IsDeckValid { get { return Deck == null ? false : (Deck.Count >= MinDeckSize); } }
        /// <summary>
        /// Any state except None and Expired counts as in progress, Complete included.
        /// </summary>
        public bool InProgress { get { return State != EState.None && State != EState.Expired; } }
        public bool HasNextBout { get { return InProgress && State != EState.Complete; } }
        public bool IsReady { get { return State == EState.OnDeck && IsDeckValid; } }
        public bool CanEditDeck { get { return State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck; } }

        // state transitions

        public string SetDeck(CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, HashSet<GUID> unlockedCardbacks)
        {
            // Returns null on success or a short error message. Name and art are checked first,
            // and each cardback part is checked against unlockedCardbacks only when that set is
            // given and the part is not GUID.Invalid.
            if (!Deck.ValidateName(name))
            {
                return "Invalid deck name";
            }

            if (!Deck.ValidateDeckArt(art))
            {
                return "Invalid deck art";
            }

            if (cardback.CardbackBackground != GUID.Invalid && unlockedCardbacks != null && !unlockedCardbacks.Contains(cardback.CardbackBackground))
            {
                return "Invalid card background";
            }

            if (cardback.CardbackTrim != GUID.Invalid && unlockedCardbacks != null && !unlockedCardbacks.Contains(cardback.CardbackTrim))
            {
                return "Invalid card trim";
            }

            // A given card list is pruned against the drafted Collection and replaces the deck;
            // with no list, only the name, art and cardback of the existing deck change. If both
            // are null, the IsDeckValid check below fails.
            if (deck != null)
            {
                // DBID id, string name, GUID art, DeckCardback cardback, long created, long modified, int version, DeckFlags flags, 
                // GUID path, GUID power, List<ManaType> colorFlags, Dictionary<CompactGameMode, WinLossTie> stats
                deck.Prune(Collection, false);
                Deck = new Deck(DBID.Invalid, name, art, cardback, 0, 0, deck.Count, DeckFlags.Arena, Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path), Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power), deck.CardColorFlags, null);
                Deck.SetAllCards(deck);
                Deck.SetPlayerModifiers(playerModifiers, Relics);
            }
            else if (Deck != null)
            {
                Deck.Name = name;
                Deck.Art = art;
                Deck.Cardback = cardback;
            }

            // On this failure the new or renamed Deck stays in place.
            if (!IsDeckValid)
            {
                return "Invalid deck";
            }

            // While draft rounds remain, the deck is kept but the state stays in the draft.
            if (DraftState != null && DraftState.Round < DraftState.TargetRounds)
            {
                return null;
            }

            // The draft is finished, so the run moves on to bouts and the draft is dropped.
            State = EState.OnDeck;
            DraftState = null;
            LastPlayTime = XTime.Milliseconds;
            return null;
        }

        /// <summary>
        /// Forces OnDeck from any deck-editing state and discards the draft, without the deck
        /// checks that SetDeck makes; any other state is rejected.
        /// </summary>
        public void OnDeck()
        {
            if (!XDebug.Verify(State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck, ParamGuard.Default))
            {
                return;
            }

            // no-op for initial deck construction
            State = EState.OnDeck;
            DraftState = null;
        }

        /// <summary>
        /// Loads the draft parameters before resetting, so a failed load returns false and leaves
        /// the previous run untouched. It then creates fresh sets that the new SDraft shares,
        /// offering each ManaType from Blue up to, but not including, Clear.
        /// </summary>
        public bool Begin(Rng rng)
        {
            SDraftParameters draftParams = getDraftParameters();
            if (!XDebug.Verify(draftParams != null, ParamGuard.Default))
            {
                return false;
            }

            reset("begin arena");
            StartTime = XTime.Milliseconds;
            State = EState.Drafting;
            Stage = 0;
            Wins = Losses = 0;
            Relics = new HashSet<GUID>();
            Collection = new CardList();
            AvailableDraftColors = new HashSet<ManaType>();
            for (ManaType type = ManaType.Blue; type < ManaType.Clear; type++)
            {
                AvailableDraftColors.Add(type);
            }
            DraftState = new SDraft(rng, draftParams, Relics, Collection, AvailableDraftColors, 0);
            MinDeckSize = draftParams.MinDeckSize;
            // Stages is created later by the first HandleNextBout or HandleBoutResult.
            Stages = null;
            return true;
        }

        /// <summary>
        /// Returns null outside OnDeck or when Stage is out of range, and also when that slot has
        /// not been filled yet.
        /// </summary>
        private ArenaStage currentStage
        {
            get
            {
                if (!XDebug.VerifyWarn(State == EState.OnDeck, ParamGuard.Default))
                {
                    return null;
                }
                if (!XDebug.Verify(Stages != null && Stage >= 0 && Stage < Stages.Length, ParamGuard.Default))
                {
                    return null;
                }

                return Stages[Stage];
            }
        }

        public string CurrentOpponentName
        {
            get
            {
                ArenaState.ArenaStage stage = currentStage;
                if (!XDebug.VerifyWarn(stage != null, ParamGuard.Default))
                {
                    return null;
                }

                return stage.Name;
            }
        }

        public GUID CurrentOpponentArt
        {
            get
            {
                ArenaState.ArenaStage stage = currentStage;
                if (!XDebug.VerifyWarn(stage != null, ParamGuard.Default))
                {
                    return GUID.Invalid;
                }

                return stage.Art;
            }
        }

        /// <summary>
        /// Records the opponent for an upcoming bout. The nine-slot Stages array is created only
        /// when the first stage (index 0) arrives; a later index with no array is rejected.
        /// </summary>
        public bool HandleNextBout(ArenaState.ArenaStage stage)
        {
            if (!XDebug.Verify(stage != null, ParamGuard.Default))
            {
                return false;
            }

            if (!XDebug.Verify(stage.StageIndex >= 0 && stage.StageIndex < 9, ParamGuard.Default))
            {
                return false;
            }

            if (Stages == null)
            {
                if (!XDebug.Verify(stage.StageIndex == 0, ParamGuard.Default))
                {
                    return false;
                }

                Stages = new ArenaStage[9];
            }

            Stages[stage.StageIndex] = stage;
            State = EState.OnDeck;
            return true;
        }

        /// <summary>
        /// Grants one bonus step per two losses. With Losses = 3, bonus = 1: TargetRounds grows by
        /// BonusRoundPicks[1], and the returned max is the starting TargetRounds plus
        /// BonusRoundPicks[0]. If bonus is not below the list's Count, nothing changes and max is
        /// the unaltered TargetRounds.
        /// </summary>
        private int initParams(SDraftParameters draftParams)
        {
            int max = draftParams.TargetRounds;
            int bonus = XMath.Max(0, Losses / 2);
            if (XDebug.Verify(draftParams != null && draftParams.BonusRoundPicks != null && bonus < draftParams.BonusRoundPicks.Count, ParamGuard.Default))
            {
                // Grant prior rewards and handled
                if (bonus > 0)
                {
                    max += draftParams.BonusRoundPicks[bonus - 1];
                }

                // Current award
                draftParams.TargetRounds += draftParams.BonusRoundPicks[bonus];
            }

            return max;
        }

        /// <summary>
        /// Takes Wins, Losses and the stage record from the message; unlike HandleNextBout, any
        /// valid index may create the array. A result for the last slot (index 8) completes the
        /// run; otherwise Stage moves to the next slot, e.g. index 3 sets Stage to 4 and waits
        /// OnDeck.
        /// </summary>
        public bool HandleBoutResult(ArenaActionBoutResult_FeCl message)
        {
            if (!XDebug.Verify(message != null && message.Stage != null && message.Stage.StageIndex >= 0 && message.Stage.StageIndex < 9, 
                               ParamGuard.Default))
            {
                return false;
            }

            if (Stages == null)
            {
                Stages = new ArenaStage[9];
            }

            int stageIndex = message.Stage.StageIndex;
            Stages[stageIndex] = message.Stage;

            Wins = message.Wins;
            Losses = message.Losses;
            State = message.State;

            if (stageIndex >= Stages.Length - 1)
            {
                State = EState.Complete;
            }
            else
            {
                Stage = stageIndex + 1;
                State = EState.OnDeck;
            }

            LastPlayTime = XTime.Milliseconds;
            return true;
        }

        /// <summary>
        /// Passes the stage to DBID.Generate together with the Game class.
        /// </summary>
        static private DBID generateGameId(int stage)
        {
            return DBID.Generate(DBID.Class.Game, stage);
        }

        /// <summary>
        /// Beyond reset, a stand-alone client also clears its arena-in-progress flag and saves
        /// locally, so the cleared state persists.
        /// </summary>
        public void Reset(string reason)
        {
            reset(reason);

            if (GlobalSingleton<ClientController>.Instance.IsStandAlone)
            {
                GlobalSingleton<ClientController>.Instance.ArenaInProgress = false;
                GlobalSingleton<ClientController>.Instance.SaveLocal();
            }
        }

        /// <summary>
        /// Builds the standard rewards for the game, then moves every gold amount into
        /// RewardsEscrow (created on first use) and zeroes it in the returned set.
        /// </summary>
        public Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData,
                                 GameResult gameResult)
        {
            Rewards rewards = GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Arena");

            foreach (Rewards.Reward reward in rewards)
            {
                switch (reward.type)
                {
                    case Rewards.Type.Gold:
                        if (RewardsEscrow == null)
                        {
                            RewardsEscrow = new Rewards();
                        }
                        RewardsEscrow.AddGold(reward.value.iValue);
                        reward.value.iValue = 0;
                        break;

                    default:
                        break;
                }
            }

            // Until we pay those out
            rewards.rewards.RemoveAll(delegate(Rewards.Reward reward)
            {
                // Selects the zeroed gold entries; a gold reward that was zero to begin with is
                // dropped the same way.
                return reward.type == Rewards.Type.Gold && reward.value.iValue == 0;
            });

            return rewards;
        }

        /// <summary>
        /// Returns null without paying out unless playerData is given, State is BonusDraft or
        /// later, and Stage is a valid index into Stages.
        /// </summary>
        public Rewards GetFinalRewards(IServerSettings serverSettings, IPlayerData playerData, IRng rng)
        {
            if (!XDebug.Verify(playerData != null, ParamGuard.Default))
            {
                return null;
            }

            if (!XDebug.Verify(State >= EState.BonusDraft, ParamGuard.Default))
            {
                return null;
            }

            // No bouts have been recorded yet; the expected case is OnDeck at stage 0.
            if (Stages == null)
            {
                XDebug.Verify(State == EState.OnDeck && Stage == 0, ParamGuard.Default);
                return null;
            }

            // Verify we have the final, correct index 
            if (!XDebug.Verify(Stage >= 0 && Stage < Stages.Length, ParamGuard.Default))
            {
                return null;
            }

            // result the whole escrow roll up
            Rewards rewards = RewardsEscrow != null ? RewardsEscrow : new Rewards();
            // Escrow is cleared before the loot lookup, so a later failure still returns the gold
            // and a second call does not pay it again.
            RewardsEscrow = null;

            // Final prizes
            GUID id = MTSingleton<WorldDatabase>.Instance.GetArenaRewards(Wins);
            // Wins alone picks the prize; if no prize id or loot table is found, only the escrowed
            // gold is returned.
            if (!XDebug.Verify(id != GUID.Invalid, ParamGuard.Default))
            {
                return rewards;
            }

            LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(id);
            if (!XDebug.Verify(lootTable != null, ParamGuard.Default))
            {
                return rewards;
            }

            List<Item> items = new List<Item>();
            // Loot items are added only when generation reports Success.
            if (XDebug.Verify(lootTable.GenerateItems(items, serverSettings, playerData, rng, null) == LootTableResult.Success, ParamGuard.Default))
            {
                rewards.AddLootTableResults(items, true);
            }

            return rewards;
        }

        /// <summary>
        /// Names the arena actions, from starting a run to collecting the reward.
        /// </summary>
        public enum EAction
        {
            Start,
            Deck,
            Yield,
            Next,
            Result,
            CollectReward
        };
    }
}
