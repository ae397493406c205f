/*
 * Drives a Monte Carlo tree search player for a card game, plus a per-turn record of game-state
 * checksums. Each Think call runs one considerAction iteration on a fresh clone of the root state.
 * That iteration walks down fully expanded nodes by UCB score, replaying their actions. It then
 * adds one new child, whose actions come from ListActions through the nested ActionEvaluator.
 * Finally it sends a +1/0/-1 result, taken from the EvalScore change, back up to the root.
 * ChooseAction reads the tree built so far and picks the root child with the best average reward.
 * SAILongTermMemory gathers checksums of the states seen after each action until an end-turn
 * action clears them.
 */
namespace BrisaTec.Ccg
{
	using Util;
    using System.Collections.Generic;
	using System.Text;
	using System;

    public class SAI3 : SAIBase
    {
		/// <summary>
		/// Static, so every SAI3 instance shares it. It is the c weight that BestChild uses during
		/// selection in considerAction, while ChooseAction passes 0 for a pure average.
		/// </summary>
		public static float explorationFactor = 2f;
        /// <summary>
        /// Starts as the constructor's seed and goes up by one on each Init, so every restart draws
        /// a different but repeatable sequence.
        /// </summary>
        private ulong curRngSeed;
        /// <summary>
        /// The seed 1 given here is replaced by init before any use, because the constructor calls
        /// init. The same instance is handed to every ActionEvaluator.
        /// </summary>
        private Rng rng = new Rng(1);

        /// <summary>
        /// The base constructor runs first, so `me` is already set when init builds the root node
        /// with EvalScore(_gs, me).
        /// </summary>
        public SAI3(AIData _aiData, SGame _gs, int _me, ulong _seed, SAILongTermMemory longtermMemory)
            : base(_aiData, _gs, _me, longtermMemory)
        {
            curRngSeed = _seed;
            init(_gs, curRngSeed);
        }

        public override void Init(AIData _aiData, SGame _gs, int _me, SAILongTermMemory longtermMemory)
        {
            base.Init(_aiData, _gs, _me, longtermMemory);
            // Bumped before reseeding so that a restarted search does not repeat the previous
            // sequence.
            curRngSeed++;
            init(_gs, curRngSeed);
        }

        void init(SGame _gs, ulong _seed)
        {
            rng.seed = _seed;
            // Reseeds the passed game state's own generator from the AI generator. Random outcomes
            // in the simulated games therefore follow the AI seed as well. This changes the
            // caller's state object.
            _gs.rng.SetSeed(rng.GenerateUint(1, 256));
            // The root node holds _gs itself, not a clone. Each considerAction iteration clones
            // from it, so the root state is never changed by the search. nodeid is not reset here,
            // so ids keep rising across restarts.
            tree = new MoveNode(_gs, me, nodeid++, EvalScore(_gs, me));
            deadMoves = 0;
        }

        public override void Clear()
        {
            base.Clear();
            // ChooseAction and considerAction read tree without a null check, so Init must rebuild
            // it before searching again.
            tree = null;
        }

        public override string GetDiagnostics()
        {
            var sb = new StringBuilder(base.GetDiagnostics());
            sb.AppendFormat("Dead moves:{0}\n", deadMoves);
            return sb.ToString();
        }

        //----------------------------------------------------------------------
        #region implementation (SAI)

        protected override bool ChooseAction()
        {
            // With c = 0 the exploration term is zero, so the child with the highest totalRewards
            // / totalVisits wins.
            var chosenChild = tree.BestChild(0);
            if (chosenChild != null)
            {
                bestAction = chosenChild.action;
                bestScore = chosenChild.score;
                return true;
            }

            // Returns false when no iteration has expanded the root yet (children is still null).
            return false;
        }


        /// <summary>
        /// Collects the actions that ListActions offers for one node and hands them back one at a
        /// time. It assigns weights and score modifiers according to card AI styles.
        /// </summary>
        class ActionEvaluator : SAIBase.IActionEvaluator
        {
            public struct ActionDesc
            {
                public int player;
                public GameAction action;
                public uint weight;
            }
            /// <summary>
            /// Used as a stack: AddAction appends and PopAction takes from the end.
            /// </summary>
            List<ActionDesc> availableActions = new List<ActionDesc>();

            IRng rng;
            /// <summary>
            /// Only ever assigned GameAction.Invalid here. EvalEndTurn branches on it.
            /// </summary>
            GameAction action;
            public bool HasAvailableActions { get { return availableActions.Count > 0; } }
            public IRng Rng { get { return rng; } }
            public long varcount;

