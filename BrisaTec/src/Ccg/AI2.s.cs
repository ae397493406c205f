using UnityEngine;
using System.Collections.Generic;
using BrisaTec.Util;
using System;
using System.Text;
using XDebug = BrisaTec.Util.XDebug;

/// @file

namespace BrisaTec.Ccg
{
	/**
	 * SAI2
	 */
	public partial class SAI2: SAIBase
	{
		private static float TurnValue = 100;
		private static float InitialBreadth = 50;
		private Rng rng = new Rng(1);
		private ulong curRngSeed;
		private TurnNode tree;
		private MoveNode cur;
		private int nodeid;
		private PriorityQueue<TurnNode> turnPQ;
		private long variations;
		private Dictionary<GameAction, float> firstMoveScoreCache;
		private int deadMoves = 0;

		/**
		 */
		public SAI2(AIData _aiData, SGame _gs, int _me, ulong _seed, SAILongTermMemory longtermMemory)
			: base(_aiData, _gs, _me, longtermMemory)
		{
			curRngSeed = _seed;
			init(_gs, curRngSeed);
		}

		/**
		 */
		public override void Init(AIData _aiData, SGame _gs, int _me, SAILongTermMemory longtermMemory)
		{
			base.Init(_aiData, _gs, _me, longtermMemory);
			// Each reinitialisation advances the seed, so successive decisions do not replay the
			// same samples.
			curRngSeed++;
			init(_gs, curRngSeed);
		}

		/**
		 */
		private void init(SGame _gs, ulong _seed)
		{
			rng.seed = _seed;
			// The root is its own parentTurn, and nodeid keeps increasing across
			// reinitialisations.
			tree = new TurnNode(_gs, me, nodeid++);
			cur = tree;
			deadMoves = 0;
			turnPQ = new PriorityQueue<TurnNode>(new TurnNodeComparer());
			turnPQ.Add(tree);
			firstMoveScoreCache = new Dictionary<GameAction, float>();
		}

		// @copydoc SAIBase.Clear()
		public override void Clear()
		{
			base.Clear();
			tree = null;
			cur = null;
			turnPQ = null;
			firstMoveScoreCache = null;
		}

		// @copydoc SAIBase.GetDiagnostics()
		public override string GetDiagnostics()
		{
			StringBuilder diag = new StringBuilder(base.GetDiagnostics());
			diag.AppendFormat("Dead moves:{0}\n", deadMoves);
			return diag.ToString();
		}

		/**
		 */
		protected override bool ChooseAction()
		{
			// reduce always returns true, so the choice depends on the root having received an
			// initiating move from some child.
			if (reduce(tree) && tree.initiatingMove != null)
			{
				bestAction = tree.initiatingMove.action;
				bestScore = tree.myScore;
				bestDepth = tree.maxDepth;
				scoreModifier = tree.scoreModifier;
				return true;
			}
			else
				return false;
		}

		/**
		 * Consider one more path through the tree.
		 */
		protected override bool Think()
		{
			// A null cur means the previous line ended; sampling resumes at the best queued turn.
			// When the queue is empty, thinking stops.
			if (cur == null)
			{
				if (turnPQ.Count <= 0)
				{
					XDebug.Log("turnPQ.Count <= 0");
					return false;
				}
				// The queue is ordered by value with the lowest first, so Min is the
				// least-penalised turn; it stays in the queue while its moves are sampled.
				cur = turnPQ.Min;
			}
			if (!XDebug.Verify(cur != null))
			{
				XDebug.Log("cur == null");
				return false;
			}
			if (!considerAction())
				return false;
			return true;
		}

		/**
		 * Picks an action from the available actions given the game state.
		 * Uses a weighted random choice across available actions.
		 */
		private STuple<int, GameAction> pickAction(MoveNode cur, out float scoremod, out long varcount)
		{
			ActionEvaluator evaluator = new ActionEvaluator(rng, cur);
			ListActions(cur.gameState, evaluator);
			varcount = evaluator.varcount;
			return evaluator.GetAction(out scoremod);
		}

