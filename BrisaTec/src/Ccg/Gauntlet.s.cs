/*
 * Tracks one player's gauntlet run: drafting a card collection, building a deck from it, fighting
 * a series of stage bouts with a limited number of lives, and collecting rewards. Begin moves
 * State to Drafting, SetDeck to OnDeck, HandleNextBout to InCombat, and Complete returns it to
 * OnDeck or ends the run as Complete or None; CompleteLevel then raises Level. Gold earned per
 * bout is held in RewardsEscrow by GetRewards and paid out, together with emblem and loot rewards,
 * by GetFinalRewards. PostReceiveFixup rebuilds the draft after the state has been received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class GauntletState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData
	{
		/// <summary>
		/// InProgress treats every value except None and Expired as a live run; HasNextBout also
		/// excludes Complete.
		/// </summary>
		public enum EState
		{
			None,
			Expired,
			Drafting,
			OnDeck,
			InCombat,
			Complete,
		}

		public enum EAction
		{
			Start,
			Deck,
			Yield,
			Next,
			Continue,
			CollectReward,
		}

		/// <summary>
		/// One opponent bout, identified by level and index within that level; Complete requires it
		/// to be InProgress and marks it Won or Lost.
		/// </summary>
		[Serializable]
		public class GauntletStage
		{
			public enum EState
			{
				None,
				InProgress,
				Won,
				Lost,
			}

			public int StageLevel;
			public int StageIndex;
			public DBID Id;
			public string Name;
			public GUID Art;
			public uint Params;
			public EState State;
			public SGame GameState;
			public GameHistory GameHistory;

			private GauntletStage()
			{
			}

			public GauntletStage(int stageLevel, int stageIndex, DBID id)
			{
				State = EState.None;
				StageLevel = stageLevel;
				StageIndex = stageIndex;
				Id = id;
				GameState = null;
			}
		}

		// targeting a week but not sure
		public static long Expiry = 24 * 60 * 60 * 1000 * 7;

		public long PersistenceSequenceNumber;
		public long StartTime;
		public long LastPlayTime;
		public EState State;
		public int Lives;
		/// <summary>
		/// Starts at 1 and only CompleteLevel raises it; clear and reset leave it alone, so it
		/// carries over between runs.
		/// </summary>
		public int Level = 1;
		/// <summary>
		/// Index into Stages of the current bout.
		/// </summary>
		public int Stage;
		public int Rounds;
		public HashSet<GUID> Relics;
		public CardList Collection;
		public HashSet<ManaType> AvailableDraftColors;
		public Deck Deck;
		public SDraft DraftState;
		public int MinDeckSize;
		public GauntletStage[] Stages;
		/// <summary>
		/// Accumulates gold from every bout; clear does not touch it, and only GetFinalRewards
		/// empties it.
		/// </summary>
		public Rewards RewardsEscrow;

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		long ISequencedPersistenceData.PersistenceSequenceNumber { get => PersistenceSequenceNumber; set => PersistenceSequenceNumber = value; }

		/// <summary>
		/// Wipes run data but leaves State, Level, MinDeckSize, Rounds and RewardsEscrow unchanged,
		/// so each caller sets State itself.
		/// </summary>
		private void clear()
		{
			Lives = 0;
			Stage = 0;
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
			if(reason != null)
			{
				XDebug.Log("Reset gauntlet state: {0}", reason);
			}
			State = EState.None;
			StartTime = 0;
			LastPlayTime = 0;
			clear();
		}

		/// <summary>
		/// Setting Expired makes InProgress false while still telling callers why the run ended.
		/// </summary>
		private void expire()
		{
			XDebug.Log("Expired gauntlet state");
			State = EState.Expired;
			clear();
		}

		private static SDraftParameters getDraftParameters()
		{
			return SDraftParameters.GetOrLoadFromResource("DraftParameters");
		}

		private static SDraftParameters getAiDraftParameters()
		{
			return SDraftParameters.GetOrLoadFromResource("DraftParameters");
		}

		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
		}

		/// <summary>
		/// Returns false if a drafting state arrives without its collection, colour set or draft,
		/// and otherwise true. The draft is re-initialised with a null rng and the same Relics,
		/// Collection and colour set instances. If the parameters fail to load, only that Init is
		/// skipped. Relics is non-null after every true return.
		/// </summary>
		public bool PostReceiveFixup()
		{
			if(State == EState.Drafting)
			{
				if(!XDebug.Verify(Collection != null, new ParamGuard()))
					return false;

				if(!XDebug.Verify(AvailableDraftColors != null, new ParamGuard()))
					return false;

				if(!XDebug.Verify(DraftState != null, new ParamGuard()))
					return false;

				XHashSet.GetOrCreate(ref Relics);
				var parameters = getDraftParameters();
				if(XDebug.Verify(parameters != null, new ParamGuard()))
					DraftState.Init(null, parameters, Relics, Collection, AvailableDraftColors);
			}

			XHashSet.GetOrCreate(ref Relics);

			return true;
		}


		/// <summary>
		/// False for a null deck; e.g. with MinDeckSize 30, a 29-card deck is invalid.
		/// </summary>
		public bool IsDeckValid // by number of cards
		{
			get { return Deck != null && Deck.Count >= MinDeckSize; }
		}

		public bool InProgress => State != EState.None && State != EState.Expired;
		public bool HasNextBout => InProgress && State != EState.Complete;
		public int StageCount => Stages == null ? 0 : Stages.Length;

		/// <summary>
		/// Every condition must hold, including that the entry at Stages[Stage] exists and is
		/// InProgress, so a stage stored by HandleNextBout at another index does not count.
		/// </summary>
		public bool InCombat
		{
			get
			{
				return IsDeckValid
					&& State == EState.InCombat
					&& Stages != null
					&& Stage >= 0
					&& Stage < Stages.Length
					&& Stages[Stage] != null && Stages[Stage].State == GauntletStage.EState.InProgress;
			}
		}

		/// <summary>
		/// Advances from Drafting without checking the deck; DraftState is dropped in every state.
		/// </summary>
		public void SetDeck()
		{
			if(State == EState.Drafting)
			{
				State = EState.OnDeck;
				Stage = 0;
			}

			DraftState = null;
		}

		/// <summary>
		/// Returns null on success or a short error message. Cardback parts are checked only when
		/// they are set and an unlocked set is supplied. A non-null deck is first pruned against
		/// the drafted Collection, so cards outside it are dropped before the new Deck is built. A
		/// null deck keeps the stored Deck and only revalidates it.
		/// </summary>
		public string SetDeck(CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, HashSet<GUID> unlockedCardbacks)
		{
			if(!Deck.ValidateName(name))
				return "Invalid deck name";

			if(!Deck.ValidateDeckArt(art))
				return "Invalid deck art";

			if(cardback.CardbackBackground != GUID.Invalid && unlockedCardbacks != null && !unlockedCardbacks.Contains(cardback.CardbackBackground))
				return "Invalid card background";

			if(cardback.CardbackTrim != GUID.Invalid && unlockedCardbacks != null && !unlockedCardbacks.Contains(cardback.CardbackTrim))
				return "Invalid card trim";

			if(deck != null)
			{
				deck.Prune(Collection, false); // must match badge checks
				Deck = new Deck(DBID.Invalid,
					name,
					art,
					cardback,
					0, 0,
					deck.Count,
					DeckFlags.Gauntlet,
					Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path),
					Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power),
					deck.CardColorFlags);
					Deck.SetAllCards(deck);
				Deck.SetPlayerModifiers(playerModifiers, Relics);
			}

			if(!IsDeckValid)
				return "Invalid deck";

			// don't clear anything; because, if the deck is valid, we're sure we aren't violating constraints

			if(State == EState.Drafting)
			{
				State = EState.OnDeck;
				Stage = 0;
			}

			LastPlayTime = XTime.Milliseconds;

			DraftState = null;

			return null;
		}

		/// <summary>
		/// Returns false before changing anything if the draft parameters or the level data are
		/// missing. Otherwise it resets the run, takes Lives from the level data, starts with empty
		/// relics and collection, and makes every draft colour available.
		/// </summary>
		public bool Begin(Rng rng)
		{
			var parameters = getDraftParameters();
			if(!XDebug.Verify(parameters != null, new ParamGuard()))
				return false;

			var levelData = MTSingleton<WorldDatabase>.Instance.GetGauntletLevelData(Level);
			if(!XDebug.Verify(levelData != null, new ParamGuard()))
				return false;

			// clear everything we could pick up from Render

			reset("begin");
			StartTime = LastPlayTime = XTime.Milliseconds;
			State = EState.Drafting;
			Lives = levelData.Lives;
			Stage = 0;
			Relics = new HashSet<GUID>();
			Collection = new CardList();
			AvailableDraftColors = new HashSet<ManaType>();
			// Adds each ManaType from Blue while its numeric value is below 6.
			for(var mt = ManaType.Blue; (int)mt < 6; mt += 1)
			{
				AvailableDraftColors.Add(mt);
			}
			// The draft receives the same Relics, Collection and colour set instances that this
			// object keeps.
			DraftState = new SDraft(rng, parameters, Relics, Collection, AvailableDraftColors, 0);
			MinDeckSize = parameters.MinDeckSize;
			Stages = null;

			return true;
		}

		/// <summary>
		/// Logs a warning and yields null outside OnDeck and InCombat, and yields null when Stage
		/// is out of range; the stored entry itself may still be null.
		/// </summary>
		private GauntletStage currentStage
		{
			get
			{
				if(!XDebug.VerifyWarn(State == EState.OnDeck || State == EState.InCombat, new ParamGuard()))
					return null;

				if(!XDebug.Verify(Stages != null && Stage >= 0 && Stage < Stages.Length, new ParamGuard()))
					return null;

				return Stages[Stage];
			}
		}

		public string CurrentOpponentName
		{
			get
			{
				var stage = currentStage;
				if(!XDebug.VerifyWarn(stage != null, new ParamGuard()))
					return null;

				return stage.Name;
			}
		}

		public GUID CurrentOpponentArt
		{
			get
			{
				var stage = currentStage;
				if(!XDebug.VerifyWarn(stage != null, new ParamGuard()))
					return GUID.Invalid;

				return stage.Art;
			}
		}

		// not the nicest convention - but - we need to create this object in No-Host
		// and then send it in the Render snapshot
		public bool HandleNextBout(GauntletStage stage)
		{
			// Rejects a stage that belongs to another level or whose index is outside that level's
			// stage count. The array is created on the first bout, which must be index 0, and is
			// sized to the level's stage count. Each stage is stored at its own index, replacing
			// any earlier entry. Stage is not changed here.
			if(!XDebug.Verify(stage != null, new ParamGuard()))
				return false;

			if(!XDebug.Verify(stage.StageLevel == Level, new ParamGuard()))
				return false;

			var numStages = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(Level);
			if(!XDebug.Verify(numStages > 0, new ParamGuard()))
				return false;

			if(!XDebug.Verify(stage.StageIndex >= 0 && stage.StageIndex < numStages, new ParamGuard()))
				return false;

			if(Stages == null)
			{
				// this is a bit of a hack
				if(!XDebug.Verify(stage.StageIndex == 0, new ParamGuard()))
					return false;

				Stages = new GauntletStage[numStages];
			}

			Stages[stage.StageIndex] = stage;
			State = EState.InCombat;

			return true;
		}

		private static DBID generateGameId(int stage)
		{
			return DBID.Generate(DBID.Class.Game, stage);
		}

		/// <summary>
		/// A win marks the stage Won, then either finishes the run on the last stage or advances
		/// Stage. With the lose flag set, the stage is marked Lost and one life is spent, retrying
		/// the same stage. For example, with 2 lives, losing at stage 1 leaves 1 life and OnDeck;
		/// losing again sets Lives to 0 and Complete. With neither flag set, the stage is marked
		/// Lost but no life is spent.
		/// </summary>
		public void Complete(int stage, DBID dbid, bool won, bool lose)
		{
			if(!XDebug.Verify(Stages != null && stage >= 0 && Stages.Length > stage && Stages[stage] != null, new ParamGuard()))
				return;

			if(!XDebug.Verify(State == EState.InCombat, new ParamGuard()))
				return;

			if(!XDebug.Verify(Stage == stage && Stages[Stage].Id == dbid && Stages[Stage].State == GauntletStage.EState.InProgress, new ParamGuard()))
				return;

			if(won)
			{
				Stages[Stage].State = GauntletStage.EState.Won;

				if(Stage >= Stages.Length - 1)
				{
					State = EState.Complete;
				}
				else
				{
					Stage++;
					State = EState.OnDeck;
				}
			}
			else
			{
				if(lose)
				{
					Stages[Stage].State = GauntletStage.EState.Lost;
					if(Lives > 1)
					{
						Lives--;
						State = EState.OnDeck;
					}
					else
					{
						Lives = 0;
						State = Stage == 0 ? EState.None : EState.Complete;
					}
					// Ending the run at stage 0 on a standalone client clears the local
					// in-progress flag and saves.
					if(State == EState.None && ClientController.Instance.IsStandAlone)
					{
						ClientController.Instance.GauntletInProgress = false;
						ClientController.Instance.SaveLocal(false, true);
					}
				}
				else
				{
					Stages[Stage].State = GauntletStage.EState.Lost;

					State = EState.OnDeck;
				}
			}

			LastPlayTime = XTime.Milliseconds;
		}

		/// <summary>
		/// Acts only after the final stage has been won with the given game id. Level is capped at
		/// the database's level count: with 3 levels, Level 3 stays 3.
		/// </summary>
		public void CompleteLevel(int level, DBID dbid)
		{
			if(!XDebug.Verify(Level == level, new ParamGuard()))
				return;

			if(!XDebug.Verify(Stages != null && Stages.Length != 0 && Stages[Stages.Length - 1] != null, new ParamGuard()))
				return;

			if(!XDebug.Verify(State == EState.Complete, new ParamGuard()))
				return;

			if(!XDebug.Verify(Stage == Stages.Length - 1
				&& Stages[Stage].Id == dbid
				&& Stages[Stage].State == GauntletStage.EState.Won, new ParamGuard()))
				return;

			// increment level
			if(XDebug.Verify(Level < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels(), new ParamGuard()))
				Level++;
		}

		/// <summary>
		/// Unlike reset, also clears the standalone client's in-progress flag and saves locally.
		/// </summary>
		public void Reset(string reason)
		{
			reset(reason);
			if(ClientController.Instance.IsStandAlone)
			{
				ClientController.Instance.GauntletInProgress = false;
				ClientController.Instance.SaveLocal(false, true);
			}
		}

		/// <summary>
		/// Builds the standard rewards and adds the perfect-run coin and bonus-pool gold when the
		/// final stage is won. All gold is then moved into RewardsEscrow, so the returned rewards
		/// carry no gold, and a gauntlet stage entry recording win or loss is appended.
		/// </summary>
		public Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, GameResult gameResult, IPlayerData playerData)
		{
			if(!XDebug.Verify(Stages != null
				&& Stage < Stages.Length
				&& Stages[Stage] != null
				&& gameResult != null
				&& playerData != null, new ParamGuard()))
				return null;

			var result = gameResult.GetPlayerResult(playerData.AccountId);

			if(!XDebug.Verify(result != null, new ParamGuard()))
				return null;

			var rewards = GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Gauntlet", 1.0f, true, true, true, false, false, true, true);

			if(Stage == Stages.Length - 1 && result.IsWinner)
			{
				rewards.AddGold(serverSettings.GameSettings.PerfectGauntletExtraCoin);
				var extra = ExtractTrickleGoldFromBonusPools(serverSettings.GameSettings, playerData, false, 0, serverSettings.GameSettings.PerfectGauntletExtraBonusCoin, true);
				rewards.AddGold(extra);
			}

			foreach(var reward in rewards)
			{
				var type = reward.type;

				// defer giving out rewards until we've completed level
				if(type == Rewards.Type.Gold)
				{
					if(RewardsEscrow == null)
					{
						RewardsEscrow = new Rewards();
					}
					RewardsEscrow.AddGold(reward.value.iValue);
					reward.value.iValue = 0;
				}
			}

			// Gold entries zeroed by the loop above have value 0 and are dropped here.
			rewards.rewards.RemoveAll(reward =>
			{
				if(reward.type == Rewards.Type.Gold)
					if(reward.value.iValue == 0)
						return true;

				return false;
			});

			rewards.AddGauntletStage(Stage, Stages[Stage].Id, result.IsWinner, result.IsLoser);

			return rewards;
		}

		/// <summary>
		/// Merges and clears the escrow, so escrowed gold is paid out only once. If Stages has no
		/// entry at Stage, it falls back to Stage - 1. An emblem may be awarded for the most recent
		/// won stage. The relic loot table and the level-advance entry are added only when the
		/// level's final stage was won, and the level entry only below the top level.
		/// </summary>
		public Rewards GetFinalRewards(IServerSettings serverSettings, IPlayerData playerData, BrisaTec.Util.IRng rng)
		{
			if(!XDebug.Verify(playerData != null, new ParamGuard()))
				return null;

			if(!XDebug.Verify(State == EState.Complete || State == EState.OnDeck, new ParamGuard()))
				return null;

			// If player lost last stage, borrow from Stage - 1.
			var lastStage = Stages?.ElementAtOrDefault(Stage);
			if(lastStage == null && Stage > 0)
				lastStage = Stages?.ElementAtOrDefault(Stage - 1);
			if(lastStage == null)
				return null;

			// boss extra escrow
			var rewards = new Rewards();
			rewards = Rewards.Merge(rewards, RewardsEscrow);
			RewardsEscrow = null;

			// Look back to the last win
			var lastWinStage = lastStage.State == GauntletState.GauntletStage.EState.Won ? lastStage.StageIndex : lastStage.StageIndex - 1;
			if(lastWinStage >= 0 && XDebug.Verify(Stages[lastWinStage]?.State == GauntletState.GauntletStage.EState.Won, new ParamGuard()))
			{
				// lastWinStage is used both as the array index and as the stage index, since
				// HandleNextBout stores each stage at its StageIndex.
				var stageData = MTSingleton<WorldDatabase>.Instance.GetGauntletData(Stages[lastWinStage].StageLevel, lastWinStage);
				// An emblem is given when the roll is at most EmblemChance.
				if(XDebug.Verify(stageData != null, new ParamGuard()) && rng.GenerateInt(100) <= stageData.EmblemChance)
					rewards.AddEmblems(1);
			}

			// Only give these rewards for completing the full gauntlet level.
			if(lastStage.StageIndex == Stages.Length - 1 && lastStage.State == GauntletState.GauntletStage.EState.Won)
			{
				AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.RandomUnownedRelicTable);

				if(Level < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels())
				{
					rewards.AddGauntletLevel(Level, lastStage.Id);
				}
			}

			return rewards;
		}
	}
}