            public ActionEvaluator(IRng rng, MoveNode cur)
            {
                this.rng = rng;
                this.action = GameAction.Invalid;
                varcount = 0;
            }

            bool evalBurn = false;
            bool evalPlay = false;
            bool evalAct = false;

            /// <summary>
            /// Arms each of the three decision types once. The gs and curp arguments are not read.
            /// </summary>
            public void Init(SGame gs, SPlayer curp)
            {
                evalBurn = true;
                evalPlay = true;
                evalAct = true;
            }

            /// <summary>
            /// After Init, successive calls return Burn, Play and Act, then None from then on until
            /// Init runs again.
            /// </summary>
            public AIDecisionType GetNextDecisionType()
            {
                if (evalBurn)
                {
                    evalBurn = false;
                    return AIDecisionType.Burn;
                }
                if (evalPlay)
                {
                    evalPlay = false;
                    return AIDecisionType.Play;
                }
                if (evalAct)
                {
                    evalAct = false;
                    return AIDecisionType.Act;
                }

                return AIDecisionType.None;
            }

            /// <summary>
            /// Checks each mana type from Blue up to (not including) Count. It returns false as
            /// soon as any cost is above the player's maximum of that type.
            /// </summary>
            bool couldPayCastingCost(SPlayer player, SCard card)
            {
                for (ManaType mt = ManaType.Blue; mt < ManaType.Count; mt++)
                    if (card.GetCastingCost(mt) > player.GetMaxMana(mt))
                        return false;
                return true;
            }

            /// <summary>
            /// The bool Eval methods accept every candidate, so filtering is left to the weighted
            /// overloads and to ListActions.
            /// </summary>
            public bool EvalBurn(SGame gs, SPlayer player, SCard scard)
            {
                return true;
            }

            public bool EvalSummon(SGame gs, SPlayer player, SCard scard, int lane)
            {
                return true;
            }

            public bool EvalCastSpell(SGame gs, SPlayer player, SCard scard)
            {
                return true;
            }
            /// <summary>
            /// Cards pass rating multiplied by AiQuant. Creature and triggered abilities pass
            /// AiQuant alone.
            /// </summary>
            public uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod)
            {
                scoremod = 0;
                return evalAbility(sg, pl, target, card.CardData.AiStyle, card.CardData.rating * card.CardData.AiQuant, ref scoremod);
            }

            public bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane)
            {
                return true;
            }