		/**
		 * Handle a game state that we evaluated.
		 */
		private bool considerAction()
		{
			bool firstAction = true;
			TurnNode turn = cur as TurnNode;
			if (turn == null)
			{
				turn = cur.parentTurn;
				firstAction = false;
			}
			float scoreModifier;
			long varcount;
			STuple<int, GameAction> action = pickAction(cur, out scoreModifier, out varcount);
			if (action.Item2.type == GameAction.Type.Invalid)
			{
				deadMoves++;
				// The turn is removed only if it is still at the queue head; otherwise only the
				// line is abandoned.
				if (turn == turnPQ.Min)
				{
					turnPQ.Pop();
				}
				cur = null;
				return true;
			}

			// other branches need to clone
			SGame newState;
			if (firstAction)
			{
				// Each sample from the start of a turn works on a clone, so the turn's own state
				// stays reusable for later samples.
				newState = turn.gameState.Clone();
				// Reseed the clone's game rng so repeated samples from the same turn see different
				// random game outcomes.
				newState.rng.SetSeed(rng.GenerateUint(1, 256));
				// Reset the move chain, because a new line of moves starts at this turn.
				turn.moveDepth = 0;
				turn.next = null;
				// variations becomes the product of the branching counts along the current line.
				// For example, 4 options and then 3 options give 12. It stays at 1 only when every
				// step had a single choice.
				variations = varcount;
			}
			else
			{
				// Ownership of the state passes to the new move; the old node drops its reference
				// because no later step reads it.
				newState = cur.gameState; // taking the move
				cur.gameState = null; // don't need this anymore.
				// Max with 1 keeps the product from collapsing to zero after a step with no listed
				// actions.
				variations *= XMath.Max(varcount, 1L);
			}
			int opp = newState.GetOppositePlayerIndex(me);
			int whoseTurn = isPlayersTurn(newState, me)? me: opp;
			totalMovesConsidered++;
			movesConsidered[turn.turnDepth]++;
			// ApplyAction returns non-null when it rejects the action; such a move does not
			// advance the search but still counts against the turn so the turn sinks in the queue.
			bool shittyMove = GameSimulator.ApplyAction(newState, action.Item1, action.Item2) != null;
			if (shittyMove)
			{
				// shitty move made it through the player's filter?
				movesRejected++;
				turn.considered++;
				// When only one line of play exists (variations of 1 or less), the large penalty
				// of 1000 pushes this turn far back, because resampling it would keep yielding the
				// same rejected move; with several variations a penalty of 20 still leaves room
				// for others.
				turn.value += variations > 1 ? 20 : 1000;
				// The turn's value changed in place, so the queue must reorder its minimum before
				// the next pop.
				turnPQ.RevalueMin();
				cur = null;
				return true;
			}
			scoreModifier = cur.scoreModifier + scoreModifier;
			bool gameOver = !newState.IsGameOn;
			if (!gameOver && isPlayersTurn(newState, whoseTurn))
			{
				// current turn state is not terminal
				totalMovesConsidered++;
				movesConsidered[turn.turnDepth]++;
				// Only the first move at the root is checked against long-term memory, so
				// positions seen before are avoided rather than repeated.
				if (turn.turnDepth == 0 && turn.next == null && longTermMemory != null)
				{
					var statecrc = newState.Checksum(0, ChecksumFlags.IgnoreIid);
					if (longTermMemory.SeenStates != null && longTermMemory.SeenStates.Contains(statecrc))
					{
						// ragequit
						movesRejected++;
						turn.considered++;
						turn.value += variations > 1 ? 20 : 1000;
						turnPQ.RevalueMin();
						cur = null;
						return true;
					}
				}
				cur = new MoveNode(turn, cur, action.Item1, action.Item2, newState, nodeid++, scoreModifier);
			}
			else
			{
				// this is the last action for this player in the turn
				float breadth = turn.considered;
				// breadth keeps the count from before this sample, so the penalties below can tell
				// whether this sample is the one that reaches InitialBreadth.
				turn.considered++;
				uint checksum = newState.Checksum(0, ChecksumFlags.IgnoreIid);
				TurnNode match = null;
				if (turn.children != null)
				{
					// Children are keyed by a checksum that ignores instance ids, so different
					// move orders that lead to the same state merge into one child.
					turn.children.TryGetValue(checksum, out match);
				}
				if (match != null)
				{
					// there is a duplicate resulting state
					if (turn.turnDepth == 0)
					{
						// for first turn actions, compare objective score of first moves
						int firstPlayer = match.initiatingMove.player;
						GameAction firstMoveAction = match.initiatingMove.action;
						float firstMod = match.initiatingMove.scoreModifier;
						// With no move chain yet, the action just applied is itself the first
						// move.
						int secondPlayer = turn.next != null ? turn.next.player : action.Item1;
						GameAction secondAction = turn.next != null ? turn.next.action : action.Item2;
						if (secondAction != firstMoveAction)
						{
							bool improved = false;
							if (secondAction.type == GameAction.Type.EndTurn)
							{
								// end turn is always the last thing the AI tries, prefer another
								//		  action that might lead to the same end state if available.
								improved = true;
							}
							else if (firstMoveAction.type == GameAction.Type.EndTurn)
							{
								improved = false;
							}
							else
							{
								float firstScore = getFirstMoveScore(firstPlayer, firstMoveAction) + firstMod;
								float secondScore = getFirstMoveScore(secondPlayer, secondAction) + scoreModifier;
								// Scores are from this AI's point of view, so the opponent prefers
								// lower ones.
								if (whoseTurn != me)
									improved = secondScore < firstScore; // lower is better
								else
									improved = secondScore > firstScore; // higher is better
							}
							if (improved)
							{
								// replace with something that scores better.
								//		  If a move was not simulated, i.e. was only in the action list that was passed in, 
								//		  this could be indicative of either a shitty move, or some other reason the move is ignored.
								//		  In this case the game simulator is used to filter the clearly shitty moves.
								MoveNode initMove = turn.next ?? new MoveNode(null, nodeid++) { player = action.Item1, action = action.Item2, parentTurn = turn, scoreModifier = scoreModifier };
								match.initiatingMove = initMove;
								FirstMovesImproved++;
							}
						}
					}
					duplicateStates++;
					// enough options passed, so discourage further siblings		
					if (turn.considered >= SAI2.InitialBreadth)
					{
						// The first time the breadth limit is reached the penalty is 20; after
						// that it is 2 per further duplicate.
						turn.value += breadth < SAI2.InitialBreadth ? 20 : 2;
						turn.next = null;
						turnPQ.RevalueMin();
					}
				}
				else // state was not encountered at this node before
				{
					// encountered a new game state so add a child node
					turnsConsidered[turn.turnDepth]++;
					match = new TurnNode(turn, cur, action.Item1, action.Item2, newState, checksum, whoseTurn, nodeid++);
					match.myScore = EvalScore(newState, me);
					match.scoreModifier = scoreModifier;
					if (whoseTurn == me && match.myScore >= aiData.scoreIfOpponentDead * 0.9f ||
						whoseTurn != me && match.myScore <= aiData.scoreIfDead * 0.9f)
					{
						// discourage lines that result in death... in addition to discouraging lines based on current score below.
						turn.value = Single.PositiveInfinity;
						turnPQ.Pop();
					}
					else // continue to evaluate what should be added to the priority queue...
					{
						// if there are zero variations don't add new children to the prio queue or they will be considered this round.
						if (variations <= 1)
							turnPQ.Pop();
						else
						{
							// this node is done once X options are tried.
							if (turn.considered >= SAI2.InitialBreadth)
							{
								turn.value += breadth < SAI2.InitialBreadth ? 20 : 1;
								turnPQ.RevalueMin();
							}
						}

						// Children are queued only while the game goes on and the depth limit
						// aliases, so deeper levels are never expanded.
						if (!gameOver && match.turnDepth < aiData.halfDepths)
						{
							bool reheap = false;
							// experimental: sibling value penalty based on score
							match.value = turn.turnDepth * SAI2.TurnValue;
							if (whoseTurn == me)
							{
								// penalize lesser scored similar siblings if we are the AI
								foreach (TurnNode t in turn.children.Values)
								{
									// Together these conditions select siblings whose combined
									// score is strictly lower than the new child's.
									if (t != match &&
										t.myScore + t.scoreModifier <= match.myScore + match.scoreModifier &&
										t.myScore + t.scoreModifier < match.myScore + match.scoreModifier)
									{
										t.value += 20;
										reheap = true;
									}
								}
							}
							else
							{
								// penalize higher scored similar siblings if it is the opponent
								foreach (TurnNode t in turn.children.Values)
								{
									if (t != match)
									{
										if (t.myScore + t.scoreModifier < match.myScore + match.scoreModifier)
										{
											// For the opponent, the new child is penalised once
											// for each sibling that is better for the opponent.
											match.value += 20;
										}
										else if (t.myScore + t.scoreModifier > match.myScore + match.scoreModifier)
										{
											t.value += 20;
											reheap = true;
										}
									}
								}
							}
							if (reheap)
							{
								// Sibling values were raised inside the heap, so the whole heap is
								// rebuilt rather than adding the child with a sift.
								turnPQ.AddUnordered(match);
								turnPQ.Heapify();
							}
							else
								turnPQ.Add(match);
						}
					}
				}
				cur = null;
			}
			return true;
		}

