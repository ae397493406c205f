/*
 * An abstract AI base for a card game: it runs a time-boxed search loop, lists candidate moves,
 * and scores game states. Subclasses supply the per-step Think and the final ChooseAction. Either
 * Think(long,...) on a worker thread or ThinkCoroutine inside Unity frames repeats innerThink
 * until time, a minimum move count, cancellation or a failed step ends it. It then calls
 * chooseAction and finally sets ready, the flag callers poll before reading BestAction. The static
 * ListActions family turns the current game phase into GameAction candidates and hands each to an
 * IActionEvaluator through AddAction with a weight and a score modifier. EvalScore sums health,
 * mana, hand, modifier and lane terms into one score seen from one player.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Subclasses implement Think as one unit of search work and ChooseAction as the final pick,
	/// both driven by the loops below. The mutable fields here are shared between the thinking
	/// thread and whoever polls IsReady.
	/// </summary>
	public abstract class SAIBase {
		#region Interfaces 

		/// <summary>
		/// One search step; returning false ends either think loop early, as does throwing, which
		/// innerThink turns into thinkError.
		/// </summary>
		protected abstract bool Think();
		/// <summary>
		/// Called exactly once after a think loop ends; returning true is what sets hasBestAction,
		/// so a subclass must also have set bestAction by then.
		/// </summary>
		protected abstract bool ChooseAction();

		/// <summary>
		/// Receives every candidate from the list functions. Init is called once per listed player
		/// before anything else. GetNextDecisionType is polled until it returns None and picks
		/// which action families get listed and in what order. The bool Eval methods gate whether
		/// targets are enumerated at all. The uint Eval methods return a weight, where zero drops
		/// that candidate, plus a score modifier that is passed unchanged to AddAction.
		/// </summary>
		public interface IActionEvaluator {
			/// <summary>
			/// Source of randomness for listDrawCardAndShuffleChoices, both for the card count and
			/// the shuffle, so the moves offered there depend on this generator's state.
			/// </summary>
			IRng Rng { get; }
			void Init(SGame sg, SPlayer pl);
			AIDecisionType GetNextDecisionType();
			bool EvalBurn(SGame sg, SPlayer pl, SCard card);
			bool EvalSummon(SGame sg, SPlayer pl, SCard card, int lane);
			bool EvalCastSpell(SGame sg, SPlayer pl, SCard card);
			uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod);
			bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane);
			uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod);
			bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability);
			uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod);
			bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability);
			uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod);
			bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability);
			uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability, ISEntity target, out float scoremod);
			bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability);
			uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod);
			uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod);
			/// <summary>
			/// In the end-of-turn path of ListActions this is the only call made, and the evaluator
			/// must handle it without calling back into listing.
			/// </summary>
			void AddAction(SGame sg, SPlayer pl, GameAction action, uint weight, float scoreModifier);
		}

		#endregion Interfaces 

		#region Constructor & Init functions 

		/// <summary>
		/// The constructor and Init share one body, so a fresh instance and a reused one begin in
		/// the same state.
		/// </summary>
		protected SAIBase(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory) {
			init(aiData, gs, me, longtermMemory);
		}

		/// <summary>
		/// Sets SAIBase up to be reused for a new thinking session
		/// </summary>
		public virtual void Init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory) {
			init(aiData, gs, me, longtermMemory);
		}

		/// <summary>
		/// aiData must be assigned before initDiagnosticData runs, because that call sizes the
		/// per-depth arrays from aiData.halfDepths.
		/// </summary>
		private void init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory) {
			this.aiData = aiData;
			this.me = me;
			longTermMemory = longtermMemory;

			SPlayer curp = gs.players[me];
			// When the player hasn't declared EndTurnReady, an EndTurn at the Ready stage is
			// preloaded as best, so a result exists even if the search never picks anything.
			// chooseAction only ever sets hasBestAction to true, so this default survives a failed
			// ChooseAction.
			if (!curp.EndTurnReady) {
				// If a player can't decide on anything, AI will default to EndTurn
				bestAction = GameAction.BuildEndTurn(curp, EndTurnStage.Ready);
				hasBestAction = true;
			} else {
				hasBestAction = false;
			}

			ready = false;
			initDiagnosticData();
		}

		/// <summary>
		/// Resets only the result flags and the error. bestAction and the diagnostic counters keep
		/// their values until the next Init.
		/// </summary>
		public virtual void Clear() {
			ready = false;
			hasBestAction = false;
			thinkError = null;
		}
		#endregion Constructor & Init functions 

		#region Think System

		protected AIData aiData;
		protected int me;
		/// <summary>
		/// These flags are volatile because another thread reads them while the threaded Think runs
		/// on a worker; ready is written last in both loops.
		/// </summary>
		protected volatile bool isThinking;
		protected volatile bool hasBestAction;
		protected volatile bool ready;
		protected Exception thinkError;
		protected GameAction bestAction;
		protected float bestScore;
		protected SAILongTermMemory longTermMemory;
		/// <summary>
		/// Recorded only so GetDiagnostics can report which loop ran.
		/// </summary>
		private bool isThreaded;

		public bool IsReady {
			get { return ready; }
		}

		public GameAction BestAction {
			get { return bestAction; }
		}

		public bool HasBestAction {
			get { return hasBestAction; }
		}

		/// <summary>
		/// Peak memory seen minus the baseline taken at init; for example, a start of 50,000,000
		/// bytes and a peak of 62,000,000 gives 12,000,000.
		/// </summary>
		public long MaxMemory {
			get { return maxMemory - memoryAtStart; }
		}

		public long TimeSpent {
			get { return timeSpent; }
		}

		public long MovesConsidered {
			get { return totalMovesConsidered; }
		}

		/// <summary>
		/// Written by subclasses and reset to zero by initDiagnosticData.
		/// </summary>
		public long FirstMovesImproved { get; protected set; }

		public Exception ThinkError {
			get { return thinkError; }
		}

		/// <summary>
		/// Returns true if more thinking time can be expected, otherwise false.
		/// </summary>
		public bool innerThink() {
			try {
				TrackMemoryUsage();
				if (!Think()) {
					return false;
				}
			}
			catch (Exception ex) {
				XDebug.LogWarning("AI exception {0}", ex);
				thinkError = ex;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Exceptions are stored rather than rethrown. hasBestAction is never cleared here, so a
		/// default chosen in init stays in place when ChooseAction fails or returns false.
		/// </summary>
		public void chooseAction() {
			try {
				if (ChooseAction()) {
					hasBestAction = true;
				}
			}
			catch (Exception ex) {
				XDebug.LogWarning("AI exception {0}", ex);
				thinkError = ex;
			}
		}

		/// <summary>
		/// Blocking loop meant for a worker thread. It stops on cancellation, on a failed step, or
		/// only when both the time budget and mincount are met. For example, with thinktime 500 and
		/// mincount 1000, a search at 600 ms with 800 moves keeps going. chooseAction runs even
		/// after cancellation, so a result is always published.
		/// </summary>
		public void Think(long thinktime, long mincount, CancellationToken cancellationToken) {
			Stopwatch timer = new Stopwatch();
			timer.Start();
			isThinking = true;
			isThreaded = true;

			while (!cancellationToken.IsCancellationRequested) {
				if (!innerThink()) {
					break;
				}
				// Both limits are checked after each step, so the loop runs at least one step and
				// can overrun thinktime by one step's length.
				if (timer.ElapsedMilliseconds >= thinktime && totalMovesConsidered >= mincount) {
					break;
				}
			}
			chooseAction();

			isThinking = false;
			timer.Stop();
			// timeSpent accumulates across calls and is reset only by initDiagnosticData.
			timeSpent += timer.ElapsedMilliseconds;

			// A full fence so bestAction, hasBestAction and timeSpent are all published before
			// another thread can observe ready as true.
			Thread.MemoryBarrier();
			ready = true;
		}

		/// <summary>
		/// Single-threaded variant for a Unity coroutine. It uses the same stopping rule, written
		/// as "keep going while either limit is unmet". Each outer pass spends up to timeSlice ms
		/// stepping and then yields one frame. It takes no cancellation token; if the coroutine is
		/// not resumed to the end, chooseAction never runs and ready stays false.
		/// </summary>
		public IEnumerator ThinkCoroutine(long thinktime, long mincount, long timeSlice) {
			Stopwatch timer = new Stopwatch();
			timer.Start();
			isThinking = true;
			isThreaded = false;

			bool ok = true;
			while (ok && (timer.ElapsedMilliseconds < thinktime || totalMovesConsidered < mincount)) {
				long lastmsec = timer.ElapsedMilliseconds;
				long nthinks = 0;
				// Elapsed time is checked before each step and the test uses <=, so every slice
				// runs at least one step even with timeSlice 0 and can overrun by one step.
				while (timer.ElapsedMilliseconds - lastmsec <= timeSlice) { // Think for a bit
					if (!innerThink()) {
						XDebug.Log("innerThink returned false");
						ok = false;
						break;
					}
					nthinks++;
				}
				// Returning null resumes the coroutine on the next frame, which keeps the frame
				// time bounded by roughly timeSlice.
				yield return null; // Don't consume anymore time on this frame
			}
			chooseAction();

			isThinking = false;
			timer.Stop();
			timeSpent += timer.ElapsedMilliseconds;

			ready = true;
		}
		#endregion Think System

		#region Diagnostics 

		/// <summary>
		/// One summary line, one rejection line, one line per depth from 0 through halfDepths
		/// inclusive (the arrays hold halfDepths + 1 entries), then moveList if a subclass filled
		/// it.
		/// </summary>
		public virtual string GetDiagnostics() {
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("Threaded:{0}  Max memory used:{1:n0}  Time spent thinking:{2:n0} msec  Best score:{3}  Score modifier:{4}  Best depth:{5}\n",
				isThreaded,
				MaxMemory,
				timeSpent,
				bestScore,
				scoreModifier,
				bestDepth);

			sb.AppendFormat(" Moves rejected: {0:n0}   Duplicate game states discarded: {1:n0}\n", movesRejected, duplicateStates);
			for (int i = 0; i <= aiData.halfDepths; ++i) {
				sb.AppendFormat(" {0}: Moves considered: {1:n0}  Turns considered: {2:n0}\n", i, movesConsidered[i], turnsConsidered[i]);
			}
			sb.AppendFormat("First moves improved:{0}\n", FirstMovesImproved);

			if (moveList != null) {
				sb.Append(moveList);
			}

			return sb.ToString();
		}

		private void initDiagnosticData() {
			// GC.GetTotalMemory(false) reads the heap size without forcing a collection; the value
			// serves as both the baseline and the starting peak.
			maxMemory = memoryAtStart = GC.GetTotalMemory(false);
			timeSpent = 0;
			totalMovesConsidered = 0;

			FirstMovesImproved = 0;
			movesConsidered = new int[aiData.halfDepths + 1];
			turnsConsidered = new int[aiData.halfDepths + 1];
			for (int i = 0; i < aiData.halfDepths; ++i) {
				movesConsidered[i] = 0;
				turnsConsidered[i] = 0;
			}
			movesRejected = 0;
			duplicateStates = 0;
			bestDepth = 0;
			scoreModifier = 0;
			moveList = null;
		}

		/// <summary>
		/// Keeps a running maximum of usedMemorySize as reported by MemoryChecker under the "AI"
		/// tag; it is called from innerThink before every step.
		/// </summary>
		protected void TrackMemoryUsage() {
			var stats = MemoryChecker.UpdateMemoryStats("AI");
			if (stats.usedMemorySize > maxMemory) {
				maxMemory = stats.usedMemorySize;
			}
		}

		private long memoryAtStart;
		private long maxMemory;
		private long timeSpent;
		protected long totalMovesConsidered;
		protected int[] movesConsidered;
		protected int movesRejected;
		protected int duplicateStates;
		protected int[] turnsConsidered;
		public int bestDepth;
		protected float scoreModifier;
		/// <summary>
		/// The weight given to candidates that have no uint evaluation of their own, such as burns,
		/// summons, discards, divination picks and attacks.
		/// </summary>
		protected static uint DefaultEvalWeight = 10;
		protected static uint DefaultMoveWeight = 3;
		protected static uint DefaultVeryLowWeight = 1;
		protected static float DefaultMoveModifier = -0.1f;
		protected string moveList;
		#endregion Diagnostics 

		#region Action generation 

		/// <summary>
		/// Used to determine if a game phase targets a specific player such that it needs to be ActingPlayer rather than GPOV (which is the player making decisions).
		/// </summary>
		protected static bool isPlayersTurn(SGame gs, int playerIndex) {
			if (gs.IsPlayersTurn(playerIndex)) {
				return true;
			}
			if (gs.GamePhase == GamePhaseT.PlayCardOutOfTurn) {
				PlayCardOutOfTurnPhaseState stateOoT = gs.CurrentPhaseState as PlayCardOutOfTurnPhaseState;
				if (XDebug.Verify(stateOoT != null)) {
					if (stateOoT.actingPlayerIndex == playerIndex) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// When it is this AI's turn, only its own actions are listed. Otherwise every player whose
		/// turn it currently is gets listed in index order, and each of them triggers a separate
		/// evaluator.Init.
		/// </summary>
		protected void ListActions(SGame gs, IActionEvaluator evaluator) {
			if (isPlayersTurn(gs, me)) {
				ListActions(gs, me, evaluator, aiData);
				return;
			}
			for (int i = 0; i < gs.players.Count; ++i) {
				if (isPlayersTurn(gs, i)) {
					ListActions(gs, i, evaluator, aiData);
				}
			}
		}

		/// <summary>
		/// Evaluates TargetsMin and TargetsMax of every CastSpell ability against a fresh context,
		/// truncating to int. Only abilities needing more than one target count, and both outputs
		/// start at 1 and take the largest such value. For example, abilities with (min 1, max 1)
		/// and (min 2, max 3) give true, minTargets 2 and maxTargets 3. Callers must set
		/// gs.ActingPlayer to the card owner first, as the Verify expects.
		/// </summary>
		private static bool isMultiTargetSpell(SGame gs, SCard scard, out int minTargets, out int maxTargets) {
			XDebug.Verify(gs.ActingPlayer == scard.owner);
			SActivationContext context = new SActivationContext(gs, scard, Trigger.CastSpell, NullSEntity.Instance);
			bool multiTargetSpell = false;
			minTargets = maxTargets = 1;
			var caList = scard.Abilities.GetAbilitiesForTrigger(scard.CardData, Trigger.CastSpell);
			foreach (var ability in caList) {
				int maxTargs = (int)ability.TargetsMax.Evaluate(ref context);
				int minTargs = (int)ability.TargetsMin.Evaluate(ref context);
				if (maxTargs > 1 || minTargs > 1) {
					multiTargetSpell = true;
					if (maxTargs > maxTargets) {
						maxTargets = maxTargs;
					}
					if (minTargs > minTargets) {
						minTargets = minTargs;
					}
				}
			}
			return multiTargetSpell;
		}

		public static void ListActions(SGame gs, int playerIndex, IActionEvaluator evaluator, AIData aiData) {
			if (!XDebug.Verify(playerIndex >= 0 && playerIndex < gs.players.Count)) {
				return;
			}

			SPlayer curp = gs.players[playerIndex];

			// Init comes first so the evaluator can prepare for this player before any AddAction
			// or GetNextDecisionType call.
			evaluator.Init(gs, curp);

			// We'll only do the following if it's not a discard phase
			// If a player is boosting/debuffing manamod then they may need to go into the Discard phase mid-turn
			if (curp.EndTurnReady) {
				if (gs.IsFourPlayer && gs.GamePhase != GamePhaseT.EndTurn) {
					// Intentionally empty: nothing to add here; listing continues with the phase
					// switch.
					;
				} else {
					// For example, with HandCountMax 7 and 9 cards in hand, nine actions are
					// offered, each discarding exactly one card.
					if (curp.hand.Count > curp.HandCountMax) {
						listDiscardChoices(gs, curp, evaluator, true);
						return;
					}

					// Since we don't have any other option here, the evaluator is responsible for handling this call without calling back
					evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, EndTurnStage.Hard), DefaultEvalWeight, 0);
					return;
				}
			}

			// Also, we don't need an evaluator for these yet, since there's only one (non-pass) choice for each type of decision
			switch (gs.GamePhase) {
				case GamePhaseT.Divination:
				case GamePhaseT.DivinationAndDraw:
					listDivinationChoices(gs, curp, evaluator);
					return;
				case GamePhaseT.DrawCardAndShuffle:
					listDrawCardAndShuffleChoices(gs, curp, evaluator);
					return;
				case GamePhaseT.ActivateTargetedAbility:
					listActivateTargetedAbilityChoices(gs, curp, evaluator);
					return;
				case GamePhaseT.Pillage:
					listPillageChoices(gs, curp, evaluator);
					return;
				case GamePhaseT.DiscardEffect:
					listDiscardEffectChoices(gs, curp, evaluator);
					return;
				case GamePhaseT.PlayCardOutOfTurn:
					// The returned decision type is ignored; each non-None answer lists the full
					// out-of-turn action set again, so the evaluator must eventually return None
					// for this loop to end. A pass action is always added afterwards.
					while (evaluator.GetNextDecisionType() != AIDecisionType.None) {
						listPlayCardOutOfTurnActions(gs, curp, evaluator);
					}
					evaluator.AddAction(gs, curp, GameAction.BuildNoActionOutOfTurn(curp), DefaultEvalWeight, 0);
					return;
				case GamePhaseT.Play:
					break;
				case GamePhaseT.GameOver:
					return;
				default:
					XDebug.LogError("Need to implement AI handling");
					return;
			}

			// Only the Play phase reaches here; every other phase returned from the switch above.
			if (gs.CanPerformNormalTurnActions(playerIndex)) {
				// temporarily set gs.ActingPlayer to playerIndex since CanPerformNormalTurnActions could have
				// returned true only because its IsPlayersTurn returned true while GetActingPlayer was false
				gs.ActingPlayer = playerIndex;

				// A dead player skips all decision families but still receives the EndTurn
				// candidate added below.
				if (gs.IsPlayerAlive(playerIndex)) {
					AIDecisionType decisionType;
					while ((decisionType = evaluator.GetNextDecisionType()) != AIDecisionType.None) {
						switch (decisionType) {
						case AIDecisionType.Burn:
							listBurnActions(gs, curp, evaluator);
							break;
						case AIDecisionType.Play:
							listPlayActions(gs, curp, evaluator);
							break;
						case AIDecisionType.Act:
							listCreatureActions(gs, curp, evaluator, aiData);
							listArtifactActions(gs, curp, evaluator);
							listRelicActions(gs, curp, evaluator);
							break;
						}
					}
				}

				float scoremod;
				uint weight = evaluator.EvalEndTurn(gs, curp, out scoremod);
				// Four-player games end the turn at the Ready stage, while other games use Hard;
				// the evaluator alone supplies the weight and modifier for this choice.
				EndTurnStage endTurnStage = (gs.IsFourPlayer) ? EndTurnStage.Ready : EndTurnStage.Hard;
				evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, endTurnStage), weight, scoremod);
			}
		}

		/// <summary>
		/// Offers one action per hand card, each discarding exactly that card; endOfTurn is passed
		/// unchanged to the built action.
		/// </summary>
		private static void listDiscardChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator, bool endOfTurn) {
			for (int i = 0; i < curp.hand.Count; ++i) {
				ActionTarget actT = ActionTarget.BuildCard(curp.hand[i]);
				GameAction discard = GameAction.BuildDiscard(curp, new ActionTarget[] { actT }, endOfTurn);
				evaluator.AddAction(gs, curp, discard, DefaultEvalWeight, 0);
			}
		}

		private static void listDivinationChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			DivinationPhaseState state = gs.CurrentPhaseState as DivinationPhaseState;
			if (!XDebug.Verify(state != null && state.Candidates != null && state.Candidates.Count > 0)) {
				return;
			}

			// The acting player comes from the phase state rather than curp, so a divination
			// belonging to another player is listed on that player's behalf.
			SPlayer divinationActor = gs.GetPlayer(state.actingPlayerIndex);
			if (!XDebug.Verify(divinationActor != null)) {
				return;
			}

			foreach (SCard card in state.Candidates) {
				evaluator.AddAction(gs, divinationActor, GameAction.BuildDivinationChoice(divinationActor, card), DefaultEvalWeight, 0);
			}
		}

		private static void listDrawCardAndShuffleChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			DrawCardAndShufflePhaseState state = gs.CurrentPhaseState as DrawCardAndShufflePhaseState;
			if (!XDebug.Verify(state != null && state.minCount > 0 && state.maxCount >= state.minCount)) {
				return;
			}

			if (!XDebug.Verify(gs.GetPlayer(state.actingPlayerIndex) != null)) {
				return;
			}

			// Cards come from the target player's hand and actions are added for that player, not
			// for the acting player.
			SPlayer targetPlayer = gs.GetPlayer(state.targetPlayerIndex);
			if (!XDebug.Verify(targetPlayer != null)) {
				return;
			}
			if (!XDebug.Verify(targetPlayer.hand.Count >= state.minCount)) {
				// Sould never happen except in the case of a logic error - client would not have opportunity
				// to place a card in the phase state with a serialized equivalent of zero hand cards. 
				return;
			}

			// When exactly one card must be chosen, every hand card is offered once, so the whole
			// space is covered.
			if (state.minCount == 1 && state.maxCount == 1) {
				List<SCard> candidates = new List<SCard>(1);
				for (int i = 0; i < targetPlayer.hand.Count; ++i) {
					candidates.Clear();
					candidates.Add(targetPlayer.hand[i]);
					GameAction shuffleHand = GameAction.BuildShuffleHandCardsIntoLibrary(targetPlayer, candidates);
					evaluator.AddAction(gs, targetPlayer, shuffleHand, DefaultEvalWeight, 0);
				}
				return;
			}

			// Add a number of moves with various cards and numbers of cards.  Not huge coverage of the possible move space
			// in the event the search space is too big but more than just choosing a contrived 'one card' choice.

			List<int> cardIndexes = new List<int>(targetPlayer.hand.Count);
			for (int i = 0; i < targetPlayer.hand.Count; ++i) {
				cardIndexes.Add(i);
			}
			List<SCard> reusableCardList = new List<SCard>(state.maxCount);
			// Runs hand-size rounds. Each round shuffles the indexes and picks a random count in
			// minCount..maxCount, capped at the hand size. Every growing prefix of that shuffle
			// that holds at least minCount cards is offered as its own move.
			for (int i = 0; i < targetPlayer.hand.Count; ++i) {
				// Worked example: with a hand of 5, minCount 2 and a drawn count of 3, a shuffle
				// giving indexes 4,1,0,… offers {4,1} and then {4,1,0}. The same set can appear
				// again in a later round.
				int countCards = Math.Min(evaluator.Rng.GenerateInt(state.minCount, state.maxCount), cardIndexes.Count);
				reusableCardList.Clear();
				Algorithm.Shuffle(cardIndexes, evaluator.Rng);
				for (int j = 0; j < countCards; ++j) {
					reusableCardList.Add(targetPlayer.hand[cardIndexes[j]]);
					// Prefixes shorter than minCount are not legal choices, so they only
					// accumulate without being offered.
					if (j + 1 < state.minCount) {
						continue;
					}
					GameAction choice = GameAction.BuildShuffleHandCardsIntoLibrary(targetPlayer, reusableCardList);
					evaluator.AddAction(gs, targetPlayer, choice, DefaultEvalWeight, 0);
				}
			}
		}

		private static void listActivateTargetedAbilityChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			ActivateTargetedAbilityPhaseState state = gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if (!XDebug.Verify(state != null)) {
				return;
			}

			SPlayer actingPlayer = gs.GetPlayer(state.actingPlayerIndex);
			if (!XDebug.Verify(actingPlayer != null)) {
				return;
			}

			ISEntity actor = gs.GetEntity(state.actorIID);
			// Falls back to an untyped source built from the phase state, so the ability can still
			// be listed when the original entity is gone.
			if (actor == null) {
				// Assume this was either a trigger which couldn't find a good actor at the time of execution
				// (e.g. safeguard against destroying a card while trigger execution still iterating over its abilities) or
				// there is a bug.
				actor = state.BuildUntypedSource();
			}
		
			SCardAbility triggeredAbility = state.ability;
			// GameAction addresses the ability by index, so the guid is mapped back to an index on
			// the actor. Without a match no action is listed.
			int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, state.ability.Data.guid);
			if (!XDebug.Verify(abilityIndex >= 0)) {
				// If this happens then we can still safely use the ability data, but we may have issues with targeting
				// the right card via indexes.
				return;
			}

			// Uses the same two-stage pattern as the other abilities: the bool evaluation decides
			// whether any targets are enumerated at all.
			if (evaluator.EvalActivateTriggeredAbility(gs, actingPlayer, actor, triggeredAbility)) {
				considerActivateTriggeredAbilityActions(gs, actingPlayer, actor, triggeredAbility, abilityIndex, evaluator);
			}
		}

		private static void listPillageChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			PillagePhaseState state = gs.CurrentPhaseState as PillagePhaseState;
			if (!XDebug.Verify(state != null)) {
				return;
			}

			// Despite its name, this is the phase's acting player; its modifier slots are the ones
			// enumerated below.
			SPlayer targetPlayer = gs.GetPlayer(state.actingPlayerIndex);
			ISEntity sourceEntity = gs.GetEntity(state.SourceIid);
			ISEntity modifierEntity = gs.GetEntity(state.TargetPlayerModifierIid);
			if (!XDebug.Verify(targetPlayer != null)) {
				return;
			}
			if (!XDebug.Verify(sourceEntity != null)) {
				return;
			}
			
			if (!XDebug.Verify(modifierEntity != null)) {
				return;
			}

			// Pillage targets one of the target player's modifier slots, we can target an empty slot with modifierEntity
			for (int i = 0; i < targetPlayer.PlayerModifiers.Length; i++) {
				evaluator.AddAction(gs, targetPlayer,
					GameAction.BuildPillage(sourceEntity.BuildActionTarget(),
						modifierEntity.BuildActionTarget(),
						i),
					DefaultEvalWeight,
					0);
			}
		}

		private static void listDiscardEffectChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			DiscardEffectPhaseState state = gs.CurrentPhaseState as DiscardEffectPhaseState;
			if (!XDebug.Verify(state != null)) {
				return;
			}

			SPlayer actingPlayer = gs.GetPlayer(state.actingPlayerIndex);
			SPlayer targetPlayer = gs.GetPlayer(state.targetPlayerIndex);
			if (!XDebug.Verify(actingPlayer != null)) {
				return;
			}
			if (!XDebug.Verify(targetPlayer != null)) {
				return;
			}

			// With a single card to discard, every card in the target's hand is offered, and the
			// choice is made by the acting player.
			if (state.count == 1) {
				foreach (SCard card in targetPlayer.hand) {
					evaluator.AddAction(gs, actingPlayer,
						GameAction.BuildDiscardEffect(actingPlayer, new ActionTarget[]
						{
							card.BuildActionTarget()
						}), DefaultEvalWeight, 0);
				}
				return;
			}

			// For counts that are greater than 1, we will only add one AddAction "MOVE" to the list.
			// Let the "AddAction" determine the best choice of card to be discarded.

			// What we now need to do is make sure that we only
			// present the most appropriate suggestions based on the player Relation.
			Relation r = gs.GetRelation(curp.Index, targetPlayer);
			List<SCard> sortedHandList = new List<SCard>(targetPlayer.hand);
			if (r.IsRelationFriendly()) {
				sortedHandList.Sort(SCardComparerRankingAscending);
			}
			else if (r.IsRelationHostile()) {
				sortedHandList.Sort(SCardComparerRankingDescending);
			}

			// Capped at hand size; for example, count 3 with 2 cards in hand discards both.
			int discardCount = Math.Min(state.count, sortedHandList.Count);
			ActionTarget[] actTArray = new ActionTarget[discardCount];
			for (int i = 0; i < discardCount; ++i) {
				actTArray[i] = sortedHandList[i].BuildActionTarget();
			}
			evaluator.AddAction(gs, actingPlayer, GameAction.BuildDiscardEffect(actingPlayer, actTArray.ToArray()),
									DefaultEvalWeight, 0);
		}

		/// <summary>
		/// Scales the rating difference by 10000 and truncates it, so ratings closer than 0.0001
		/// compare equal. For example, ratings 3.5 and 2.25 give 12500, which sorts a after b.
		/// </summary>
		private static int SCardComparerRankingAscending(SCard a, SCard b) {
			return (int)((a.CardData.rating - b.CardData.rating) * 10000);
		}

		private static int SCardComparerRankingDescending(SCard a, SCard b) {
			return SCardComparerRankingAscending(b, a);
		}

		private static void listBurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			// Burning needs both an unused burn action this turn and room for another mana gem;
			// without them nothing is listed.
			if (!curp.IsBurnActionAvailable || !curp.CanAddManaGem) {
				return;
			}

			for (int i = 0; i < curp.hand.Count; ++i) {
				// Each card must be valid, visible to its owner, burnable, and of a burn mana type
				// that can still be added, and EvalBurn must approve it.
				if (SCard.IsValid(curp.hand[i])
					&& curp.hand[i].IsCardFaceRevealed(curp.Index)
					&& curp.hand[i].IsBurnable
					&& curp.CanAddManaGemOfType(curp.hand[i].CardData.burn)) {
					if (evaluator.EvalBurn(gs, curp, curp.hand[i])) {
						evaluator.AddAction(gs, curp, GameAction.BuildBurn(curp.hand[i]), DefaultEvalWeight, 0);
					}
				}
			}
		}

		private static void listPlayActions(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			// Set before any spell is examined because isMultiTargetSpell verifies that
			// ActingPlayer is the card owner.
			gs.ActingPlayer = curp.Index;
			STeam team = curp.Team; // Cache this since probably used repeatedly to keep a bunch of temporary data hanging around.
			for (int i = 0; i < curp.hand.Count; ++i) {
				SCard scard = curp.hand[i];
				// Invalid, hidden or unaffordable cards yield nothing, whatever their type.
				if (!SCard.IsValid(scard) || !scard.IsCardFaceRevealed(curp.Index) || !curp.CanPayCastingCost(scard)) {
					continue;
				}

				// Creature cards are offered for every empty lane in the player's lane range. The
				// other types branch below, and a type matching no branch produces no action.
				bool canSummonAnywhere = scard.CardData.type == CardType.Creature;

				if (canSummonAnywhere) {
					int minLane, maxLane;
					curp.GetLaneIndexes(out minLane, out maxLane);
					for (int j = minLane; j <= maxLane; ++j) {
						if (!SCard.IsValid(team.lanes[j].creature) && evaluator.EvalSummon(gs, curp, scard, j)) {
							evaluator.AddAction(gs, curp, GameAction.BuildSummon(scard, team.TeamIndex, j), DefaultEvalWeight, 0);
						}
					}
				}
				else {
					if ((scard.CardData.type == CardType.Spell || scard.CardData.type == CardType.Item) && evaluator.EvalCastSpell(gs, curp, scard)) {
						int minTargets, maxTargets;
						bool multiTargetSpell = isMultiTargetSpell(gs, scard, out minTargets, out maxTargets);
						// Spells whose minimum is above one are logged and skipped. Spells with a
						// larger maximum but a minimum of one are still listed as single-target
						// casts, one action per target.
						if (multiTargetSpell && minTargets > 1) {
							XDebug.LogError("NYI - handle multitarget spells");
						}
						else {
							Trigger castTrigger;
							// The cast trigger decides which targets GetTargets returns; a card
							// without one is skipped.
							if (!scard.CardData.TryGetCastSpellOrItemTrigger(out castTrigger)) {
								continue;
							}
							foreach (ISEntity tgt in gs.GetTargets(scard, castTrigger)) {
								float scoremod;
								uint weight = evaluator.EvalCastSpell(gs, curp, scard, tgt, out scoremod);
								if (weight > 0) {
									evaluator.AddAction(gs, curp,
										GameAction.BuildCastSpell(scard, new ActionTarget[] { tgt.BuildActionTarget() })
										, weight, scoremod);
								}
							}
						}
					}
					else if (scard.CardData.type == CardType.LaneEnchantment) {
						int minLane, maxLane;
						curp.GetLaneIndexes(out minLane, out maxLane);
						for (int j = minLane; j <= maxLane; ++j) {
							SLaneEnchantment clobberTarget = team.lanes[j].enchantment;
							// A lane qualifies when it has no enchantment or when this card can
							// replace the existing one.
							if (!SCard.IsValid(clobberTarget) || scard.CanClobber(clobberTarget)) {
								if (evaluator.EvalCastLane(gs, curp, scard, j)) {
									evaluator.AddAction(gs, curp, GameAction.BuildEnchantLane(scard, curp.TeamIndex, j)
														, DefaultEvalWeight, 0);
								}
							}
						}
					}
					else if (scard.CardData.type == CardType.Artifact) {
						// A negative slot index means the card has no required slot, so one action
						// is offered per slot from 0 to PlayerModifiersMax - 1. Otherwise only
						// that slot is offered.
						int artis = curp.GetCastPlayerModifierSlotIndex(scard);
						if (artis < 0) {
							for (int j = 0; j < curp.PlayerModifiersMax; j++) {
								evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(scard, curp.PlayerModifierSlots[j])
													, DefaultEvalWeight, 0);
							}
						}
						else {
							evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(scard, curp.PlayerModifierSlots[artis])
												, DefaultEvalWeight, 0);
						}
					}
				}
			}
		}
		/// <summary>
		/// Same filtering and branching as listPlayActions, but every action is built with its
		/// OutOfTurn variant; a change to either list normally has to be made in both.
		/// </summary>
		private static void listPlayCardOutOfTurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			gs.ActingPlayer = curp.Index;
			STeam team = curp.Team; // Cache this since probably used repeatedly to keep a bunch of temporary data hanging around.
			for (int i = 0; i < curp.hand.Count; ++i) {
				SCard scard = curp.hand[i];
				if (!SCard.IsValid(scard) || !scard.IsCardFaceRevealed(curp.Index) || !curp.CanPayCastingCost(scard)) {
					continue;
				}

				bool canSummonAnywhere = scard.CardData.type == CardType.Creature;

				if (canSummonAnywhere) {
					int minLane, maxLane;
					curp.GetLaneIndexes(out minLane, out maxLane);
					for (int j = minLane; j <= maxLane; ++j) {
						if (!SCard.IsValid(team.lanes[j].creature) && evaluator.EvalSummon(gs, curp, scard, j)) {
							evaluator.AddAction(gs, curp, GameAction.BuildSummonOutOfTurn(scard, team.TeamIndex, j), DefaultEvalWeight, 0);
						}
					}
				}
				else {
					if ((scard.CardData.type == CardType.Spell || scard.CardData.type== CardType.Item) && evaluator.EvalCastSpell(gs, curp, scard)) {
						int minTargets, maxTargets;
						bool multiTargetSpell = isMultiTargetSpell(gs, scard, out minTargets, out maxTargets);
						if (multiTargetSpell && minTargets > 1) {
							XDebug.LogError("NYI - handle multitarget spells");
						}
						else {
							Trigger castTrigger;
							if (!scard.CardData.TryGetCastSpellOrItemTrigger(out castTrigger)) {
								continue;
							}
							foreach (ISEntity tgt in gs.GetTargets(scard, castTrigger)) {
								float scoremod;
								uint weight = evaluator.EvalCastSpell(gs, curp, scard, tgt, out scoremod);
								if (weight > 0) {
									evaluator.AddAction(gs, curp,
										GameAction.BuildCastSpellOutOfTurn(scard, new ActionTarget[] { tgt.BuildActionTarget() })
										, weight, scoremod);
								}
							}
						}
					}
					else if (scard.CardData.type == CardType.LaneEnchantment) {
						int minLane, maxLane;
						curp.GetLaneIndexes(out minLane, out maxLane);
						for (int j = minLane; j <= maxLane; ++j) {
							SLaneEnchantment clobberTarget = team.lanes[j].enchantment;
							if (!SCard.IsValid(clobberTarget) || scard.CanClobber(clobberTarget)) {
								if (evaluator.EvalCastLane(gs, curp, scard, j)) {
									evaluator.AddAction(gs, curp, GameAction.BuildEnchantLaneOutOfTurn(scard, curp.TeamIndex, j)
														, DefaultEvalWeight, 0);
								}
							}
						}
					}
					else if (scard.CardData.type == CardType.Artifact) {
						int artis = curp.GetCastPlayerModifierSlotIndex(scard);
						if (artis < 0) {
							for (int j = 0; j < curp.PlayerModifiersMax; j++) {
								evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(scard, curp.PlayerModifierSlots[j])
													, DefaultEvalWeight, 0);
							}
						}
						else {
							evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(scard, curp.PlayerModifierSlots[artis])
												, DefaultEvalWeight, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks that the player's lane range lies inside the team's lanes, then lists actions for
		/// each valid creature in that range.
		/// </summary>
		private static void listCreatureActions(SGame gs, SPlayer curp, IActionEvaluator evaluator, AIData aiData) {
			if (!XDebug.Verify(gs != null && curp != null)) {
				return;
			}

			STeam team = curp.Team;
			if (!XDebug.Verify(team != null && team.lanes.IsValid)) {
				return;
			}

			int minLane, maxLane;
			curp.GetLaneIndexes(out minLane, out maxLane);
			if (!XDebug.Verify(minLane >= 0 && maxLane < team.lanes.Count)) {
				return;
			}

			for (int i = minLane; i <= maxLane; ++i) {
				SCreature creature = team.lanes[i].creature;
				if (SCreature.IsValid(creature)) {
					listCreatureActions(gs, curp, creature, evaluator, aiData);
				}
			}
		}

		/// <summary>
		/// Only abilities with the Activate trigger that the artifact can currently use are
		/// considered. The index j into the full ability array is passed on, so target lookup and
		/// the built action refer to the same ability.
		/// </summary>
		private static void listArtifactActions(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			for (int i = 0; i < curp.PlayerModifiers.Length; ++i) {
				SPlayerModifier artifact = curp.PlayerModifiers[i];
				if (artifact != null) {
					SCardAbility[] artifactAbilities = artifact.Abilities.GetAbilities(artifact.CardData);
					for (int j = 0; j < artifactAbilities.Length; ++j) {
						SCardAbility ability = artifactAbilities[j];
						if (!ability.Data.triggerFlags.HasTrigger(Trigger.Activate)) {
							continue;
						}
						if (!artifact.CanActivateAbility(gs, ability)) {
							continue;
						}

						bool canActivate = evaluator.EvalActivateAbility(gs, curp, artifact, ability);
						if (canActivate) {
							considerActivateAbilityActions(gs, curp, artifact, ability, j, evaluator);
						}
					}
				}
			}
		}

		private static void listRelicActions(SGame gs, SPlayer curp, IActionEvaluator evaluator) {
			// The player's single Power relic is filtered the same way as artifacts, with the
			// index taken from its full ability array.
			SRelic srelic = curp.Power;
			if (srelic != null) {
				SCardAbility[] abilities = srelic.Abilities.GetAbilities(srelic.CardData);
				for (int i = 0; i < abilities.Length; ++i) {
					SCardAbility ability = abilities[i];
					if (!ability.Data.triggerFlags.HasTrigger(Trigger.Activate)) {
						continue;
					}
					if (!srelic.CanActivateAbility(gs, ability)) {
						continue;
					}

					bool canActivate = evaluator.EvalActivateAbility(gs, curp, srelic, ability);
					if (canActivate) {
						considerActivateAbilityActions(gs, curp, srelic, ability, i, evaluator);
					}
				}
			}
		}

		private static void listCreatureActions(SGame gs, SPlayer curp, SCreature creature, IActionEvaluator evaluator, AIData aiData) {
			if (!XDebug.Verify(aiData != null && SCreature.IsValid(creature))) {
				return;
			}

			#region Move 

			// Moves are considered only when aiData enables them, and an EvalMove weight of zero
			// suppresses every destination for this creature.
			if (aiData.considerMoving && creature.CanMove(gs)) {
				float scoremod;
				uint weight = evaluator.EvalMove(gs, curp, creature, out scoremod);
				if (weight > 0) {
					STeam curTeam = curp.Team;
					foreach (int moveDest in creature.GetMoveDestinations(gs)) {
						SCreature occupant = curTeam.lanes[moveDest].creature;
						// An empty destination gives a plain move. An occupied one gives a swap
						// only when the occupant can move too; otherwise that destination is
						// skipped.
						if (occupant == null) {
							evaluator.AddAction(gs, curp, GameAction.BuildMove(creature, curTeam.TeamIndex, moveDest), weight, scoremod);
						}
						else if (occupant.CanMove(gs)) {
							float occupantModifier;
							uint evalSwap = evaluator.EvalMove(gs, curp, occupant, out occupantModifier);
							// The swap weight is the truncated integer mean of both EvalMove
							// weights, and the modifier is the float mean. For example, weights 10
							// and 5 give 7, and modifiers 0.2 and -0.4 give -0.1.
							weight = (weight + evalSwap) / 2;
							if (weight > 0) {
								evaluator.AddAction(gs, curp, GameAction.BuildSwapMove(creature, occupant), weight, ((scoremod + occupantModifier) * 0.5f));
							}
						}
					}
				}
			}

			#endregion Move 

			#region Other abilities 

			SCardAbility[] abilities = creature.Abilities.GetAbilities(creature.CardData);
			if (XDebug.Verify(abilities != null)) {
				for (int i = 0; i < abilities.Length; ++i) {
					SCardAbility ability = abilities[i];
					// CanActivateAbility receives the index i, and the same index is later used
					// for targets and the built action.
					if (!creature.CanActivateAbility(gs, curp, ability, i)) {
						continue;
					}
					// evaluator.EvalActivateAbility on the suggested ability determines whether or not we consider the targets that we may have for it.
					if (evaluator.EvalActivateAbility(gs, curp, creature, ability)) {
						considerActivateAbilityActions(gs, curp, creature, ability, i, evaluator);
					}
				}
			}

			#endregion Other abilities 

			#region Attack 

			if (creature.CanAttack(gs)) {
				considerAttackActions(gs, curp, creature, evaluator);
			}

			#endregion Attack 
		}

		private static void considerAttackActions(SGame gs, SPlayer player, SCreature attacker, IActionEvaluator evaluator) {
			// Attacks aim at the player returned by GetOppositePlayerIndex. The attacker's own
			// lane and both neighbours are tried.
			int opposingPlayerIndex = gs.GetOppositePlayerIndex(player.Index);
			int laneIndex = attacker.lane;

			SPlayer opposingPlayer = gs.players[opposingPlayerIndex];
			STeam opposingTeam = opposingPlayer.Team;
			
			if (attacker.CanAttackLane(gs, opposingTeam.TeamIndex, laneIndex)) {
				evaluator.AddAction(gs, 
					player,
					GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opposingPlayer, laneIndex)), 
					DefaultEvalWeight, 
					0);
			}
			// laneIndex - 1 and laneIndex + 1 are passed without a range check, so CanAttackLane
			// alone decides whether these lanes are attackable; each one that passes adds one
			// attack at the default weight.
			if (attacker.CanAttackLane(gs, opposingTeam.TeamIndex, laneIndex - 1)) {
				evaluator.AddAction(gs, 
					player,
					GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opposingPlayer, laneIndex - 1)),
					DefaultEvalWeight,
					0);
			}
			if (attacker.CanAttackLane(gs, opposingTeam.TeamIndex, laneIndex + 1)) {
				evaluator.AddAction(gs, 
					player,
					GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opposingPlayer, laneIndex + 1)),
					DefaultEvalWeight,
					0);
			}
		}

		private static void considerActivateAbilityActions(SGame gs,
														   SPlayer curp,
														   SCreature creature,
														   SCardAbility ability,
														   int abilityIndex,
														   IActionEvaluator evaluator
															) {
			// Every target returned for this ability index is scored separately; targets with
			// weight zero are dropped and the rest are added with their own weight and modifier.
			IEnumerable<ISEntity> targets = gs.GetTargets(curp, creature, ability, abilityIndex);
			foreach (ISEntity target in targets) {
				float scoremod;
				uint weight = evaluator.EvalActivateAbility(gs, curp, creature, ability, target, out scoremod);
				if (weight == 0) {
					continue;
				}

				evaluator.AddAction(gs,
									curp,
									GameAction.BuildActivateAbility(creature, target.BuildActionTarget(), abilityIndex),
									weight,
									scoremod);
			}
		}

		private static void considerActivateTriggeredAbilityActions(SGame gs,
														   SPlayer curp,
														   ISEntity sactor,
														   SCardAbility ability,
														   int abilityIndex,
														   IActionEvaluator evaluator
															) {
			IEnumerable<ISEntity> targets = gs.GetTargets(curp,
														sactor,
														ability,
														abilityIndex,
														(gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState)?.ValueStore);
			foreach (ISEntity target in targets) {
				float scoremod;
				uint weight = evaluator.EvalActivateTriggeredAbility(gs, curp, sactor, ability, target, out scoremod);
				if (weight == 0) {
					continue;
				}

				evaluator.AddAction(gs,
									curp,
									GameAction.BuildActivateTriggeredAbility(sactor.BuildActionTarget(), target.BuildActionTarget(), abilityIndex),
									weight,
									scoremod);
			}
		}

		private static void considerActivateAbilityActions(SGame gs,
														   SPlayer curp,
														   SPlayerModifier artifact,
														   SCardAbility ability,
														   int abilityIndex,
														   IActionEvaluator evaluator
															) {
			IEnumerable<ISEntity> targets = gs.GetTargets(curp, artifact, ability, abilityIndex);
			foreach (ISEntity target in targets) {
				float scoremod;
				uint weight = evaluator.EvalActivateAbility(gs, curp, artifact, ability, target, out scoremod);
				if (weight == 0) {
					continue;
				}

				evaluator.AddAction(gs,
									curp,
									GameAction.BuildActivateAbility(artifact, target.BuildActionTarget(), abilityIndex),
									weight,
									scoremod);
			}
		}

		private static void considerActivateAbilityActions(SGame gs,
														   SPlayer curp,
														   SRelic relic,
														   SCardAbility ability,
														   int abilityIndex,
														   IActionEvaluator evaluator
															) {
			IEnumerable<ISEntity> targets = gs.GetTargets(curp, relic, ability, abilityIndex);
			foreach (ISEntity target in targets) {
				float scoremod;
				uint weight = evaluator.EvalActivateAbility(gs, curp, relic, ability, target, out scoremod);
				if (weight == 0) {
					continue;
				}

				evaluator.AddAction(gs, curp, GameAction.BuildActivateAbility(relic, target.BuildActionTarget(), abilityIndex), weight, scoremod);
			}
		}

		#endregion Action generation 

		#region end of game evaluation 

		/// <summary>
		/// Multiplier applied to every rating-based term for hand cards, player modifiers and lane
		/// contents.
		/// </summary>
		private const float swagFactor = 0.2f;

		/// <summary>
		/// Sums one term per player. Dead players add only the death scores, for self or for an
		/// opponent; dead allies add nothing. Living self and opponent add a health curve
		/// M·health^P + B, with health floored at 0. Then mana, hand and modifier values, plus lane
		/// values for self and opponent only, are added for self and allies and subtracted for
		/// every other relation. For example, a self headspace of 12 and an opponent headspace of 9
		/// give +3 on top of the health terms.
		/// </summary>
		protected float EvalScore(SGame gs, int pov) {
			float score = 0;
			for (int p = 0; p < gs.players.Count; ++p) {
				SPlayer player = gs.players[p];

				Relation r = gs.GetRelation(pov, p);
				bool self = r == Relation.Owner;
				bool ally = r == Relation.Owner || r == Relation.Ally;
				bool opponent = r == Relation.Opponent;

				if (!gs.IsPlayerAlive(player.Index)) {
					if (self) {
						score += aiData.scoreIfDead;
					}
					else if (opponent) {
						// small benefit to opponent dying because of all the daily quest cards
						score += aiData.scoreIfOpponentDead;
					}
					continue;
				}
				
				if (self) {
					int humanHealth = XMath.Max(0, player.CurHealth);
					score += aiData.scorePerHealthM * XMath.Pow(humanHealth, aiData.scorePerHealthP) + aiData.scorePerHealthB;
				}
				else if (opponent) {
					int humanHealth = XMath.Max(0, player.CurHealth);
					score += aiData.scorePerOppHealthM * XMath.Pow(humanHealth, aiData.scorePerOppHealthP) + aiData.scorePerOppHealthB;
				}

				float headspace = 0;
				headspace += evalScoreForMana(player);
				headspace += evalScoreForCardsInHand(player);
				headspace += evalScoreForPlayerModifiers(player);
				if (self || opponent) {
					headspace += evalScoreForLanes(player);
				}

				// Opponents and any relation other than Owner or Ally are subtracted here, so
				// their assets lower the score.
				score += (ally) ? headspace : -headspace;

			}

			return score;
		}

		private float evalScoreForMana(SPlayer curp) {
			float score = 0;

			// Every gem is worth something 
			for (int j = 0; j < 7; ++j) {
				score += aiData.scorePerManaGemM * XMath.Pow(curp.GetMaxMana((ManaType)j), aiData.scorePerManaGemP) + aiData.scorePerManaGemB;
			}
			return score;
		}

		private float evalScoreForCardsInHand(SPlayer curp) {
			float score = 0;
			for (int j = 0; j < curp.HandCount; ++j) {
				SCard scard = curp.hand[j];
				CardData cardData = curp.hand[j].CardData;

				// Cards with null or Invalid CardData are treated as unknown and valued at the
				// mean of the playable and unplayable factors. For example, factors 1.0 and 0.5
				// with scorePerUnknownCard 0.8 give 0.75 × 0.8 × 0.2 = 0.12 per card.
				if (cardData != null && cardData != CardData.Invalid) {
					if (curp.CanPayCastingCost(curp.hand[j])) {
						score += aiData.scorePerPlayableCard * aiData.GetRating(curp.hand[j].CardData) * swagFactor;
					}
					else {
						score += aiData.scorePerUnplayableCard * aiData.GetRating(curp.hand[j].CardData) * swagFactor;
					}
				}
				else {
					// Take average of how much it would be worth in hand if we knew anything about it.						
					score += (aiData.scorePerPlayableCard + aiData.scorePerUnplayableCard) * 0.5f * aiData.scorePerUnknownCard * swagFactor;
				}

			}
			return score;
		}

		private float evalScoreForPlayerModifiers(SPlayer player) {
			float score = 0;
			if (player.PlayerModifiers != null) {
				float scorePerCardInLaneSwagged = aiData.scorePerCardInLane;
				for (int j = 0; j < player.PlayerModifiers.Length; ++j) {
					SPlayerModifier art = player.PlayerModifiers[j];
					// Walk the chain
					while (art != null && art.HasCard) {
						CardData artData = art.CardData;
						float artScore = scorePerCardInLaneSwagged * aiData.GetRating(artData) * swagFactor;
						score += artScore;
						art = art.SubEntity as SPlayerModifier;
					}
				}
			}
			return score;
		}

		private float evalScoreForLanes(SPlayer player) {
			float score = 0;
			float scorePerCardInLaneSwagged = aiData.scorePerCardInLane;

			STeam team = player.Team;
			SCreature cre;

			for (int j = 0; j < team.lanes.Count; ++j) {
				cre = team.lanes[j].creature;
				if (SCard.IsValid(cre)) {
					// The creature's rating is adjusted by how far current health and attack
					// differ from the card's base values, plus energy, so debuffs lower it. It is
					// then floored at 0.5. For example, rating 2, health 5 against base 3 at 0.5
					// per point, and attack 2 against base 3 at 0.4 per point give 2 + 1 - 0.4 =
					// 2.6 before energy.
					float insanity = aiData.GetRating(cre.scard.CardData);
					// Take into account any buffs already applied
					float health = cre.CurHealth - cre.CardData.health;
					float attack = cre.Attack - cre.CardData.attack;

					insanity += (health * aiData.scorePerCreatureHealthBuff);
					insanity += (attack * aiData.scorePerCreatureAttackBuff);
					insanity += (cre.Energy * aiData.scorePerEnergy);

					insanity = Math.Max(insanity, 0.5f);

					score += scorePerCardInLaneSwagged * insanity * swagFactor;
				}

				SLaneEnchantment ench = team.lanes[j].enchantment;
				if (SCard.IsValid(ench)) {
					float inspiration = scorePerCardInLaneSwagged * aiData.GetRating(ench.scard.CardData) * swagFactor;
					// cre holds this lane's creature slot from the same iteration. When it is
					// non-null, a NoOccupy enchantment adds its raw AiQuant, and any other
					// enchantment adds the scaled occupied-lane bonus.
					if (cre != null) {
						if (ench.scard.CardData.AiStyle == AiStyle.NoOccupy) {
							inspiration += ench.scard.CardData.AiQuant;
						}
						else {
							inspiration += (scorePerCardInLaneSwagged * aiData.scorePerOccupiedEnchantment * swagFactor);
						}
					}
					score += inspiration;
				}
			}
			return score;
		}

		#endregion end of game evaluation 
	}
}
