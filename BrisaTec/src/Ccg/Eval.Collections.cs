// BrisaTec.Ccg
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Expression nodes for a card-game rules engine that read game state from an
    /// SActivationContext and produce entity sequences, counts, single elements or filtered
    /// subsets. Each node overrides Evaluate, and many override TriggerFlags and TargetFlags to
    /// declare which game events and target kinds can change their result. Nodes that return
    /// sequences hand back lazy iterators, so the game state is read when the caller enumerates,
    /// not when Evaluate returns. Filter nodes wrap another sequence node and pass matching
    /// entities through, while EvalCount, EvalSubscript and the adapter turn sequences into scalars
    /// or non-generic sequences. When XDebug.Verify catches a bad input, the node falls back to an
    /// empty array, 0 or default(TResult).
    /// </summary>
    [Preserve]
    class EvalPropertyGraveyardCardsAbove : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        /// <summary>
        /// The result is recomputed when a property changes, because the cards above a given card
        /// change whenever that graveyard gains or loses cards.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        /// <summary>
        /// &amp; binds tighter than |, so this is (Subexpression.TargetFlags &amp; AnyRelation) |
        /// Graveyard. Only the relation bits of the subexpression are kept, and Graveyard is always
        /// added.
        /// </summary>
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags & TargetFlagPreset.AnyRelation | TargetFlag.Graveyard; } }

        private EvalPropertyGraveyardCardsAbove() : base(null) { }
        public EvalPropertyGraveyardCardsAbove(IEval<ISEntity> subexpression) : base(subexpression) { }
        /// <summary>
        /// Yields the cards that lie above the evaluated card in its owner's graveyard, starting
        /// with the topmost. A null entity, or one that is not an SCard, gives an empty array.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            if (entity != null)
            {
                // The graveyard is found through the entity's player index, so this reads the
                // owner's graveyard even when a different player is activating.
                var player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
                var scard = entity as SCard;
                // Only a missing player is reported through Verify. An entity that is not a card
                // quietly gets the empty result.
                if (XDebug.Verify(player != null) && scard != null)
                {
                    // The index is handed to the iterator as it is. If it is -1, the loop test ii
                    // > -1 lets every card in the graveyard through.
                    var index = player.Graveyard.IndexOf(scard);
                    return InternalEvaluate(player.Graveyard, index);
                }
            }
            return new ISEntity[0];
        }

        IEnumerable<ISEntity> InternalEvaluate(SGraveyard graveyard, int index)
        {
            // Walks down from the last slot and stops just above index. With Count 5 and index 2,
            // it yields At(4) and then At(3).
            for (int ii = graveyard.Count - 1; ii > index && ii >= 0; ii--)
            {
                yield return graveyard.At(ii);
            }
        }
    }

    [Preserve]
    class EvalPropertyAbilityValues : EvalUnaryBase<SCardAbility, IEnumerable<AbilityValue>>
    {
        private EvalPropertyAbilityValues() : base(null) { }
        public EvalPropertyAbilityValues(IEval<SCardAbility> subexpression) : base(subexpression) { }

        public override IEnumerable<AbilityValue> Evaluate(ref SActivationContext context)
        {
            // Gives back the ability's Values collection directly, without copying or filtering
            // it.
            return Subexpression.Evaluate(ref context).Values;
        }
    }

    [Preserve]
    class EvalAbilityValueLong : EvalUnaryBase<AbilityValue, long>
    {
        private EvalAbilityValueLong() : base(null) { }
        public EvalAbilityValueLong(IEval<AbilityValue> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            // The same context is passed on, so an ability value can itself depend on the current
            // activation.
            return Subexpression.Evaluate(ref context).EvaluateLong(ref context);
        }
    }

    [Preserve]
    class EvalAbilityValueString : EvalUnaryBase<AbilityValue, string>
    {
        private EvalAbilityValueString() : base(null) { }
        public EvalAbilityValueString(IEval<AbilityValue> subexpression) : base(subexpression) { }

        public override string Evaluate(ref SActivationContext context)
        {
            return Subexpression.Evaluate(ref context).EvaluateString(ref context);
        }
    }

    [Preserve]
    class EvalManaCount : EvalBinOpBase<ISEntity, long, long>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        /// <summary>
        /// The Player flag is combined with only the relation bits of A's target flags. &amp; binds
        /// tighter than |, so the mask applies to A.TargetFlags alone.
        /// </summary>
        public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Player) | A.TargetFlags & TargetFlagPreset.AnyRelation; } }

        private EvalManaCount() : base(null,null) { }
        public EvalManaCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) { }

        /// <summary>
        /// A must evaluate to an SPlayer and B to a mana type index, and the result is that
        /// player's current mana of that type. A null A, a non-player A or an invalid index each
        /// give 0.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = A.Evaluate(ref context);
            if (entity != null)
            {
                var player = entity as SPlayer;
                if (player != null)
                {
                    var gem = B.Evaluate(ref context);
                    // Gem == -1 counts all gem types
                    if (gem == -1)
                    {
                        // sum is an int, because it is declared from the literal 0, and it is
                        // widened to long on return. The loop covers mana types 0 to 5. For
                        // current mana 2,0,1,0,0,0 the result is 3.
                        var sum = 0;
                        for (int ii = 0; ii < 6; ++ii)
                        {
                            sum += player.GetMana((ManaType)ii);
                        }
                        return sum;
                    }
                    else
                    {
                        // gem is cast from long to int before the check, so the value tested is
                        // the truncated one. Only indices that manaGems accepts reach GetMana.
                        if (player.manaGems.IsValidIdx((int)gem))
                        {
                            return player.GetMana((ManaType)gem);
                        }
                        else
                        {
                            // Verify reports the bad mana type, and control falls through to
                            // return 0.
                            XDebug.Verify(false, "Failed to get mana count from mana type: {0} for {1}", gem, player);
                        }
                    }
                }
                else
                {
                    XDebug.Verify(false, "Failed to get {0} as splayer", entity);
                }
            }
            return 0;
        }
    }

    [Preserve]
    class EvalManaGemCount : EvalBinOpBase<ISEntity, long, long>
    {
        /// <summary>
        /// It reacts to Burn rather than PropertyChanged, and its target flags are fixed to Card
        /// and Owner whatever A is. This differs from EvalManaCount, which derives its flags from
        /// A.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.Burn); } }
        public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Card, TargetFlag.Owner); } }

        private EvalManaGemCount() : base(null, null) { }
        public EvalManaGemCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) { }

        /// <summary>
        /// Has the same shape as EvalManaCount, but reads GetMaxMana, the capacity for each type,
        /// instead of current mana. -1 sums the six types, and a valid index reads just one type.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = A.Evaluate(ref context);
            if (entity != null)
            {
                var player = entity as SPlayer;
                if (player != null)
                {
                    var gem = B.Evaluate(ref context);
                    // Gem == -1 counts all gem types
                    if (gem == -1)
                    {
                        var sum = 0;
                        for (int ii = 0; ii < 6; ++ii)
                        {
                            // For max mana 3,1,0,0,0,0 the -1 case returns 4.
                            sum += player.GetMaxMana((ManaType)ii);
                        }
                        return sum;
                    }
                    else
                    {
                        if (player.manaGems.IsValidIdx((int)gem))
                        {
                            return player.GetMaxMana((ManaType)gem);
                        }
                        else
                        {
                            XDebug.Verify(false, "Failed to get mana gem count from mana type: {0} for {1}", gem, player);
                        }
                    }
                }
                else
                {
                    // A non-player entity is reported, then 0 is returned. A null entity gives 0
                    // without any report.
                    XDebug.Verify(false, "Failed to get {0} as splayer", entity);
                }
            }
            return 0;
        }
    }

    [Preserve]
    class EvalActorOccupied : EvalBase<long>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay,Trigger.Move); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

        /// <summary>
        /// Returns 1 when the activating actor's lane in context.Team holds a creature, otherwise
        /// 0. This makes a boolean usable as a long.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var lane = context.sactor.Lane;
            var team = context.Team;
            // Checks that the lane is within 0 to team.lanes.Count-1 before the lookup. An
            // out-of-range lane is reported and counts as unoccupied.
            if (XDebug.Verify(lane >= 0 && lane < team.lanes.Count))
            {
                return team.GetCreatureFromLane(lane) != null ? 1 : 0;
            }
            return 0;
        }
    }

    [Preserve]
    class EvalCount : EvalUnaryBase<IEnumerable, long>
    {
        private EvalCount() : base(null) { }
        public EvalCount(IEval<IEnumerable> subexpression) : base(subexpression) { }
        /// <summary>
        /// Counts by stepping through the whole sequence, so the cost is linear. A lazy source from
        /// the nodes here reads game state at this moment.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            // The source is non-generic IEnumerable, so typed sequences reach this node through
            // EvalEnumerableAdapater.
            var enumerator = Subexpression.Evaluate(ref context).GetEnumerator();
            long count = 0;
            while(enumerator.MoveNext())
            {
                count++;
            }
            return count;
        }
    }

    [Preserve]
    class EvalEnumerableAdapater<T> : EvalUnaryBase<IEnumerable<T>, IEnumerable>
    {
        public EvalEnumerableAdapater() : base(null) { }
        public EvalEnumerableAdapater(IEval<IEnumerable<T>> subexpression) : base(subexpression) { }
        /// <summary>
        /// Returns the same sequence object unchanged. Only its static type is widened, so that
        /// nodes taking IEnumerable, such as EvalCount, can consume typed sequences.
        /// </summary>
        public override IEnumerable Evaluate(ref SActivationContext context)
        {
            return Subexpression.Evaluate(ref context);
        }
    }

    [Preserve]
    class EvalSum : EvalReduceBase<long, long>
    {
        private EvalSum() : base(null, null) { }
        public EvalSum(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions)
            : base(subexpression0, subexpressions) { }

        /// <summary>
        /// Addition is commutative, so the total does not depend on the order in which the base
        /// fold supplies the operands.
        /// </summary>
        protected override long Aggregate(long b, long param)
        {
            return b + param;
        }
    }

    [Preserve] // Creatures
    class EvalCreatures : EvalBase<IEnumerable<ISEntity>>
    {
        /// <summary>
        /// It listens for enter and leave play, since those are the events that add creatures to
        /// lanes or take them away.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        /// <summary>
        /// The context is taken by value because a C# iterator method cannot have ref parameters.
        /// The wrapper Evaluate exists to bridge the ref signature.
        /// </summary>
        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Check all teams
            foreach (var team in context.sgame.teams)
            {
                if (team == null)
                    continue;
                // Yields team by team in the order of sgame.teams, and lane by lane in ascending
                // order within each team.
                for (var ii = 0; ii < team.lanes.Count; ++ii)
                {
                    var sc = team.lanes.GetCreature(ii);
                    // Dead creatures still sitting in a lane are skipped. EvalPropertyCreatures,
                    // by contrast, yields any non-null creature.
                    if (sc != null && sc.IsAlive)
                    {
                        yield return sc;
                    }
                }
            }
        }
    }

    [Preserve] // LaneEnchantments
    class EvalLaneEnchantments : EvalBase<IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.LaneEnchantment; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Check all teams
            foreach (var team in context.sgame.teams)
            {
                // Team slots can be null and are skipped, as in EvalCreatures.
                if (team == null)
                    continue;
                for (var ii = 0; ii < team.lanes.Count; ++ii)
                {
                    // Each lane holds at most one enchantment slot, and empty slots return null
                    // and are skipped.
                    var senchant = team.lanes.GetEnchantment(ii);
                    if (senchant != null)
                    {
                        yield return senchant;
                    }
                }
            }
        }
    }

    [Preserve] // PlayerModifiers
    class EvalPlayerModifiers : EvalBase<IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifier; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        /// <summary>
        /// Visits every player in sgame.players. No null check is made on players, unlike the null
        /// check on teams in the lane-based nodes.
        /// </summary>
        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Check all players
            foreach (var player in context.sgame.players)
            {
                foreach (var spmod in player.PlayerModifiers)
                {
                    if (spmod != null)
                    {
                        yield return spmod;
                        // Follows the SubEntity chain for as long as each link is an
                        // SPlayerModifier. If A's sub is B, and B's sub is not a modifier, this
                        // yields A and then B.
                        var submod = spmod.SubEntity as SPlayerModifier;
                        while (submod != null)
                        {
                            yield return submod;
                            submod = submod.SubEntity as SPlayerModifier;
                        }
                    }
                }
            }
        }
    }

    [Preserve] // Graveyard
    class EvalGraveyard : EvalBase<IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Graveyard; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Check all players
            foreach (var player in context.sgame.players)
            {
                // Goes through each player's graveyard cards in players order, with no filtering.
                foreach (var card in player.Graveyard.Cards)
                {
                    yield return card;
                }
            }
        }
    }

    [Preserve] // Hand
    class EvalHand : EvalBase<IEnumerable<ISEntity>>
    {
        /// <summary>
        /// The hand changes when a spell is cast or a card enters play, and at the start and end of
        /// the play phase, so the result is recomputed on those events.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.CastSpell, Trigger.BeginPlayPhase, Trigger.EndPlayPhase, Trigger.EnterPlay); } }
        public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Card) | TargetFlagPreset.AnyRelation; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Check all players
            foreach (var player in context.sgame.players)
            {
                // All hands are concatenated in player order, so the sequence mixes cards from
                // every player.
                foreach (var card in player.hand)
                {
                    yield return card;
                }
            }
        }
    }

    [Preserve] // .Hand
    class EvalPropertyHand : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        /// <summary>
        /// Passes the subexpression's target flags through unchanged, since the result belongs to
        /// whichever player that node selects.
        /// </summary>
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyHand() : base(null) { }
        public EvalPropertyHand(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            // The cast with as turns a non-player entity into null. Verify then reports it, and an
            // empty array is returned instead of throwing.
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(context.sgame, player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SGame sgame, SPlayer splayer) 
        {
            foreach(var card in splayer.hand)
            {
                yield return card;
            }
        }
    }
    
    [Preserve] // .Creatures
    class EvalPropertyCreatures : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyCreatures() : base(null) { }
        public EvalPropertyCreatures(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if(XDebug.Verify(player != null))
            {
                // Only the iterator is created here. Lane contents are read when the result is
                // enumerated, not at this call.
                return InternalEvaluate(player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
        {
            int maxLane, minLane;
            // The out arguments are passed by name in the order minLane, maxLane, despite the
            // order they are declared in. The range is inclusive, so min 0 and max 2 visit lanes
            // 0, 1 and 2.
            splayer.GetLaneIndexes(out minLane, out maxLane);
            var steam = splayer.Team;
            for (var ii = minLane; ii <= maxLane; ++ii)
            {
                // Lanes are read from the player's team, restricted to that player's own lane
                // range, and creatures are not checked for IsAlive.
                var creature = steam.lanes.GetCreature(ii);
                if (creature != null)
                {
                    yield return creature;
                }
            }
        }
    }

    [Preserve] // LaneEnchantments
    class EvalPropertyLaneEnchantments : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyLaneEnchantments() : base(null) { }
        public EvalPropertyLaneEnchantments(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
        {
            int maxLane, minLane;
            splayer.GetLaneIndexes(out minLane, out maxLane);
            var steam = splayer.Team;
            for (var ii = minLane; ii <= maxLane; ++ii)
            {
                // Uses the same lane range as EvalPropertyCreatures, but yields the enchantment in
                // each lane.
                var senchant = steam.lanes.GetEnchantment(ii);
                if (senchant != null)
                {
                    yield return senchant;
                }
            }
        }
    }

    [Preserve] // PlayerModifiers
    class EvalPropertyPlayerModifiers : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyPlayerModifiers() : base(null) { }
        public EvalPropertyPlayerModifiers(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
        {
            // Uses the same chain walk as EvalPlayerModifiers, limited to a single player. Nested
            // modifiers come right after their parent.
            foreach(var spmod in splayer.PlayerModifiers)
            {
                if (spmod != null)
                {
                    yield return spmod;
                    var submod = spmod.SubEntity as SPlayerModifier;
                    while (submod != null)
                    {
                        yield return submod;
                        submod = submod.SubEntity as SPlayerModifier;
                    }
                }
            }
        }
    }

    [Preserve] // Graveyard
    class EvalPropertyGraveyard : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyGraveyard() : base(null) { }
        public EvalPropertyGraveyard(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
        {
            // Yields the player's graveyard cards in the order that Graveyard.Cards stores them.
            foreach (var card in splayer.Graveyard.Cards)
            {
                yield return card;
            }
        }
    }

    [Preserve] // Library
    class EvalPropertyLibrary : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        private EvalPropertyLibrary() : base(null) { }
        public EvalPropertyLibrary(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(context.sgame, player);
            }
            else
            {
                return new ISEntity[0];
            }
        }

        IEnumerable<ISEntity> InternalEvaluate(SGame sgame, SPlayer splayer)
        {
            // Reads the library through LibCardEntities, which gives the library's cards as
            // entities.
            foreach (var card in splayer.library.LibCardEntities)
            {
                yield return card;
            }
        }
    }

    [Preserve] // Players
    class EvalPlayers : EvalBase<IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; } }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            // Yields every entry of sgame.players in order.
            foreach (var player in context.sgame.players)
            {
                yield return player;
            }
        }
    }

    [Preserve] // Subscript
    class EvalSubscript<TResult> : EvalUnaryBase<IEnumerable<TResult>, TResult>
    {
        /// <summary>
        /// A serialized index expression that is evaluated again on each call, so the chosen
        /// position can depend on the context.
        /// </summary>
        [SerializeToJson]
        IEval<long> Index;

        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay); } }
        /// <summary>
        /// The trigger and target flags are fixed, EnterPlay and Player with any relation, and do
        /// not come from the collection being indexed.
        /// </summary>
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; } }

        public EvalSubscript() : base(null) { }
        public EvalSubscript(IEval<IEnumerable<TResult>> collection, IEval<long> index) : base(collection)
        {
            Index = index;
        }

        public override TResult Evaluate(ref SActivationContext context)
        {
            var set = Subexpression.Evaluate(ref context);
            var index = Index.Evaluate(ref context);
            // Returns default(TResult) when the collection is null. Verify reports that case.
            if(XDebug.Verify(set != null) && set != null)
            {
                // The using block disposes the enumerator on every exit path. This includes the
                // early out-of-range return.
                using (var enumer = set.GetEnumerator())
                {
                    // Advances index + 1 times so that Current is the element at the zero-based
                    // index. For example, index 2 takes three MoveNext calls and returns the third
                    // element.
                    for (var ii = 0; ii <= index; ++ii)
                    {
                        // If the sequence runs out first, Verify reports the requested index along
                        // with how many steps had been taken, and default(TResult) is returned.
                        if(!XDebug.Verify(enumer.MoveNext(), "Index out of range: {0}, max: {1}", index, ii))
                            return default(TResult);
                    }
                    return enumer.Current;
                }
            }
            return default(TResult);
        }
    }

    [Preserve] // .HasTags(tags...)
    class EvalHasTags : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        readonly HashSet<string> Tags;

        /// <summary>
        /// Keeps the subexpression's triggers and adds PropertyChanged, since an entity's tags can
        /// change without the underlying collection changing.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return Subexpression.TriggerFlags | Trigger.PropertyChanged; } }

        private EvalHasTags() : base(null) { }
        public EvalHasTags(IEval<IEnumerable<ISEntity>> subexpression, HashSet<string> tags) : base(subexpression)
        {
            Tags = tags;
        }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }

        private IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            foreach (var entity in entities)
            {
                // Entities are tested lazily, one at a time, with whatever matching rule
                // entity.HasTags applies to the whole tag set.
                if (entity.HasTags(Tags))
                    yield return entity;
            }
        }
    }

    [Preserve] // .IsGuid(guid)
    class EvalIsGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        readonly GUID Guid;

        private EvalIsGuid() : base(null) { }
        public EvalIsGuid(IEval<IEnumerable<ISEntity>> subexpression, GUID guid) : base(subexpression)
        {
            Guid = guid;
        }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            foreach(var entity in entities)
            {
                // Matches on the guid of the entity's card data, so every entity made from the
                // same card definition passes.
                if (entity.CardData.guid == Guid)
                    yield return entity;
            }
        }
    }

    /// <summary>
    /// Similar to eval IsGuid, but for a single option eval
    /// </summary>
    [Preserve] // Property ISEntity.IsGuid(guid)
    class EvalPropertyIsGuid : EvalUnaryBase<ISEntity, long>
    {
        [SerializeToJson]
        readonly GUID Guid;

        private EvalPropertyIsGuid() : base(null) { }
        public EvalPropertyIsGuid(IEval<ISEntity> subexpression, GUID guid) : base(subexpression)
        {
            Guid = guid;
        }

        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // HasCard is tested before CardGuid is read. A null entity, or one without a card,
            // gives 0, and a match gives 1.
            return entity != null && entity.HasCard && entity.CardGuid == Guid ? 1 : 0;
        }
    }

    
    [Preserve] // .Relation...
    class EvalRelation : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        readonly TargetFlagSet Relation;

        private EvalRelation() : base(null) { }

        public override TargetFlagSet TargetFlags
        {
            get
            {
                // Parsed as (Sub & ~AnyRelation) | (AnyRelation & Relation). The subexpression's
                // non-relation flags are kept, and its relation bits are replaced by the relation
                // bits from Relation.
                return Subexpression.TargetFlags & ~TargetFlagPreset.AnyRelation | TargetFlagPreset.AnyRelation & Relation;
            }
        }
        public EvalRelation(IEval<IEnumerable<ISEntity>> subexpression, TargetFlagSet relation) : base(subexpression)
        {
            Relation = relation;
        }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context, Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context, IEnumerable<ISEntity> entities)
        {
            foreach(var entity in entities)
            {
                // The relation of each entity to the activating actor is computed when it is
                // enumerated. CanTargetRelation then decides whether that relation is among those
                // allowed by Relation.
                var eval = context.sgame.GetRelation(context.sactor, entity);
                if (Relation.CanTargetRelation(eval))
                {
                    yield return entity;
                }
            }
        }
    }
}