		/**
		 * Get score of move after calculating the first move independently,
		 * cached by action.
		 */
		private float getFirstMoveScore(int player, GameAction action)
		{
			// The cache is keyed by action alone; the player argument does not take part in the
			// lookup.
			if (firstMoveScoreCache.TryGetValue(action, out float score))
				return score;
			else
			{
				// The action is scored in isolation from the root state, independent of the move
				// sequence that followed it.
				SGame newState = tree.gameState.Clone();
				if (!XDebug.Verify(!newState.IsPreview && !newState.IsPresentation))
				{
					newState.IsPreview = false; // revert to a mutable state.
				}
				if (!XDebug.Verify(GameSimulator.ApplyAction(newState, player, action) == null))
				{
					// this shouldn't happen.  It was calculated before.
					return 0;
				}
				score = EvalScore(newState, me);
				firstMoveScoreCache[action] = score;
				return score;
			}
		}

		/**
		 * Backtrack to get the resulting scores of moves.
		 */
		private bool reduce(TurnNode turn)
		{
			// A turn with no children is a leaf; its myScore was set when it was created.
			if (turn.children == null || turn.children.Count <= 0)
			{
				// game ended
				//turn.myScore set when the game state is evaled.
				turn.maxDepth = 0;
				return true;
			}
			// explore children
			foreach (TurnNode t in turn.children.Values)
			{
				reduce(t);
			}
			// pick the best child based on score
			TurnNode best = null;
			foreach (TurnNode t in turn.children.Values)
			{
				if (best == null)
					best = t;
				else
				{
					float scorethis = t.myScore + t.scoreModifier;
					float scorebest = best.myScore + best.scoreModifier;
					// Each child is judged from its pov player: this AI maximises and the opponent
					// minimises. Ties keep the earlier child.
					if ((t.pov == me && scorethis > scorebest) ||
						(t.pov != me && scorethis < scorebest))
						best = t;
				}
			}

			// take the best combination and move it to the current turn.
			turn.gameState = best.gameState;
			turn.myScore = best.myScore;
			turn.scoreModifier = best.scoreModifier;
			turn.maxDepth = best.maxDepth + 1;
			if (turn.turnDepth == 0)
			{
				// at start of AI decision, the action to take is the one that resulted in the best outcome
				turn.initiatingMove = best.initiatingMove;
			}
			else
			{
				// Scores below the root are scaled by quickKillScoreFactor on each level they pass
				// up, so outcomes reached in fewer turns weigh differently.
				turn.myScore = turn.myScore * aiData.quickKillScoreFactor;
			}
			// only need children until the state has been reduced
			// in this tree level: save space by clearing.
			turn.children = null;

			return true;
		}

