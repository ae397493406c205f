/*
 * A 64-bit set of `TargetFlag` values that describes what an ability or effect may target. It
 * parses from JSON as a number or as a `|`-separated list of flag and preset names. Preset names
 * are looked up in a dictionary that is built lazily by reflection over the public static fields
 * of `TargetFlagPreset`. Query properties and `CanTarget*` methods test the bits, and
 * `PostProcess` adds the flags that certain targeting modes imply. Operators combine sets with
 * single flags or with other sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    public struct TargetFlagSet : IEquatable<TargetFlagSet>, IJsonCustomSerialize
    {
        BitSet64 bits;
        const int BitCount = 64;

        /// <summary>
        /// Null until `staticInitialize` runs, which happens on the first `FromString` or
        /// `ParseToken` call.
        /// </summary>
        static Dictionary<string, TargetFlagSet> PresetNameToPresets;

        /// <summary>
        /// Maps each public static field name of `TargetFlagPreset` to its value, so a preset can
        /// be written by name in data. The cast throws if any such field is not a `TargetFlagSet`.
        /// The finished dictionary is assigned only after it is fully built.
        /// </summary>
        static void staticInitialize()
        {
            if (PresetNameToPresets != null)
                return;

            var presets = new Dictionary<string, TargetFlagSet>();
            var fields = typeof(TargetFlagPreset).GetFields(BindingFlags.Public | BindingFlags.Static);
            if (fields != null)
                foreach (var field in fields)
                    presets.Add(field.Name, (TargetFlagSet)field.GetValue(null));

            PresetNameToPresets = presets;
        }

        /// <summary>
        /// Assigning `this` first zeroes the struct, which meets the rule that every field is
        /// definitely assigned before `bits` is used.
        /// </summary>
        public TargetFlagSet(TargetFlag flag)
        {
            this = new TargetFlagSet();
            bits.Set((int)flag);
        }

        public TargetFlagSet(params TargetFlag[] flags)
        {
            this = new TargetFlagSet();
            foreach (var flag in flags)
                bits.Set((int)flag);
        }

        internal TargetFlagSet(BitSet64 bits)
        {
            this.bits = bits;
        }

        public bool HasAnyFlags()
        {
            return bits.HasBits;
        }

        /// <summary>
        /// Returns false when no flags are passed.
        /// </summary>
        public bool HasAnyFlags(params TargetFlag[] flags)
        {
            foreach (var flag in flags)
                if (bits.IsSet((int)flag))
                    return true;

            return false;
        }

        /// <summary>
        /// True when the two sets share at least one bit.
        /// </summary>
        public bool HasAnyFlags(TargetFlagSet flags)
        {
            return (bits & flags.bits).HasBits;
        }

        public bool HasFlags(TargetFlag flag)
        {
            return bits.IsSet((int)flag);
        }

        /// <summary>
        /// All given flags must be set. An empty argument list returns true.
        /// </summary>
        public bool HasFlags(params TargetFlag[] flags)
        {
            foreach (var flag in flags)
                if (!bits.IsSet((int)flag))
                    return false;

            return true;
        }

        /// <summary>
        /// A single flag is widened into a one-bit set, so `set | TargetFlag.Creature` adds just
        /// that bit.
        /// </summary>
        public static TargetFlagSet operator &(TargetFlagSet a, TargetFlag b) { return a & new TargetFlagSet(b); }
        public static TargetFlagSet operator |(TargetFlagSet a, TargetFlag b) { return a | new TargetFlagSet(b); }
        public static TargetFlagSet operator &(TargetFlagSet a, TargetFlagSet b) { return new TargetFlagSet(a.bits & b.bits); }
        public static TargetFlagSet operator |(TargetFlagSet a, TargetFlagSet b) { return new TargetFlagSet(a.bits | b.bits); }
        public static TargetFlagSet operator ^(TargetFlagSet a, TargetFlagSet b) { return new TargetFlagSet(a.bits ^ b.bits); }
        public static TargetFlagSet operator ~(TargetFlagSet a) { return new TargetFlagSet(~a.bits); }

        public static bool operator ==(TargetFlagSet a, TargetFlagSet b) { return a.bits == b.bits; }
        public static bool operator !=(TargetFlagSet a, TargetFlagSet b) { return a.bits != b.bits; }

        public override bool Equals(object obj)
        {
            return obj is TargetFlagSet && Equals((TargetFlagSet)obj);
        }

        public bool Equals(TargetFlagSet other)
        {
            return bits.Equals(other.bits);
        }

        public override int GetHashCode()
        {
            return bits.GetHashCode();
        }

        /// <summary>
        /// True only when the bits equal the `None` preset exactly.
        /// </summary>
        public bool TargetsNone { get { return Equals(TargetFlagPreset.None); } }
        public bool InheritsTargetFromAbility { get { return HasFlags(TargetFlag.InheritTarget); } }
        public bool TargetsEffectController { get { return HasFlags(TargetFlag.EffectController); } }
        public bool HasRedirectFlag { get { return HasAnyFlags(TargetFlagPreset.RedirectFlags); } }
        public bool TargetsOpposingPlayer { get { return HasFlags(TargetFlag.OpposingPlayer); } }
        public bool TargetsOccupyingCreature { get { return HasFlags(TargetFlag.OccupyingCreature); } }
        public bool TargetsOccupyinganeEnchantment { get { return HasFlags(TargetFlag.OccupyingLaneEnchantment); } }
        public bool TargetsActivator { get { return HasFlags(TargetFlag.Activator); } }
        public bool TargetsAbilitySource { get { return HasFlags(TargetFlag.AbilitySource); } }
        public bool TargetsTargetController { get { return HasFlags(TargetFlag.TargetController); } }
        public bool TargetsOpposingController { get { return HasFlags(TargetFlag.TargetOpposingController); } }
        public bool TargetsLane { get { return HasFlags(TargetFlag.Lane); } }
        public bool TargetsActivatorLane { get { return HasFlags(TargetFlag.ActivatorLane); } }
        public bool TargetsTargetLane { get { return HasFlags(TargetFlag.TargetLane); } }
        public bool TargetsCreature { get { return HasFlags(TargetFlag.Creature); } }
        public bool TargetsLaneEnchantment { get { return HasFlags(TargetFlag.LaneEnchantment); } }
        // if a flag has both activator and power, then it targets the activator not the power
        public bool TargetsPower { get { return HasFlags(TargetFlag.Power) && !TargetsActivator && !TargetsAbilitySource; } }
        /// <summary>
        /// Path uses the same precedence as Power: an activator or ability-source flag wins over
        /// it.
        /// </summary>
        public bool TargetsPath { get { return HasFlags(TargetFlag.Path) && !TargetsActivator && !TargetsAbilitySource; } }
        public bool CanTargetSelf { get { return !HasFlags(TargetFlag.ExcludeSelf); } }

        /// <summary>
        /// Depends only on the target type and ignores the set's own bits.
        /// </summary>
        public bool IsValidActivatorTarget(ActionTarget.Type targetType)
        {
            switch (targetType)
            {
                case ActionTarget.Type.Card:
                case ActionTarget.Type.Creature:
                case ActionTarget.Type.LaneEnchantment:
                case ActionTarget.Type.PlayerModifier:
                case ActionTarget.Type.Brand:
                case ActionTarget.Type.Path:
                case ActionTarget.Type.Power:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Each of the four listed relations is rejected only when its matching flag is missing.
        /// Any other relation passes. For example, a set holding only Owner rejects Opponent but
        /// accepts Owner.
        /// </summary>
        public bool CanTargetRelation(Relation relation)
        {
            if (relation == Relation.Owner && !HasFlags(TargetFlag.Owner))
                return false;
            if (relation == Relation.Opponent && !HasFlags(TargetFlag.Opponent))
                return false;
            if (relation == Relation.Ally && !HasFlags(TargetFlag.Ally))
                return false;
            if (relation == Relation.OpponentAlly && !HasFlags(TargetFlag.OpponentAlly))
                return false;
            return true;
        }

        /// <summary>
        /// Zone-free check. A Card matches either the hand preset or the plain Card flag, and types
        /// not listed here pass by default.
        /// </summary>
        public bool CanTargetType(ActionTarget.Type targetType)
        {
            switch (targetType)
            {
                case ActionTarget.Type.Card:
                    return HasAnyFlags(TargetFlagPreset.CardsInHand | TargetFlag.Card);
                case ActionTarget.Type.LibraryCard:
                    return HasAnyFlags(TargetFlagPreset.CardsInLibrary);
                case ActionTarget.Type.Creature:
                    return HasFlags(TargetFlag.Creature);
                case ActionTarget.Type.Lane:
                    return HasFlags(TargetFlag.Lane);
                case ActionTarget.Type.LaneEnchantment:
                    return HasFlags(TargetFlag.LaneEnchantment);
                case ActionTarget.Type.Player:
                    return HasFlags(TargetFlag.Player);
                case ActionTarget.Type.PlayerModifier:
                    return HasFlags(TargetFlag.PlayerModifier);
                case ActionTarget.Type.PlayerModifierSlot:
                    return HasFlags(TargetFlag.PlayerModifierSlot);
                case ActionTarget.Type.Library:
                    return HasFlags(TargetFlag.Library);
                case ActionTarget.Type.Graveyard:
                    return HasFlags(TargetFlag.Graveyard);
                case ActionTarget.Type.Brand:
                    return HasFlags(TargetFlag.Brand);
                case ActionTarget.Type.Path:
                    return HasFlags(TargetFlag.Path);
                case ActionTarget.Type.Power:
                    return HasFlags(TargetFlag.Power);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Zone-aware check. Every pairing that is not listed, including any zone not handled here,
        /// falls through to false.
        /// </summary>
        public bool CanTargetType(TargetZone zone, ActionTarget.Type targetType)
        {
            switch (zone)
            {
                case TargetZone.InPlay:
                    switch (targetType)
                    {
                        case ActionTarget.Type.Creature:
                            if (HasFlags(TargetFlag.Creature))
                                return true;
                            break;
                        case ActionTarget.Type.LaneEnchantment:
                            if (HasFlags(TargetFlag.LaneEnchantment))
                                return true;
                            break;
                        case ActionTarget.Type.Lane:
                            if (HasFlags(TargetFlag.Lane))
                                return true;
                            break;
                        case ActionTarget.Type.Player:
                            if (HasFlags(TargetFlag.Player))
                                return true;
                            break;
                        case ActionTarget.Type.PlayerModifier:
                            if (HasFlags(TargetFlag.PlayerModifier))
                                return true;
                            break;
                        case ActionTarget.Type.PlayerModifierSlot:
                            if (HasFlags(TargetFlag.PlayerModifierSlot))
                                return true;
                            break;
                        case ActionTarget.Type.Library:
                            if (HasFlags(TargetFlag.Library))
                                return true;
                            break;
                        case ActionTarget.Type.Graveyard:
                            if (HasFlags(TargetFlag.Graveyard))
                                return true;
                            break;
                        case ActionTarget.Type.Brand:
                            if (HasFlags(TargetFlag.Brand))
                                return true;
                            break;
                        case ActionTarget.Type.Path:
                            if (HasFlags(TargetFlag.Path))
                                return true;
                            break;
                        case ActionTarget.Type.Power:
                            if (HasFlags(TargetFlag.Power))
                                return true;
                            break;
                        default:
                            break;
                    }
                    break;
                case TargetZone.Hand:
                    switch (targetType)
                    {
                        // In the hand, a plain Card flag suffices, whereas a graveyard or library
                        // match also requires the matching In* flag.
                        case ActionTarget.Type.Card:
                            if (HasAnyFlags(TargetFlagPreset.CardsInHand | TargetFlag.Card))
                                return true;
                            break;
                        case ActionTarget.Type.Creature:
                            // A hand creature matches either the dedicated flag or Card and
                            // Creature both set. For example, Card alone fails.
                            if (HasFlags(TargetFlag.CreatureInHand) || HasFlags(TargetFlag.Card, TargetFlag.Creature))
                                return true;
                            break;
                        case ActionTarget.Type.LaneEnchantment:
                            if (HasFlags(TargetFlag.LaneEnchantmentInHand) || HasFlags(TargetFlag.Card, TargetFlag.LaneEnchantment))
                                return true;
                            break;
                        case ActionTarget.Type.PlayerModifier:
                            if (HasFlags(TargetFlag.PlayerModifierInHand) || HasFlags(TargetFlag.Card, TargetFlag.PlayerModifier))
                                return true;
                            break;
                        default:
                            break;
                    }
                    break;
                case TargetZone.Graveyard:
                    switch (targetType)
                    {
                        case ActionTarget.Type.Card:
                            if (HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.Card))
                                return true;
                            break;
                        case ActionTarget.Type.Creature:
                            // The combined form needs all three flags. Card plus Creature without
                            // InGraveyard does not match a graveyard creature.
                            if (HasFlags(TargetFlag.CreatureInGraveyard) || HasFlags(TargetFlag.Card, TargetFlag.InGraveyard, TargetFlag.Creature))
                                return true;
                            break;
                        case ActionTarget.Type.LaneEnchantment:
                            if (HasFlags(TargetFlag.LaneEnchantmentInGraveyard) || HasFlags(TargetFlag.Card, TargetFlag.InGraveyard, TargetFlag.LaneEnchantment))
                                return true;
                            break;
                        case ActionTarget.Type.PlayerModifier:
                            if (HasFlags(TargetFlag.PlayerModifierInGraveyard) || HasFlags(TargetFlag.Card, TargetFlag.InGraveyard, TargetFlag.PlayerModifier))
                                return true;
                            break;
                        default:
                            break;
                    }
                    break;
                case TargetZone.Library:
                    switch (targetType)
                    {
                        case ActionTarget.Type.Card:
                            if (HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.Card))
                                return true;
                            break;
                        case ActionTarget.Type.Creature:
                            if (HasFlags(TargetFlag.CreatureInLibrary) || HasFlags(TargetFlag.Card, TargetFlag.InLibrary, TargetFlag.Creature))
                                return true;
                            break;
                        case ActionTarget.Type.LaneEnchantment:
                            if (HasFlags(TargetFlag.LaneEnchantmentInLibrary) || HasFlags(TargetFlag.Card, TargetFlag.InLibrary, TargetFlag.LaneEnchantment))
                                return true;
                            break;
                        case ActionTarget.Type.PlayerModifier:
                            if (HasFlags(TargetFlag.PlayerModifierInLibrary) || HasFlags(TargetFlag.Card, TargetFlag.InLibrary, TargetFlag.PlayerModifier))
                                return true;
                            break;
                        default:
                            break;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// True if any card kind is named, whether through the Card flag or a specific type flag.
        /// </summary>
        public bool CanTargetCardType { get { return HasAnyFlags(TargetFlag.Card, TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier); } }

        /// <summary>
        /// Adds the flags that each targeting mode implies, so that later relation and type checks
        /// accept that mode's target. Only the first matching branch applies, in the order written.
        /// As a mutating struct method, it changes only the variable it is called on. For example,
        /// EffectController adds Owner and Player and skips every later branch.
        /// </summary>
        public void PostProcess()
        {
            if (TargetsEffectController)
                this |= new TargetFlagSet(TargetFlag.Owner, TargetFlag.Player);
            else if (TargetsActivator || TargetsAbilitySource)
                this |= TargetFlagPreset.AnyRelation | TargetFlag.Creature | TargetFlag.LaneEnchantment | TargetFlag.PlayerModifier | TargetFlag.Card | TargetFlag.Path | TargetFlag.Power;
            else if (TargetsTargetController)
                this |= TargetFlagPreset.AnyRelation | TargetFlag.Player;
            else if (TargetsOpposingController)
                this |= TargetFlagPreset.AnyRelation | TargetFlag.Player;
            else if (TargetsOpposingPlayer)
                this |= new TargetFlagSet(TargetFlag.Opponent, TargetFlag.Player);
            else if (TargetsOccupyingCreature)
            {
                // The occupying creature keeps any relation restriction already present.
                // AnyRelation is added only when no relation bit is set.
                this |= TargetFlag.Creature;
                if (!(this & TargetFlagPreset.AnyRelation).HasAnyFlags())
                    this |= TargetFlagPreset.AnyRelation;
            }
            else if ((this & new TargetFlagSet(TargetFlag.ActivatorLane, TargetFlag.TargetLane)).HasAnyFlags())
                this |= TargetFlag.Lane;
        }

        /// <summary>
        /// A null JSON string is an error and an empty string means no targets. Otherwise the text
        /// is tried first as a numeric bit set and then as flag and preset names.
        /// </summary>
        public bool Parse(ReadContext context)
        {
            context.error = null;
            var targets = context.GetString();
            if (targets == null)
            {
                context.error = "Failed to get string from json while parsing target flags";
                return false;
            }
            else if (targets == string.Empty)
            {
                this = TargetFlagPreset.None;
                return true;
            }
            else if (BitSet64.TryParse(targets, out bits) || FromString(targets, out this))
                return true;

            return false;
        }

        /// <summary>
        /// Splits on `|` and trims each piece. Each piece is tried as an enum name first and then
        /// as a preset name. For example, "Creature | Opponent" sets two bits. The first unknown
        /// piece logs a warning and returns false, with `set` holding the pieces read before it.
        /// </summary>
        public static bool FromString(string str, out TargetFlagSet set)
        {
            staticInitialize();
            set = new TargetFlagSet();
            var pieces = str.Split('|');
            for (int i = 0; i < pieces.Length; ++i)
            {
                var name = pieces[i].Trim();
                TargetFlag flag;
                if (EnumUtil.TryParse(name, out flag))
                    set |= flag;
                else
                {
                    TargetFlagSet moreFlags;
                    if (PresetNameToPresets.TryGetValue(name, out moreFlags))
                        set |= moreFlags;
                    else
                    {
                        XDebug.LogWarning("Failed to parse {0} as TargetFlags", pieces[i]);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one token to an existing set without trimming it. An unknown token returns false
        /// and leaves the set unchanged.
        /// </summary>
        public static bool ParseToken(string token, ref TargetFlagSet targetFlags)
        {
            staticInitialize();

            TargetFlag flag;
            if (Enum.TryParse(token, out flag))
            {
                targetFlags |= flag;
                return true;
            }
            TargetFlagSet flags;
            if (PresetNameToPresets.TryGetValue(token, out flags))
            {
                targetFlags |= flags;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes the bits through the shared bit-set writer keyed by `TargetFlag` names.
        /// </summary>
        public bool Write(WriteContext context)
        {
            return BitSetCustomJsonSerializer.Write<TargetFlag>(bits, context);
        }

        public override string ToString()
        {
            return BitSetCustomJsonSerializer.ToString<TargetFlag>(bits);
        }
    }
}
