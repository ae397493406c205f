/*
 * Describes one player decision in the card game as a comparable value: a kind, the entity acting,
 * an optional array of targets, one numeric parameter and an optional keyed store of extra values.
 * Static Build methods are the way actions are made; they map game objects to ActionTarget values
 * and pick one of three private constructors, and some choose the in-turn or out-of-turn kind from
 * the current game phase. GetDesc turns an action back into a readable log line by resolving its
 * ids against an SGame. Equals and GetHashCode compare every field, including target order and the
 * value store's contents, so equal actions hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A struct, so copies share the targets array and the value store dictionary rather than
    /// duplicating them; nothing here mutates either after construction.
    /// </summary>
    [System.Serializable]
    [Readable]
    public struct GameAction : IEquatable<GameAction>
    {
        /// <summary>
        /// Kinds of action; the listing after NoActionOutOfTurn holds the variants that are built
        /// while the game phase is PlayCardOutOfTurn.
        /// </summary>
        public enum Type
        {
            Invalid,
            Burn,
            CastArtifact,
            CastSpell,
            Summon,
            EnchantLane,
            Attack,
            ActivateAbility,
            ActivateTriggeredAbility,
            Pillage,
            Move,
            SwapMove,
            DivinationChoice,
            ShuffleHandCardsIntoLibrary,
            Discard,
            DiscardEffect,
            EndTurn,
            Concede,
            Retry,
            ForceDecision,

            // out of turn actions
            NoActionOutOfTurn,
            CastArtifactOutOfTurn,
            CastSpellOutOfTurn,
            SummonOutOfTurn,
            EnchantLaneOutOfTurn,
            Event,
        }

        /// <summary>
        /// Selects how actor, targets and value0 are read, both by GetDesc and by whatever consumes
        /// the action.
        /// </summary>
        public Type type;
        /// <summary>
        /// The entity performing the action: a card for casts, summons and burns, a creature for
        /// attacks and moves, a player for turn-level choices.
        /// </summary>
        public ActionTarget actor;

        /// <summary>
        /// May be null (single-actor constructor), a one-element array, or a caller-supplied array;
        /// null and an empty array are treated differently by Equals and GetDesc.
        /// </summary>
        public ActionTarget[] targets;        
        /// <summary>
        /// Overloaded numeric parameter: an ability index for ability actions, a player modifier
        /// slot index for Pillage, the end-turn stage minus one for EndTurn, 0 or 1 for Discard, an
        /// emote index for Concede and Retry built from Player.
        /// </summary>
        public ulong value0;

        /// <summary>
        /// Optional extra key/value data, only set by the builders that accept a valueStore; null
        /// when unused.
        /// </summary>
        [SerializeToJson]
        readonly Dictionary<string, object> ValueStore;

        /// <summary>
        /// First target, or ActionTarget.None when there is no array or it is empty, so callers
        /// never need a bounds check.
        /// </summary>
        public ActionTarget Target => targets == null || targets.Length == 0 ? ActionTarget.None : targets[0];

        /// <summary>
        /// Counts only targets whose type is not None; GameAction.Invalid holds one None target and
        /// so reports 0 here even though its array has length 1.
        /// </summary>
        public int TargetCount
        {
            get
            {
                int count = 0;
                if (targets != null)
                {
                    foreach (var t in targets)
                    {
                        if (t.type != ActionTarget.Type.None)
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Builds a log line prefixed with the current turn for each action kind, falling back to
        /// placeholder text with the raw id when an entity cannot be found.
        /// </summary>
        public string GetDesc(SGame sgame)
        {
            if (!XDebug.Verify(sgame != null))
            {
                return "null game";
            }
            // Kinds with no case below, such as Event, fall through the switch and get a null
            // description.
            switch (type)
            {
                case Type.Invalid: return "Invalid GameAction";
                case Type.Burn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} burns {getCardDesc(sgame, splayer, actor.iid)}";
                }
                case Type.CastArtifact:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)}";
                }
                case Type.CastArtifactOutOfTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} out of turn";
                }
                case Type.CastSpell:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    // A null targets array omits the "on ..." clause; an empty array still adds
                    // it, with an empty name list.
                    if (null == targets)
                    {
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)}";
                    }
                    else
                    {
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} on {formatTargetNames(sgame)}";
                    }
                }
                case Type.CastSpellOutOfTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    if (null == targets)
                    {
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} out of turn";
                    }
                    else
                    {
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} on {formatTargetNames(sgame)} out of turn";
                    }
                }
                case Type.Summon:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} summons {getCardDesc(sgame, splayer, actor.iid)} in lane {formatTargetLane(sgame)}";
                }
                case Type.SummonOutOfTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} summons {getCardDesc(sgame, splayer, actor.iid)} in lane {formatTargetLane(sgame)} out of turn";
                }
                case Type.EnchantLane:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} in lane {formatTargetLane(sgame)}";
                }
                case Type.EnchantLaneOutOfTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} casts {getCardDesc(sgame, splayer, actor.iid)} in lane {formatTargetLane(sgame)} out of turn";
                }
                case Type.NoActionOutOfTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} does nothing in phase {sgame.GamePhase}";
                }
                case Type.Attack:
                {
                    // Attack needs at least one target; the placeholder string is returned when
                    // the check fails.
                    if (!XDebug.Verify(targets != null && targets.Length > 0))
                    {
                        return "invalid targets for attack";
                    }
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    var splayerTarget = sgame.GetPlayer(targets[0].PlayerIdx);
                    // A creature target is looked up for its name and lane; any other target type
                    // is described as an attack on that target's player, using the target's index
                    // as the lane.
                    if(targets[0].type == ActionTarget.Type.Creature)
                    {
                        var target = sgame.GetEntity<SCreature>(targets[0].iid);
                        string desc = target != null ? target.Desc : $"creature [{targets[0].iid}]";
                        string lane = target != null ? target.Lane.ToString() : "?";
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} attacks {desc} with {getCreatureDesc(sgame, splayer, actor.iid)} in lane {lane}";
                    }
                    else
                    {
                        return $" [Turn {sgame.turn}] Player {splayer.Desc} attacks Player {splayerTarget.Desc} with {getCreatureDesc(sgame, splayer, actor.iid)} in lane {targets[0].index}";
                    }
                }
                case Type.ActivateAbility:
                {
                    if (!XDebug.Verify(targets != null && targets.Length > 0))
                    {
                        return "invalid targets for activate ability";
                    }
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    // value0 is read as the ability index and narrowed to int for the lookup in
                    // the entity's ability list.
                    switch (actor.type)
                    {
                        case ActionTarget.Type.Creature:
                        {
                            var screature = sgame.GetEntity<SCreature>(actor.iid);
                            string desc = screature != null ? screature.Desc : $"creature [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, screature, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, screature, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        case ActionTarget.Type.PlayerModifier:
                        {
                            var sartifact = sgame.GetEntity<SPlayerModifier>(actor.iid);
                            string desc = sartifact != null ? sartifact.Desc : $"artifact [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, sartifact, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, sartifact, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        case ActionTarget.Type.Brand:
                        {
                            var spmodifier = sgame.GetEntity<SPlayerModifier>(actor.iid);
                            string desc = spmodifier != null ? spmodifier.Desc : $"artifact [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, spmodifier, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, spmodifier, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        // A Power actor is not looked up by id; the acting player's own Power is
                        // used instead.
                        case ActionTarget.Type.Power:
                        {
                            var srelic = splayer.Power;
                            string desc = srelic != null ? srelic.Desc : $"power [?]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} at {formatTargetNames(sgame)}";
                            }
                        }
                        default: return $" [Turn {sgame.turn}] Player {splayer.Desc} activates unknown ability";
                    }
                }
                case Type.Pillage:
                {
                    // Unlike the other kinds, this line carries no turn or player prefix, only the
                    // slot index held in value0.
                    return $" pillage replaces {value0}";
                }
                case Type.ActivateTriggeredAbility:
                {
                    if (!XDebug.Verify(targets != null && targets.Length > 0))
                    {
                        return "invalid targets for activate ability";
                    }
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    switch (actor.type)
                    {
                        case ActionTarget.Type.Creature:
                        {
                            var screature = sgame.GetEntity<SCreature>(actor.iid);
                            string desc = screature != null ? screature.Desc : $"creature [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, screature, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, screature, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        case ActionTarget.Type.PlayerModifier:
                        {
                            var sartifact = sgame.GetEntity<SPlayerModifier>(actor.iid);
                            string desc = sartifact != null ? sartifact.Desc : $"artifact [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, sartifact, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} ability {getAbilityDesc(sgame, sartifact, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        case ActionTarget.Type.Brand:
                        {
                            var spmodifier = sgame.GetEntity<SPlayerModifier>(actor.iid);
                            string desc = spmodifier != null ? spmodifier.Desc : $"artifact [{actor.iid}]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} triggered ability {getAbilityDesc(sgame, spmodifier, (int)value0)}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates {desc} triggered ability {getAbilityDesc(sgame, spmodifier, (int)value0)} at {formatTargetNames(sgame)}";
                            }
                        }
                        case ActionTarget.Type.Power:
                        {
                            var srelic = splayer.Power;
                            string desc = srelic != null ? srelic.Desc : $"power [?]";
                            if(targets[0].type == ActionTarget.Type.None)
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates triggered power {desc}";
                            }
                            else
                            {
                                return $" [Turn {sgame.turn}] Player {splayer.Desc} activates triggered power {desc} at {formatTargetNames(sgame)}";
                            }
                        }
                        default: return $" [Turn {sgame.turn}] Player {splayer.Desc} activates unknown triggered ability";
                    }
                }
                case Type.Move:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    var desc = getCreatureDesc(sgame, splayer, actor.iid);
                    // The source lane comes from the actor's index and the destination from the
                    // first target's index, as set by BuildMove.
                    int from = actor.index;
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} moves {desc} from lane {from} to lane {targets[0].index}";
                }
                case Type.SwapMove:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    var screature1 = sgame.GetEntity<SCreature>(actor.iid);
                    var screature2 = sgame.GetEntity<SCreature>(targets[0].iid);
                    string desc = screature1 != null ? screature1.Desc : $"creature [{actor.iid}]";
                    string desc2 = screature2 != null ? screature2.Desc : $"creature [{targets[0].iid}]";
                    int from = actor.index;
                    int to = targets[0].index;
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} swaps {desc} in lane {from} with {desc2} lane {to}";
                }
                case Type.DivinationChoice:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} divination pick {formatTargetNames(sgame)}";
                }
                case Type.ShuffleHandCardsIntoLibrary:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} shuffles {formatTargetNames(sgame)} from hand to library";
                }
                case Type.Discard:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} discards {formatTargetNames(sgame)}";
                }
                case Type.DiscardEffect:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} discards {formatTargetNames(sgame)} from effect";
                }
                case Type.EndTurn:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    // Reverses the encoding in BuildEndTurn, which stores the stage minus one; for
                    // a stage whose underlying value is 3, value0 is 2 and this yields 3 again.
                    EndTurnStage stage = (EndTurnStage)(value0 + 1);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} end turn (stage: {stage})";
                }
                case Type.Concede:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} concedes";
                }
                case Type.Retry:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} retries";
                }
                case Type.ForceDecision:
                {
                    var splayer = sgame.GetPlayer(actor.PlayerIdx);
                    return $" [Turn {sgame.turn}] Player {splayer.Desc} forced decision in phase {sgame.GamePhase}";
                }
            }
            // Reached only for kinds that no case handles.
            return null;
        }

        /// <summary>
        /// Resolves a card through the player's own lookup; a null player or an unknown card gives
        /// "card [id]".
        /// </summary>
        private string getCardDesc(SGame sgame, SPlayer splayer, IID iid)
        {
            if(null == splayer)
            {
                return $"card [{iid}]";
            }
            var scard = splayer.GetCardFromIid(sgame, actor.iid);
            if(scard == null)
            {
                return $"card [{iid}]";
            }
            else
            {
                return scard.Desc;
            }
        }

        /// <summary>
        /// A null player or a creature not found in the game gives "creature [id]"; the player is
        /// only checked, not used for the lookup.
        /// </summary>
        private string getCreatureDesc(SGame sgame, SPlayer splayer, IID iid)
        {
            if(null == splayer)
            {
                return $"creature [{iid}]";
            }
            var screature = sgame.GetEntity<SCreature>(iid);
            if(screature == null)
            {
                return $"creature [{iid}]";
            }
            else
            {
                return screature.Desc;
            }
        }

        /// <summary>
        /// Same fallback pattern as the creature lookup, but resolving an SPlayerModifier and
        /// labelling the placeholder "artifact".
        /// </summary>
        private string getArtifactDesc(SGame sgame, SPlayer splayer, IID iid)
        {
            if(null == splayer)
            {
                return $"artifact [{iid}]";
            }
            var sartifact = sgame.GetEntity<SPlayerModifier>(iid);
            if(sartifact == null)
            {
                return $"artifact [{iid}]";
            }
            else
            {
                return sartifact.Desc;
            }
        }

        /// <summary>
        /// Identical lookup to the artifact version; only the placeholder label "brand" differs.
        /// </summary>
        private string getBrandDesc(SGame sgame, SPlayer splayer, IID iid)
        {
            if(null == splayer)
            {
                return $"brand [{iid}]";
            }
            var sartifact = sgame.GetEntity<SPlayerModifier>(iid);
            if(sartifact == null)
            {
                return $"brand [{iid}]";
            }
            else
            {
                return sartifact.Desc;
            }
        }

        /// <summary>
        /// Looks up the entity's ability list from its card data and returns the name of the
        /// ability at abilityIndex; a null entity gives "?".
        /// </summary>
        private string getAbilityDesc(SGame sgame, ISEntity isentity, int abilityIndex)
        {
            if (null == isentity)
            {
                return "?";
            }
            var abilities = isentity.Abilities.GetAbilities(isentity.CardData);
            // An index at or past the end of the ability list yields "ability [n]" instead of
            // indexing out of range.
            if (!XDebug.Verify(abilityIndex < abilities.Length))
            {
                return $"ability [{abilityIndex}]";
            }
            return abilities[abilityIndex].Data.name;
        }

        /// <summary>
        /// Names every target, None entries included, joined with ", "; a null array gives "(none)"
        /// and an empty array gives an empty string.
        /// </summary>
        private string formatTargetNames(SGame sgame)
        {
            if (targets == null)
            {
                return ("(none)");
            }
            // One name per slot, kept in target order.
            var names = new string[targets.Length];

            for (int i = 0; i < targets.Length; ++i)
            {
                names[i] = targets[i].GetName(sgame);
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Lane-based actions store the lane in the first target's index; "?" when there is no
        /// target.
        /// </summary>
        private string formatTargetLane(SGame sgame)
        {
            if (targets == null || targets.Length < 1)
            {
                return ("?");
            }
            return targets[0].index.ToString();
        }

        /// <summary>
        /// Returns false with default(T) when there is no store, the key is absent, or the stored
        /// value is not a T; a stored null also counts as absent because the type test fails on
        /// null.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            // The pattern test both checks and casts, so a value stored as a different type is
            // reported as not found rather than throwing.
            if (ValueStore != null && ValueStore.TryGetValue(key, out var v) && v is T t)
            {
                value = t;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Lazy iterator: nothing is read until enumeration starts, and a null store yields an
        /// empty sequence.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> EnumerateValueStore()
        {
            if (ValueStore == null)
                yield break;

            foreach (var kv in ValueStore)
                yield return kv;
        }

        /// <summary>
        /// A fresh value on each access; it carries a one-element array holding None, so it is not
        /// equal to an action whose targets is null.
        /// </summary>
        public static GameAction Invalid => new GameAction
        {
            type = Type.Invalid,
            actor = ActionTarget.None,
            targets = new ActionTarget[] { ActionTarget.None },
            value0 = 0,
        };

        /// <summary>
        /// Only the actor is set, so targets stays null.
        /// </summary>
        public static GameAction BuildBurn(SCard scard)
        {
            return new GameAction(Type.Burn, ActionTarget.BuildCard(scard));
        }

        public static GameAction BuildEvent(SCard scard)
        {
            return new GameAction(Type.Event, ActionTarget.BuildCard(scard));
        }

        public static GameAction BuildCastArtifact(SCard scard, SPlayerModifierSlot slot)
        {
            return new GameAction(Type.CastArtifact, ActionTarget.BuildCard(scard), ActionTarget.BuildPlayerModifierSlot(scard.SGame, slot));
        }

        public static GameAction BuildCastArtifactOutOfTurn(SCard scard, SPlayerModifierSlot slot)
        {
            return new GameAction(Type.CastArtifactOutOfTurn, ActionTarget.BuildCard(scard), ActionTarget.BuildPlayerModifierSlot(scard.SGame, slot));
        }

        /// <summary>
        /// Chooses the out-of-turn kind only when the given game is in the PlayCardOutOfTurn phase;
        /// every other phase gives the normal cast.
        /// </summary>
        public static GameAction BuildCastArtifactOrCastArtifactOutOfTurn(SGame sgame, SCard scard, SPlayerModifierSlot slot)
        {
            // The phase is read when the action is built, so an action built before a phase change
            // keeps the kind chosen at that time.
            return sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn
                ? BuildCastArtifactOutOfTurn(scard, slot)
                : BuildCastArtifact(scard, slot);
        }

        public static GameAction BuildCastSpell(SCard scard, ActionTarget[] targets)
        {
            return new GameAction(Type.CastSpell, ActionTarget.BuildCard(scard), targets);
        }

        public static GameAction BuildCastSpellOutOfTurn(SCard scard, ActionTarget[] targets = null)
        {
            return new GameAction(Type.CastSpellOutOfTurn, ActionTarget.BuildCard(scard), targets);
        }

        public static GameAction BuildCastSpellOrCastSpellOutOfTurn(SGame sgame, SCard scard, ActionTarget[] targets)
        {
            return sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn
                ? BuildCastSpellOutOfTurn(scard, targets)
                : BuildCastSpell(scard, targets);
        }

        public static GameAction BuildSummon(SCard scard, int laneTeam, int laneIndex)
        {
            return new GameAction(Type.Summon, ActionTarget.BuildCard(scard), ActionTarget.BuildLane(laneTeam, laneIndex));
        }

        public static GameAction BuildSummonOutOfTurn(SCard scard, int laneTeam, int laneIndex)
        {
            return new GameAction(Type.SummonOutOfTurn, ActionTarget.BuildCard(scard), ActionTarget.BuildLane(laneTeam, laneIndex));
        }

        public static GameAction BuildEnchantLane(SCard scard, int laneTeam, int targetLaneIdx)
        {
            return new GameAction(Type.EnchantLane, ActionTarget.BuildCard(scard), ActionTarget.BuildLane(laneTeam, targetLaneIdx));
        }

        public static GameAction BuildEnchantLaneOutOfTurn(SCard scard, int laneTeam, int targetLaneIdx)
        {
            return new GameAction(Type.EnchantLaneOutOfTurn, ActionTarget.BuildCard(scard), ActionTarget.BuildLane(laneTeam, targetLaneIdx));
        }

        public static GameAction BuildNoActionOutOfTurn(SPlayer splayer)
        {
            // The explicit 0 selects the actor-only constructor, leaving targets null.
            return new GameAction(Type.NoActionOutOfTurn, ActionTarget.BuildPlayer(splayer), 0);
        }

        public static GameAction BuildAttack(SCreature attacker, ActionTarget target)
        {
            return new GameAction(Type.Attack, ActionTarget.BuildCreature(attacker), target);
        }

        public static GameAction BuildMove(SCreature screature, int teamIndex, int targetLaneIdx)
        {
            return new GameAction(GameAction.Type.Move, ActionTarget.BuildCreature(screature), ActionTarget.BuildLane(teamIndex, targetLaneIdx));
        }

        public static GameAction BuildSwapMove(SCreature screature1, SCreature screature2)
        {
            return new GameAction(GameAction.Type.SwapMove, ActionTarget.BuildCreature(screature1), ActionTarget.BuildCreature(screature2));
        }

        public static GameAction BuildActivateAbility(ISEntity sactor, ActionTarget target, int abilityIndex, Dictionary<string, object> valueStore = null)
        {
            // The actor target comes from the entity itself, and the ability index is widened into
            // value0.
            return new GameAction(Type.ActivateAbility, sactor.BuildActionTarget(), target, (ulong)abilityIndex, valueStore);
        }

        public static GameAction BuildActivateAbility(SPlayer splayer, ActionTarget target, int abilityIndex, Dictionary<string, object> valueStore = null)
        {
            return new GameAction(Type.ActivateAbility, ActionTarget.BuildPlayer(splayer), target, (ulong)abilityIndex, valueStore);
        }

        public static GameAction BuildActivateAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex, Dictionary<string, object> valueStore = null)
        {
            return new GameAction(Type.ActivateAbility, actor, targets, (ulong)abilityIndex, valueStore);
        }

        public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget target, int abilityIndex)
        {
            return new GameAction(Type.ActivateTriggeredAbility, actor, target, (ulong)abilityIndex);
        }

        public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex)
        {
            return new GameAction(Type.ActivateTriggeredAbility, actor, targets, (ulong)abilityIndex);
        }

        public static GameAction BuildDivinationChoice(SPlayer splayer, SCard scard)
        {
            return new GameAction(Type.DivinationChoice, ActionTarget.BuildPlayer(splayer), ActionTarget.BuildCard(scard));
        }

        /// <summary>
        /// Each card becomes one target, in list order, so the order of the list affects equality
        /// and hashing.
        /// </summary>
        public static GameAction BuildDivinationChoice(SPlayer splayer, List<SCard> cards)
        {
            return new GameAction(
                Type.DivinationChoice,
                ActionTarget.BuildPlayer(splayer),
                cards.ToArray().BuildActionTargets());
        }

        public static GameAction BuildShuffleHandCardsIntoLibrary(SPlayer player, List<SCard> cards)
        {
            return new GameAction(
                Type.ShuffleHandCardsIntoLibrary,
                ActionTarget.BuildPlayer(player),
                cards.ToArray().BuildActionTargets());
        }

        public static GameAction BuildDiscard(SPlayer splayer, ActionTarget[] cards, bool endOfTurn)
        {
            // Inverted flag: an end-of-turn discard stores 0 and any other discard stores 1.
            return new GameAction(Type.Discard, ActionTarget.BuildPlayer(splayer), cards, endOfTurn ? (ulong)0 : (ulong)1);
        }

        public static GameAction BuildDiscardEffect(SPlayer splayer, ActionTarget[] cards)
        {
            return new GameAction(Type.DiscardEffect, ActionTarget.BuildPlayer(splayer), cards);
        }

        /// <summary>
        /// The slot index is kept in value0, which GetDesc prints directly.
        /// </summary>
        public static GameAction BuildPillage(ActionTarget actor, ActionTarget target, int playerModifierSlotIndex)
        {
            return new GameAction(Type.Pillage, actor, target, (ulong)playerModifierSlotIndex);
        }

        public static GameAction BuildEndTurn(SPlayer splayer, EndTurnStage endTurnStage = EndTurnStage.Ready)
        {
            // Stores the stage's underlying value minus one; GetDesc adds the one back.
            return new GameAction(Type.EndTurn, ActionTarget.BuildPlayer(splayer), (ulong)endTurnStage - 1);
        }

        public static GameAction BuildConcede(SPlayer splayer)
        {
            return new GameAction(Type.Concede, ActionTarget.BuildPlayer(splayer), 0);
        }

        public static GameAction BuildForceDecision(SPlayer splayer)
        {
            return new GameAction(Type.ForceDecision, ActionTarget.BuildPlayer(splayer), 0);
        }
        /// <summary>
        /// The Card-based builders below mirror the SCard ones but take Card, Player and Lane
        /// objects.
        /// </summary>
        public static GameAction BuildBurn(Card card)
        {
            return new GameAction(Type.Burn, ActionTarget.BuildCard(card));
        }

        public static GameAction BuildCastArtifact(Card scard, PlayerModifierSlot slot)
        {
            return new GameAction(Type.CastArtifact, ActionTarget.BuildCard(scard), ActionTarget.BuildPlayerModifierSlot(slot));
        }

        public static GameAction BuildCastArtifactOrCastArtifactOutOfTurn(Card scard, PlayerModifierSlot slot)
        {
            // These variants read the phase from the global GameController instance, so that
            // instance and its SGame must be set when they are called.
            var sgame = GameController.Instance.SGame;
            return new GameAction(
                sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn ? Type.CastArtifactOutOfTurn : Type.CastArtifact,
                ActionTarget.BuildCard(scard),
                ActionTarget.BuildPlayerModifierSlot(slot));
        }

        public static GameAction BuildCastSpell(Card card, ActionTarget[] targets, ulong value = 0)
        {
            return new GameAction(Type.CastSpell, ActionTarget.BuildCard(card), targets, value);
        }

        public static GameAction BuildCastSpellOrCastSpellOutOfTurn(Card card, ActionTarget[] targets, Dictionary<string, object> valueStore = null)
        {
            var sgame = GameController.Instance.SGame;
            return new GameAction(
                sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn ? Type.CastSpellOutOfTurn : Type.CastSpell,
                ActionTarget.BuildCard(card),
                targets,
                0,
                valueStore);
        }

        public static GameAction BuildSummonOrSummonOutOfTurn(Card card, Lane lane)
        {
            var sgame = GameController.Instance.SGame;
            return new GameAction(
                sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn ? Type.SummonOutOfTurn : Type.Summon,
                ActionTarget.BuildCard(card),
                ActionTarget.BuildLane(lane.TeamIndex, lane.Index));
        }

        public static GameAction BuildEnchantLaneOrEnchantLaneOutOfTurn(Card card, Lane lane)
        {
            var sgame = GameController.Instance.SGame;
            return new GameAction(
                sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn ? Type.EnchantLaneOutOfTurn : Type.EnchantLane,
                ActionTarget.BuildCard(card),
                ActionTarget.BuildLane(lane.TeamIndex, lane.Index));
        }

        public static GameAction BuildNoActionOutOfTurn(Player player)
        {
            return new GameAction(Type.NoActionOutOfTurn, ActionTarget.BuildPlayer(player), 0);
        }

        public static GameAction BuildDivinationChoice(Player player, Card card)
        {
            // A null card becomes a None target, so the action still has a one-element targets
            // array.
            return new GameAction(
                Type.DivinationChoice,
                ActionTarget.BuildPlayer(player),
                card == null ? ActionTarget.None : ActionTarget.BuildCard(card));
        }

        public static GameAction BuildDivinationChoice(Player splayer, List<Card> cards)
        {
            return new GameAction(
                Type.DivinationChoice,
                ActionTarget.BuildPlayer(splayer),
                cards.ToArray().BuildActionTargets());
        }

        public static GameAction BuildShuffleHandCardsIntoLibrary(Player player, List<Card> cards)
        {
            return new GameAction(
                Type.ShuffleHandCardsIntoLibrary,
                ActionTarget.BuildPlayer(player),
                cards.ToArray().BuildActionTargets());
        }

        public static GameAction BuildDiscard(Player player, ActionTarget[] cards, bool endOfTurn)
        {
            return new GameAction(Type.Discard, ActionTarget.BuildPlayer(player), cards, endOfTurn ? (ulong)0 : (ulong)1);
        }

        public static GameAction BuildDiscardEffect(Player player, ActionTarget[] cards)
        {
            return new GameAction(Type.DiscardEffect, ActionTarget.BuildPlayer(player), cards);
        }

        public static GameAction BuildEndTurn(Player player, EndTurnStage endTurnStage = EndTurnStage.Ready)
        {
            return new GameAction(Type.EndTurn, ActionTarget.BuildPlayer(player), (ulong)endTurnStage - 1);
        }

        public static GameAction BuildConcede(Player player, int emoteIndex)
        {
            // Unlike the SPlayer overload, which always stores 0, this one keeps the emote index
            // in value0.
            return new GameAction(Type.Concede, ActionTarget.BuildPlayer(player), (ulong)emoteIndex);
        }

        public static GameAction BuildRetry(Player player, int emoteIndex)
        {
            return new GameAction(Type.Retry, ActionTarget.BuildPlayer(player), (ulong)emoteIndex);
        }

        /// <summary>
        /// Actor-only form: targets is always null.
        /// </summary>
        private GameAction(Type _type, ActionTarget _subject, ulong _value = 0, Dictionary<string, object> valueStore = null)
        {
            this.type = _type;
            this.actor = _subject;
            this.targets = null;
            this.value0 = _value;
            this.ValueStore = valueStore;
        }

        /// <summary>
        /// Wraps the single target in a new one-element array, even when that target is None.
        /// </summary>
        private GameAction(Type _type, ActionTarget _subject, ActionTarget _target, ulong _value = 0, Dictionary<string, object> valueStore = null)
        {
            this.type = _type;
            this.actor = _subject;
            this.targets = new ActionTarget[] { _target };
            this.value0 = _value;
            this.ValueStore = valueStore;
        }

        /// <summary>
        /// Keeps the caller's array reference as is, which may be null or empty; later changes to
        /// that array show through in this action.
        /// </summary>
        private GameAction(Type _type, ActionTarget _subject, ActionTarget[] _targets, ulong _value = 0, Dictionary<string, object> valueStore = null)
        {
            this.type = _type;
            this.actor = _subject;
            // Not copied, so the caller should not reuse or modify the array after building the
            // action.
            this.targets = _targets;
            this.value0 = _value;
            this.ValueStore = valueStore;
        }

		/// <summary>
		/// Boxed comparison: any object that is not a GameAction is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			return (obj is GameAction) && Equals((GameAction)obj);
		}

        /// <summary>
        /// Targets must match element by element in the same order, with null equal only to null;
        /// the value store is compared by contents.
        /// </summary>
        public bool Equals(GameAction gameAction)
        {
			return (
                type == gameAction.type &&
                actor == gameAction.actor &&
                ((targets == null && gameAction.targets == null) || (targets != null && gameAction.targets != null && targets.SequenceEqual(gameAction.targets))) &&
                value0 == gameAction.value0 &&
                ValueStoreEquals(ValueStore, gameAction.ValueStore)
                );
        }

        /// <summary>
        /// Two stores are equal when both are the same reference (including both null) or hold the
        /// same keys with equal values; one null and one non-null are unequal.
        /// </summary>
        private static bool ValueStoreEquals(Dictionary<string, object> v1, Dictionary<string, object> v2)
        {
            // Also covers the case where both are null.
            if (ReferenceEquals(v1, v2))
            {
                return true;
            }
            if (v1 == null || v2 == null)
            {
                return false;
            }
            // With equal counts, checking that every key of v1 is in v2 with an equal value is
            // enough to show the key sets match.
            if (v1.Count != v2.Count)
            {
                return false;
            }

            foreach (var kv in v1)
            {
                if (!v2.TryGetValue(kv.Key, out var value2))
                {
                    return false;
                }

                // A null value matches only null; otherwise the value's own Equals decides.
                if (!(kv.Value == null && value2 == null ||
                      kv.Value != null && kv.Value.Equals(value2)))
                {
                    return false;
                }
            }

            return true;
        }

		/// <summary>
		/// Value equality, forwarded to Equals.
		/// </summary>
		public static bool operator ==(GameAction ga1, GameAction ga2)
		{
			return ga1.Equals(ga2);
		}

		public static bool operator !=(GameAction at1, GameAction at2)
		{
			return !(at1 == at2);
		}

        /// <summary>
        /// Combines the same fields Equals compares, so equal actions give equal hashes.
        /// </summary>
        public override int GetHashCode()
		{
			var hc = type.GetHashCode();
            hc = hc.HashCombine(actor.GetHashCode());
            if (targets != null)
            {
                for (int i = 0; i < targets.Length; ++i)
                {
                    hc = hc.HashCombine(targets[i].GetHashCode());
                }
            }
            // Only the low 32 bits of value0 are mixed in; actions differing only in higher bits
            // share this part of the hash.
            hc = hc.HashCombine((int)value0);
            if (ValueStore != null)
            {
                // Sorts a copy of the entries by key so that two equal stores hash the same
                // whatever order their keys were added in.
                var sortedKeyValues = new List<KeyValuePair<string, object>>(ValueStore);
                sortedKeyValues.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
                foreach (var kv in sortedKeyValues)
                {
                    hc = hc.HashCombine(kv.Key.GetHashCode());
                    // Null values add nothing beyond their key, matching Equals treating null as
                    // equal only to null.
                    if (kv.Value != null)
                    {
                        hc = hc.HashCombine(kv.Value.GetHashCode());
                    }
                }
            }
            return hc;
        }

        /// <summary>
        /// Shows only the first target through Target, so extra targets are left out of the text;
        /// the store, when present, is appended in its enumeration order.
        /// </summary>
        public override string ToString()
        {
            string storeString = string.Empty;
            if (ValueStore != null)
            {
                storeString = " {" + string.Join(", ", ValueStore.Select(
                    kv => $"{kv.Key}: {kv.Value}")) + "}";
            }
            return $"GameAction(type={type}, actor={actor}, target={Target}, value={value0}{storeString})";
        }
    }
}