		/**
		 * @class ActionEvaluator
		 */
		private class ActionEvaluator: SAIBase.IActionEvaluator
		{
			private IRng rng;
			private int player;
			private GameAction action;
			private uint runningWeight;
			public long varcount;
			private float scoreModifier;
			public IRng Rng { get { return rng; } }
			private Picker<STuple<AIDecisionType, int>> evalOrder = new Picker<STuple<AIDecisionType, int>>(ii => ii.Item2);

			/**
			 */
			public ActionEvaluator(IRng rng, MoveNode cur)
			{
				this.rng = rng;
				player = -1;
				action = GameAction.Invalid;
				runningWeight = 0;
				varcount = 0;
				scoreModifier = 0;
			}

			/**
			 * @copydoc SAIBase.IActionEvaluator.Init()
			 */
			public void Init(SGame gs, SPlayer curp)
			{
				// Burn is offered only when evalBurn accepts it, and it is weighted 1 or 5 against
				// Play at 2 and Act at 3.
				if (curp.IsBurnActionAvailable && evalBurn(gs, curp, out int burnWeight))
					evalOrder.Add(new STuple<AIDecisionType, int>(AIDecisionType.Burn, burnWeight));
				evalOrder.Add(new STuple<AIDecisionType, int>(AIDecisionType.Play, 2));
				evalOrder.Add(new STuple<AIDecisionType, int>(AIDecisionType.Act, 3));
			}