            public uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod)
            {
                scoremod = 0;
                // A creature without a card has no CardData to read, so it gets weight 0.
                if (!creature.HasCard)
                {
                    //token
                    return 0;
                }

                var aiStyle = creature.CardData.AiStyle;
                // A Kolobok creature that has not moved this turn gets double weight with AiQuant
                // as its modifier. Once it has moved, it falls to the later cases.
                if (aiStyle == AiStyle.Kolobok && !creature.MovedThisTurn)
                {
                    scoremod = creature.CardData.AiQuant;
                    return DefaultEvalWeight * 2;
                }
                else if (creature.HasSwiftActionAvailable)
                {
                    scoremod = 0.2f;
                    return DefaultEvalWeight;
                }

                // This is the case when neither the Kolobok rule nor a swift action applies.
                scoremod = DefaultMoveModifier;
                return DefaultMoveWeight;
            }

            public bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability)
            {
                return true;
            }

            public uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod)
            {
                scoremod = 0;
                return evalAbility(sg, pl, target, ability.Data.AiStyle, ability.Data.AiQuant, ref scoremod);
            }

            public bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability)
            {
                return true;
            }

            public uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod)
            {
                scoremod = 0;
                return evalAbility(sg, pl, target, artifact.CardData.AiStyle, artifact.CardData.rating * artifact.CardData.AiQuant, ref scoremod);
            }

            public bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic relic, SCardAbility ability)
            {
                return true;
            }

            public uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic relic, SCardAbility ability, ISEntity target, out float scoremod)
            {
                scoremod = 0;
                return evalAbility(sg, pl, target, relic.CardData.AiStyle, relic.CardData.rating * relic.CardData.AiQuant, ref scoremod);
            }

            /// <summary>
            /// Dispatches on the AI style. Foul and UseMe take aiQuant directly, UseMe with double
            /// weight. Any other style gets DefaultEvalWeight with scoremod left at the caller's 0.
            /// </summary>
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
                        return DefaultEvalWeight;
                    case AiStyle.Allfather:
                        return evalAllfather(sg, pl, aiQuant, ref scoremod);
                    case AiStyle.MassAttackBuff:
                        return evalMassAttackBuff(sg, pl, aiQuant, ref scoremod);
                    case AiStyle.MassBuff:
                        return evalMassBuff(sg, pl, aiQuant, ref scoremod);
                    case AiStyle.UseMe:
                        scoremod = aiQuant;
                        return DefaultEvalWeight * 2;
                }
                return DefaultEvalWeight;
            }

            /// <summary>
            /// A buff on a friendly target keeps the normal weight. On any other target it drops to
            /// very low weight with aiQuant as the modifier.
            /// </summary>
            private uint evalBuffAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
            {
                if (GlobalExt.IsRelationFriendly(sg.GetRelation(pl.Index, target.GetPlayerIdx(sg))))
                    return DefaultEvalWeight;

                scoremod = aiQuant;
                return DefaultVeryLowWeight;
            }

            /// <summary>
            /// This is the mirror of evalBuffAbility: a friendly target is penalised and an enemy
            /// target keeps the normal weight.
            /// </summary>
            private uint evalDebuffAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
            {
                if (GlobalExt.IsRelationFriendly(sg.GetRelation(pl.Index, target.GetPlayerIdx(sg))))
                {
                    scoremod = aiQuant;
                    return DefaultVeryLowWeight;
                }

                return DefaultEvalWeight;
            }

            /// <summary>
            /// Friendly non-creature targets are ruled out with weight 0. A friendly creature that
            /// cannot attack gets very low weight, and one that can attack gets normal weight.
            /// Non-friendly targets always get very low weight.
            /// </summary>
            private uint evalInfuseAbility(SGame sg, SPlayer pl, ISEntity target, float aiQuant, ref float scoremod)
            {
                if (GlobalExt.IsRelationFriendly(sg.GetRelation(pl.Index, target.GetPlayerIdx(sg))))
                {
                    if (target.ActionTargetType != ActionTarget.Type.Creature)
                        return 0;

                    var tcr = target as SCreature;
                    if (!XDebug.Verify(tcr != null))
                        return 0;

                    if (!tcr.CanAttack(sg))
                    {
                        scoremod = aiQuant;
                        return DefaultVeryLowWeight;
                    }

                    return DefaultEvalWeight;
                }

                scoremod = aiQuant;
                return DefaultVeryLowWeight;
            }

            /// <summary>
            /// Normal weight only when the player has at least one creature and none of them can
            /// attack. An empty board or any attacker gives very low weight.
            /// </summary>
            private uint evalAllfather(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
            {
                var team = pl.Team;
                int st, en;
                pl.GetLaneIndexes(out st, out en);

                bool hasCreature = false;
                bool someCanAttack = false;
                // The lane range is inclusive of en. The loop stops at the first attacker, and by
                // then hasCreature is already true.
                for (int i = st; i <= en; ++i)
                {
                    var cr = team.lanes[i].creature;
                    if (cr != null)
                    {
                        hasCreature = true;
                        if (!someCanAttack && cr.CanAttack(sg))
                        {
                            someCanAttack = true;
                            break;
                        }
                    }
                }

                if (!hasCreature || someCanAttack)
                {
                    scoremod = aiQuant;
                    return DefaultVeryLowWeight;
                }

                return DefaultEvalWeight;
            }

            /// <summary>
            /// Very low weight when no creature in the player's lanes can attack, including when
            /// the lanes are empty.
            /// </summary>
            private uint evalMassAttackBuff(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
            {
                var team = pl.Team;
                int st, en;
                pl.GetLaneIndexes(out st, out en);

                bool someCanAttack = false;
                for (int i = st; i <= en; ++i)
                {
                    var cr = team.lanes[i].creature;
                    if (cr != null && !someCanAttack && cr.CanAttack(sg))
                    {
                        someCanAttack = true;
                        break;
                    }
                }

                if (!someCanAttack)
                {
                    scoremod = aiQuant;
                    return DefaultVeryLowWeight;
                }

                return DefaultEvalWeight;
            }

            /// <summary>
            /// Very low weight when the player's lanes hold no creature at all.
            /// </summary>
            private uint evalMassBuff(SGame sg, SPlayer pl, float aiQuant, ref float scoremod)
            {
                var team = pl.Team;
                int st, en;
                pl.GetLaneIndexes(out st, out en);

                bool hasCreature = false;
                for (int i = st; i <= en; ++i)
                {
                    if (team.lanes[i].creature != null)
                    {
                        hasCreature = true;
                        break;
                    }
                }

                if (!hasCreature)
                {
                    scoremod = aiQuant;
                    return DefaultVeryLowWeight;
                }

                return DefaultEvalWeight;
            }

            public bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability)
            {
                return true;
            }

            public uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod)
            {
                scoremod = 0;
                return evalAbility(sg, pl, target, ability.Data.AiStyle, ability.Data.AiQuant, ref scoremod);
            }

            /// <summary>
            /// A player already marked EndTurnReady gets 0. Otherwise, while the action field is
            /// Invalid, ending the turn gets full weight. For a valid action it would get a quarter
            /// plus one by integer division, for example a weight of 10 gives 10/4 + 1 = 3, with a
            /// -0.05 modifier.
            /// </summary>
            public uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod)
            {
                scoremod = 0;

                if (pl.EndTurnReady)
                    return 0;

                if (action.type == GameAction.Type.Invalid)
                    return DefaultEvalWeight;

                scoremod = -0.05f;
                return (DefaultEvalWeight / 4) + 1;
            }


            //IEvaluator impl
            public void AddAction(SGame gs, SPlayer player, GameAction aa, uint weight, float scoreModifier)
            {
                // Only the player index, action and weight are stored. scoreModifier is not kept.
                availableActions.Add(new ActionDesc { action = aa, player = player.Index, weight = weight });
            }

            /// <summary>
            /// Returns the most recently added action first. scoremod is always 1 on success. On an
            /// empty list it returns false with player -1 and an Invalid action.
            /// </summary>
            public bool PopAction(out int player, out GameAction action, out float scoremod)
            {
                if (availableActions.Count == 0)
                {
                    player = -1;
                    action = GameAction.Invalid;
                    scoremod = 0;
                    return false;
                }

                var ad = availableActions.PopBack();
                player = ad.player;
                action = ad.action;
                scoremod = 1;
                return true;
            }
        }

        /// <summary>
        /// The root of the search tree. nodeid supplies increasing ids to every node created by
        /// this instance.
        /// </summary>
        MoveNode tree;
        int nodeid;

        /// <summary>
        /// Only reset in init and reported in GetDiagnostics.
        /// </summary>
        int deadMoves;
        /// <summary>
        /// One tree node. action is the move `player` made from the parent to reach this node.
        /// totalVisits and totalRewards accumulate through backpropagation in considerAction.
        /// </summary>
        class MoveNode
        {
            public List<MoveNode> children;
            public int player;
            public GameAction action;
            public SGame gameState;
            public MoveNode previous;

            public int moveDepth;
            public int nodeid;
            public float scoreModifier;
            public int turn;
            public float score;

            public ActionEvaluator actionEvaluator;

            /// <summary>
            /// True only once the evaluator exists and its stack is empty, so a node with no
            /// evaluator yet still counts as unexpanded.
            /// </summary>
            public bool fullyExpanded { get { return actionEvaluator != null && !actionEvaluator.HasAvailableActions; } }
            public bool isTerminal;
            public float totalVisits;
            public float totalRewards;

            public MoveNode(SGame gs, int player, int id, float score)
            {
                this.turn = gs.turn;
                this.player = player;
                this.action = GameAction.Invalid;
                this.gameState = gs;
                this.score = score;
                this.moveDepth = 0;
                this.nodeid = id;
                scoreModifier = 0;
            }

            /// <summary>
            /// scoreModifier is not set here, so it stays at its default of 0. moveDepth is one
            /// more than the parent's.
            /// </summary>
            public MoveNode(MoveNode previous, int player, GameAction action, SGame gs, int id, float score)
            {
                this.turn = gs.turn;
                this.player = player;
                this.action = action;
                this.previous = previous;
                this.score = score;
                moveDepth = previous.moveDepth + 1;
                gameState = gs;
                this.nodeid = id;
            }

            /// <summary>
            /// This is a float division, so a node with zero visits yields NaN. Each newly added
            /// node is backpropagated in the same iteration, so its count is at least 1.
            /// </summary>
            public float WinLoseRate { get { return totalRewards / totalVisits; } }

            /// <summary>
            /// Applies the UCB1 formula. For example, with N = 10, a child with 2 visits and reward
            /// 1 scores 0.5 + 2 * sqrt(ln 10 / 2) ≈ 0.5 + 2 * 1.073 ≈ 2.65 when c = 2.
            /// </summary>
            public MoveNode BestChild(float c)
            {
                if (children == null) return null;

                float N = totalVisits;
                float logN = (float)System.Math.Log((double)N);

                MoveNode result = null;
                float bestScore = 0;

                foreach (var child in children)
                {
                    float nj = child.totalVisits;
                    float score = child.WinLoseRate + c * (float)System.Math.Sqrt((double)(logN / nj));

                    // The first child is always taken as a starting point. After that only a
                    // strictly higher score replaces it, so ties keep the earlier child.
                    if (result == null || bestScore < score)
                    {
                        result = child;
                        bestScore = score;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Runs one MCTS iteration: selection, expansion of one child, then backpropagation. There
        /// is no random rollout; the leaf's score change is the result.
        /// </summary>
        private bool considerAction()
        {
            var node = tree;
            // A fresh clone per iteration, so the actions replayed below never touch the root
            // state.
            var astate = tree.gameState.Clone(true);

            while (!node.isTerminal)
            {
                if (!node.fullyExpanded)
                {
                    if (node.actionEvaluator == null)
                    {
                        node.actionEvaluator = new ActionEvaluator(rng, node);
                        // The evaluator is created and filled only on a node's first visit. Later
                        // visits keep popping from the same stack.
                        ListActions(node.gameState, node.actionEvaluator);
                    }

                    int anext;
                    GameAction actn;
                    float scoremod;
                    // If PopAction fails, the loop stops and backpropagation starts from the
                    // current node.
                    if (!XDebug.Verify(node.actionEvaluator.PopAction(out anext, out actn, out scoremod)))
                        break;

                    var err = GameSimulator.ApplyAction(astate, anext, actn, false, null);
                    if (err != null)
                    {
                        XDebug.LogError("AI Error: " + err);
                        return false;
                    }

                    // The action is applied before this check, so an Invalid action reaching this
                    // point aborts the iteration after changing the clone.
                    if (actn.type == GameAction.Type.Invalid)
                    {
                        // If there are no other player moves left, this is a bug.
                        XDebug.Verify(false);

                        return false;
                    }

                    // The new node keeps this iteration's clone as its state. The break right
                    // after stops any further action from changing it.
                    var newnode = new MoveNode(node, anext, actn, astate, nodeid++, EvalScore(astate, me));
                    newnode.isTerminal = astate.IsGameOver;
                    if (node.children == null)
                        node.children = new List<MoveNode>();
                    node.children.Add(newnode);
                    node = newnode;
                    break;
                }

                // Selection step: the node is fully expanded, so it descends by UCB score and
                // replays that child's action on the clone.
                node = node.BestChild(explorationFactor);
                {
                    var err = GameSimulator.ApplyAction(astate, node.player, node.action, false, null);
                    if (err != null)
                    {
                        XDebug.LogError("AI Error: " + err);
                        return false;
                    }
                }
            }

            // Compares the leaf's EvalScore with its parent's. For example, 12 against 10 gives
            // delta 2 and a result of +1, and equal scores give 0.
            var delta = node.score - node.previous.score;
            float score = delta > 0 ? 1 : delta < 0 ? -1 : 0;

            var nodeit = node;
            while (nodeit != null)
            {
                nodeit.totalVisits += 1;
                // Rewards are stored from the view of the player who made each node's move. A node
                // played by `me` gains +1 when the leaf improved, and an opponent's node gains -1.
                if (nodeit.player == me)
                {
                    nodeit.totalRewards += score;
                }
                else
                {
                    nodeit.totalRewards += -score;
                }
                nodeit = nodeit.previous;
            }

            // Counts how many turns ahead the leaf lies. The Math.Min clamp puts anything deeper
            // into the last bucket of movesConsidered.
            var moveCount = node.gameState.turn - tree.gameState.turn;
            totalMovesConsidered++;

            moveCount = Math.Min(moveCount, movesConsidered.Length - 1);
            movesConsidered[moveCount]++;

            return true;
        }

        /// <summary>
        /// Each call performs exactly one search iteration and passes on its failure as false.
        /// </summary>
        protected override bool Think()
        {
            if (!considerAction())
            {
                return false;
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Holds checksums of the states reached within the current turn. SeenStates is public, so it
    /// can be read directly.
    /// </summary>
    public class SAILongTermMemory
    {
        #region implementation
        public virtual void OnPerformedAction(int player, GameAction gameAction, SGame newgs)
        {
            // An end-turn action empties the set and records nothing, so checksums only gather
            // between end-turn actions.
            if (gameAction.type == GameAction.Type.EndTurn)
            {
                SeenStates.Clear();
                return;
            }

            // The state is cloned for `player` before hashing, and instance ids are ignored in the
            // checksum. A repeated state adds nothing new to the HashSet.
            var cloned = newgs.Clone(true, true, player);
            var state = cloned.Checksum(0, ChecksumFlags.IgnoreIid);

            SeenStates.Add(state);
        }
        #endregion

        #region state
        public HashSet<uint> SeenStates = new HashSet<uint>();
        #endregion
    }
}