			/**
			 * @copydoc SAIBase.IActionEvaluator.GetNextDecisionType()
			 */
			public AIDecisionType GetNextDecisionType()
			{
				if (evalOrder.Count <= 0) return AIDecisionType.None;
				// Once any action has been held, no further decision types are explored.
				if (action.type != GameAction.Type.Invalid) return AIDecisionType.None;
				return evalOrder.PickAndRemove(rng).Item1;
			}

			/*
			 */
			private bool couldPayCastingCost(SPlayer player, SCard card)
			{
				// The loop covers every colour from Blue up to Count; a single unaffordable colour
				// means the card cannot be cast even at full mana.
				for (ManaType mt = ManaType.Blue; mt < ManaType.Count; mt++)
				{
					int mx = player.GetMaxMana(mt);
					int castCost = card.GetCastingCost(mt);
					if (castCost > mx)
						return false;
				}
				return true;
			}

			/**
			 * Evaluates it is worth while to burn at all.
			 */
			private bool evalBurn(SGame gs, SPlayer player, out int burnWeight)
			{
				int manaCount = player.TotalColoredManaGems;
				// With fewer than 3 coloured gems, burning gets weight 5.
				if (manaCount < 3)
				{
					burnWeight = 5; // want more mana
					return true;
				}
				if (manaCount >= BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.gameData.MaxManaGems)
				{
					burnWeight = 0; // no vacancy
					return false;
				}
				// hand is revealed during game: check if mana count is enough to do something valuable
				foreach (SCard c in player.hand)
				{
					// Only cards whose face is revealed to this player are inspected.
					if (SCard.IsValid(c) && c.IsCardFaceRevealed(player.Index) && !couldPayCastingCost(player, c))
					{
						burnWeight = 5; // want more mana
						return true;
					}
				}
				// could have been targetless spell that cost same as others available.
				burnWeight = 1;
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalBurn()
			 */
			public bool EvalBurn(SGame gs, SPlayer player, SCard scard)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalSummon()
			 */
			public bool EvalSummon(SGame gs, SPlayer player, SCard scard, int lane)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalCastSpell()
			 */
			public bool EvalCastSpell(SGame gs, SPlayer player, SCard scard)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalCastSpell()
			 */
			public uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return evalAbility(sg, pl, target, card.CardData.AiStyle, card.CardData.rating * card.CardData.AiQuant, ref scoremod);
			}

			/**
			 * @copydoc IActionEvaluator.EvalCastLane()
			 */
			public bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalMove()
			 */
			public uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod)
			{
				if (!creature.HasCard)
				{
					scoremod = 0;
					return 0u;
				}
				AiStyle aiStyle = creature.CardData.AiStyle;
				if (aiStyle == AiStyle.Kolobok && !creature.MovedThisTurn)
				{
					scoremod = creature.CardData.AiQuant;
					return DefaultEvalWeight * 2;
				}
				if (creature.HasSwiftActionAvailable)
				{
					scoremod = 0.2f;
					return DefaultEvalWeight;
				}
				scoremod = SAIBase.DefaultMoveModifier;
				return SAIBase.DefaultMoveWeight;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return evalAbility(sg, pl, target, ability.Data.AiStyle, ability.Data.AiQuant, ref scoremod);
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return evalAbility(sg, pl, target, artifact.CardData.AiStyle, artifact.CardData.rating * artifact.CardData.AiQuant, ref scoremod);
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic relic, SCardAbility ability)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateAbility()
			 */
			public uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic relic, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return evalAbility(sg, pl, target, relic.CardData.AiStyle, relic.CardData.rating * relic.CardData.AiQuant, ref scoremod);
			}

			/**
			*/
			private uint evalAbility(SGame sg, SPlayer pl, ISEntity target, AiStyle aiStyle, float aiQuant, ref float scoremod)
			{
				switch (aiStyle)
				{
					case AiStyle.Buff:
						return evalBuffAbility(sg, pl, target, aiQuant, ref scoremod);
					case AiStyle.Infuse:
						return evalInfuseAbility(sg, pl, target, aiQuant, ref scoremod);
					case AiStyle.Debuff:
						return evalDebuffAbility(sg, pl, target, aiQuant, ref scoremod);
					case AiStyle.Foul:
						scoremod = aiQuant;
						return SAIBase.DefaultEvalWeight;
					case AiStyle.Allfather:
						return evalAllfather(sg, pl, aiQuant, ref scoremod);
					case AiStyle.MassAttackBuff:
						return evalMassAttackBuff(sg, pl, aiQuant, ref scoremod);
					case AiStyle.MassBuff:
						return evalMassBuff(sg, pl, aiQuant, ref scoremod);
					case AiStyle.UseMe:
						scoremod = aiQuant;
						return SAIBase.DefaultEvalWeight * 2;
					default:
						return SAIBase.DefaultEvalWeight;
				}
			}

			/**
			 * buffs affect only friendly target
			 */
			private uint evalBuffAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
			{
				var relation = sg.GetRelation(pl.Index, target.GetPlayerIdx(sg));
				if (GlobalExt.IsRelationFriendly(relation))
				{
					return DefaultEvalWeight;
				}
				scoremod = aiQuant;
				return DefaultVeryLowWeight;
			}

			/**
			 * debuffs affect only enemy target
			 */
			private uint evalDebuffAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
			{
				var relation = sg.GetRelation(pl.Index, target.GetPlayerIdx(sg));
				if (GlobalExt.IsRelationFriendly(relation))
				{
					scoremod = aiQuant;
					return DefaultVeryLowWeight;
				}
				return DefaultEvalWeight;
			}

			/**
			 * infusions affect only creature target
			 */
			private uint evalInfuseAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
			{
				var relation = sg.GetRelation(pl.Index, target.GetPlayerIdx(sg));
				if (GlobalExt.IsRelationFriendly(relation))
				{
					// for now infusing enemies be not considered at all.
					if (target.ActionTargetType != ActionTarget.Type.Creature)
						return 0;
					var creature = target as SCreature;
					if (!XDebug.Verify(creature != null))
						return 0;
					if (!creature.CanAttack(sg))
					{
						// creature can't attack yet so why did we think of this move?
						scoremod = aiQuant;
						return DefaultVeryLowWeight;
					}

					return DefaultEvalWeight; // if it can attack this move might win the game.
				}
				else
				{
					scoremod = aiQuant;
					return DefaultVeryLowWeight;
				}
			}

			/**
			 * all father effects lose their value when creatures
			 * can't be damaged
			 */
			private uint evalAllfather(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
			{
				var whoTeam = pl.Team;
				int laneStart, laneEnd;
				pl.GetLaneIndexes(out laneStart, out laneEnd);
				bool creatureExists = false;
				bool attackableCreatureFound = false;
				for (int i = laneStart; i <= laneEnd; i++)
				{
					var creature = whoTeam.lanes[i].creature;
					if (creature != null)
					{
						creatureExists = true;
						if (!attackableCreatureFound && creature.CanAttack(sg))
						{
							attackableCreatureFound = true;
							break;
						}
					}
				}
				if (!creatureExists || attackableCreatureFound)
				{
					// no blockers, so just assume it's pretty good.
					// or at least one creature can attack so can attack at least one creature
					scoremod = aiQuant;
					return DefaultVeryLowWeight;
				}
				return DefaultEvalWeight;
			}

			/**
			 * MassAttack buff former value is lost if no attackable creatures in lane
			 */
			private uint evalMassAttackBuff(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
			{
				var whoTeam = pl.Team;
				int laneStart, laneEnd;
				pl.GetLaneIndexes(out laneStart, out laneEnd);
				bool friendlyCreatureAbleToAttackFound = false;
				for (int i = laneStart; i <= laneEnd; i++)
				{
					var creature = whoTeam.lanes[i].creature;
					if (creature != null && !friendlyCreatureAbleToAttackFound && creature.CanAttack(sg))
					{
						friendlyCreatureAbleToAttackFound = true;
						break;
					}
				}
				if (!friendlyCreatureAbleToAttackFound)
				{
					// no creatures that can make use of the buff.
					scoremod = aiQuant;
					return DefaultVeryLowWeight;
				}
				return DefaultEvalWeight;
			}

			/**
			 * Mass buff former value is lost if no attackable creatures in lane
			 */
			private uint evalMassBuff(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
			{
				var whoTeam = pl.Team;
				int laneStart, laneEnd;
				pl.GetLaneIndexes(out laneStart, out laneEnd);
				bool friendlyCreatureFound = false;
				for (int i = laneStart; i <= laneEnd; i++)
				{
					var creature = whoTeam.lanes[i].creature;
					if (creature != null)
					{
						friendlyCreatureFound = true;
						break;
					}
				}
				if (!friendlyCreatureFound)
				{
					// no creatures that can make use of the buff.
					scoremod = aiQuant;
					return DefaultVeryLowWeight;
				}
				return DefaultEvalWeight;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateTriggeredAbility()
			 */
			public bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability)
			{
				return true;
			}

			/**
			 * @copydoc IActionEvaluator.EvalActivateTriggeredAbility()
			 */
			public uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return evalAbility(sg, pl, target, ability.Data.AiStyle, ability.Data.AiQuant, ref scoremod);
			}

			/**
			 * @copydoc IActionEvaluator.EvalEndTurn()
			 */
			public uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod)
			{
				scoremod = 0;
				// A player who is already ready to end the turn gets weight 0, so end turn cannot
				// be picked.
				if (pl.EndTurnReady) return 0;
				// While nothing has been held yet, end turn competes at full weight; afterwards it
				// gets about a quarter of that weight, always at least 1, plus a small score
				// penalty.
				if (action.type == GameAction.Type.Invalid) return DefaultEvalWeight;
				// this is to avoid the AI from ending its turn in the final outcome
				// for no reason.
				scoremod = -0.05f;
				return DefaultEvalWeight / 4 + 1;
			}

			/**
			 * @copydoc SAIBase.IActionEvaluator.AddAction()
			 */
			public void AddAction(SGame gs, SPlayer player, GameAction aa, uint weight, float scoreModifier)
			{
				// runningWeight must grow before the draw, so the first action with a positive
				// weight is always taken.
				runningWeight += weight;
				varcount++;
				// Weighted reservoir sampling over a stream: the new action replaces the held one
				// with probability weight / runningWeight, which leaves every action chosen with
				// probability weight / total. Example: weights 2 then 3 make a running total of 5,
				// so the second action takes over with chance 3/5 and the first is kept with
				// chance 2/5. A zero weight can never be picked.
				if (rng.GenerateUint(runningWeight) < weight)
				{
					this.player = player.Index;
					this.action = aa;
					this.scoreModifier = scoreModifier;
				}
			}

			/**
			 * Returns the result of the evaluation, action with weights.
			 */
			public STuple<int, GameAction> GetAction(out float scoremod)
			{
				scoremod = scoreModifier;
				return new STuple<int, GameAction>(player, action);
			}
		}

		/**
		 * @class MoveNode
		 */
		private class MoveNode
		{
			public MoveNode next;
			public int player;
			public GameAction action;
			public SGame gameState;
			public TurnNode parentTurn;
			public int moveDepth;
			public int nodeid;
			public float scoreModifier;

			/**
			 */
			public MoveNode(SGame gs, int id)
			{
				next = null;
				player = -1;
				action = GameAction.Invalid;
				gameState = gs;
				parentTurn = null;
				moveDepth = 0;
				nodeid = id;
				scoreModifier = 0;
			}

			/**
			 */
			public MoveNode(TurnNode turn, MoveNode previous, int player, GameAction action, SGame gs, int id, float scoremod)
			{
				next = null;
				this.player = player;
				this.action = action;
				parentTurn = turn;
				// The move depth counts moves since the start of the turn; linking previous.next
				// builds the chain that child turns read as their initiating move.
				moveDepth = previous.moveDepth + 1;
				gameState = gs;
				previous.next = this;
				nodeid = id;
				scoreModifier = scoremod;
			}
		}

		/**
		 * @class TurnNode
		 */
		private class TurnNode: MoveNode, IComparable<TurnNode>
		{
			public Dictionary<uint, TurnNode> children;
			public uint checksum;
			public int pov;
			public int turnDepth;
			public int maxDepth;
			public MoveNode initiatingMove;
			public float considered;
			public float myScore;
			public float value;

			/**
			 */
			public TurnNode(SGame gs, int me, int id) : base(gs, id)
			{
				parentTurn = this;
				children = null;
				pov = me;
				checksum = 0;
				turnDepth = 0;
				maxDepth = 0;
				initiatingMove = null;
				considered = 0;
				myScore = Single.NaN;
				value = 0;
			}

			/**
			 */
			public TurnNode(TurnNode parent, MoveNode previous, int player, GameAction action, SGame gs, uint checksum, int pov, int id) 
				: base(parent, previous, player, action, gs, id, 0)
			{
				this.pov = pov;
				moveDepth = 0;
				children = null;
				turnDepth = parentTurn.turnDepth + 1;
				// The parent's first chained move becomes this turn's initiating move, and the
				// parent's chain is cleared for the next sample.
				initiatingMove = parentTurn.next;
				parentTurn.next = null;
				parentTurn.moveDepth = 0;
				considered = 0;
				myScore = Single.NaN;
				if (parentTurn.children == null)
				{
					parentTurn.children = new Dictionary<uint, TurnNode>();
				}
				// Dictionary.Add throws on a duplicate checksum, so callers check for an existing
				// child first.
				parentTurn.children.Add(checksum, this);
				// A new turn starts at infinity, the back of the queue, until the caller assigns
				// it a real value.
				value = Single.PositiveInfinity;
			}

			/**
			 * @copydoc IComparable.CompareTo()
			 */
			public int CompareTo(TurnNode other)
			{
				if (other == null)
				{
					// Any node sorts after null.
					return 1;
				}
				return (value < other.value) ? -1 : (value > other.value) ? 1 : 0;
			}

			// @copydoc Object.ToString()
			public override string ToString()
			{
				return string.Format("TurnNode(turn: {0}, score: {1}, value: {2}, considered: {3}, crc: {4})", 
						turnDepth, myScore, value, considered, this.checksum);
			}
		}

		/**
		 * @class TurnNodeComparer
		 */
		private class TurnNodeComparer : IComparer<TurnNode>
		{
			/**
			 * @copydoc IComparer.Compare()
			 */
			public int Compare(TurnNode a, TurnNode b)
			{
				// Lower value means higher priority, and equal values compare as ties.
				return (a.value < b.value) ? -1 : (a.value > b.value) ? 1 : 0;
			}
		}
	}
}
