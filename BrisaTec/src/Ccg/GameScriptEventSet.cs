/*
 * Stores a set of GameScriptEvents as bits in a 64-bit set, indexed by each event's integer value.
 * Constructors and parsers set bits, the bitwise operators combine sets, and ToTrigger turns the
 * set into a TriggerSet by mapping each set bit to one Trigger, with events lacking a counterpart
 * mapped to Trigger.Last. JSON reading accepts either a pipe-separated list of event names or a
 * raw bit-set token, and writing emits one of those two forms depending on the WriteEnumsAsStrings
 * option.
 */
using System.Text;
using System.Runtime.CompilerServices;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    using JsonUtil = BrisaTec.Util.JsonUtil;
    using EnumUtil = BrisaTec.Util.EnumUtil;
    using BitSet64 = BrisaTec.Util.BitSet64;
    using ReadContext = BrisaTec.Util.Json.ReadContext;
    using WriteContext = BrisaTec.Util.Json.WriteContext;
    using System;

    /// <summary>
    /// Defines a collection of bit flags representing a set of <see cref="GameScriptEvent"/>s.
    /// </summary>
    public struct GameScriptEventSet : BrisaTec.Util.IJsonCustomSerialize, IEquatable<GameScriptEventSet>
    {
        /// <summary>
        /// Bit i stands for the event whose numeric value is i; ToTrigger and FormatString scan
        /// only positions 0 through 63.
        /// </summary>
        BitSet64 bits;

        /// <summary>
        /// Duplicate events set the same bit again, and no arguments give an empty set.
        /// </summary>
        public GameScriptEventSet(params GameScriptEvent[] events)
        {
            // Assigns every field up front, which the struct constructor needs before it can call
            // Set on bits.
            this = default;

            foreach (var @event in events)
            {
                bits.Set((int)@event);
            }
        }

        /// <summary>
        /// Lets the operators wrap a combined bit set back into a GameScriptEventSet.
        /// </summary>
        GameScriptEventSet(BitSet64 bits)
        {
            this.bits = bits;
        }

        public bool HasAnyFlags => bits.HasBits;

        /// <summary>
        /// Requires every listed flag to be present, so an empty argument list returns true.
        /// </summary>
        public bool HasFlags(params GameScriptEvent[] flags)
        {
            foreach (var flag in flags)
            {
                if (!bits.IsSet((int)flag)) return false;
            }

            return true;
        }

        /// <summary>
        /// Maps one event to its Trigger; game, input and metric events, NonCombatKill and any
        /// unlisted value share Trigger.Last.
        /// </summary>
        static Trigger ToTrigger(GameScriptEvent evt)
        {
            return trigger_of_event(index: (int)evt);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Trigger trigger_of_event(int index)
            {
                switch (index)
                {
                    // Game events
                    case (int)GameScriptEvent.BeginGame: return Trigger.Last;
                    case (int)GameScriptEvent.EndGame: return Trigger.Last;
                    case (int)GameScriptEvent.WinMatch: return Trigger.Last;
                    case (int)GameScriptEvent.BeginPlayPhase: return Trigger.BeginPlayPhase;
                    case (int)GameScriptEvent.EndPlayPhase: return Trigger.EndPlayPhase;
                    case (int)GameScriptEvent.Burn: return Trigger.Burn;

                    // Card actions
                    case (int)GameScriptEvent.PlayCard: return Trigger.PlayCard;
                    case (int)GameScriptEvent.Summon: return Trigger.Summon;

                    // Creature combat events
                    case (int)GameScriptEvent.PreCombatAttack: return Trigger.PreCombatAttack;

                    // Damage
                    case (int)GameScriptEvent.DealCombatDamageToPlayer: return Trigger.DealCombatDamageToPlayer;
                    case (int)GameScriptEvent.DealCombatDamageToCreature: return Trigger.DealCombatDamageToCreature;

                    // Health
                    case (int)GameScriptEvent.HealthGained: return Trigger.HealthGained;
                    case (int)GameScriptEvent.HealthLost: return Trigger.HealthLost;
                    case (int)GameScriptEvent.Death: return Trigger.Death;

                    // Card effects
                    case (int)GameScriptEvent.CastSpell: return Trigger.CastSpell;
                case (int)GameScriptEvent.CombatKill: return Trigger.CombatKill;
                    case (int)GameScriptEvent.DealDamage: return Trigger.DealDamage;
                    case (int)GameScriptEvent.TakeDamage: return Trigger.TakeDamage;
                    case (int)GameScriptEvent.TakeCombatDamage: return Trigger.TakeCombatDamage;
                    // Unlike CombatKill, NonCombatKill has no Trigger of its own.
                    case (int)GameScriptEvent.NonCombatKill: return Trigger.Last;

                    // Input Events
                    case (int)GameScriptEvent.SelectionChanged: return Trigger.Last;
                    case (int)GameScriptEvent.BeginDrag: return Trigger.Last;
                    case (int)GameScriptEvent.EndDrag: return Trigger.Last;

                    // Metric Events
                    case (int)GameScriptEvent.UniqueCards: return Trigger.Last;
                    case (int)GameScriptEvent.CompleteDailyMission: return Trigger.Last;
                    case (int)GameScriptEvent.BuyPack: return Trigger.Last;
                    case (int)GameScriptEvent.OpenPack: return Trigger.Last;
                    case (int)GameScriptEvent.EditDeck: return Trigger.Last;
                    case (int)GameScriptEvent.CompleteMission: return Trigger.Last;

                    default: return Trigger.Last;
                }
            }
        }

        /// <summary>
        /// Checks all 64 positions and ORs in the Trigger each set event maps to, including
        /// Trigger.Last for unmapped ones; a DealCombatDamageToPlayer|DealDamage set yields both of
        /// their triggers, and an empty set yields the default TriggerSet.
        /// </summary>
        public TriggerSet ToTrigger()
        {
            var result = new TriggerSet();

            for (int i = 0; i < 64; ++i)
            {
                if (bits.IsSet(i))
                {
                    result |= ToTrigger((GameScriptEvent)i);
                }
            }

            return result;
        }

        #region Operators
        public static GameScriptEventSet operator &(GameScriptEventSet a, GameScriptEventSet b)
        {
            return new GameScriptEventSet(a.bits & b.bits);
        }

        public static GameScriptEventSet operator |(GameScriptEventSet a, GameScriptEventSet b)
        {
            return new GameScriptEventSet(a.bits | b.bits);
        }

        public static GameScriptEventSet operator ^(GameScriptEventSet a, GameScriptEventSet b)
        {
            return new GameScriptEventSet(a.bits ^ b.bits);
        }

        /// <summary>
        /// Compares the bits only, in line with Equals and GetHashCode.
        /// </summary>
        public static bool operator ==(GameScriptEventSet a, GameScriptEventSet b)
        {
            return a.bits == b.bits;
        }

        public static bool operator !=(GameScriptEventSet a, GameScriptEventSet b)
        {
            return a.bits != b.bits;
        }
        #endregion

        #region Interface functions required by System.Object
        public override bool Equals(object obj)
        {
            return obj is GameScriptEventSet && Equals((GameScriptEventSet)obj);
        }

        public bool Equals(GameScriptEventSet other)
        {
            return bits.Equals(other.bits);
        }

        public override int GetHashCode()
        {
            return bits.GetHashCode();
        }
        #endregion

        #region Json Serialization
        /// <summary>
        /// In the string branch, each name ORs into bits already held by this instance and names
        /// are not trimmed; in the token branch, TryParse replaces bits entirely through its out
        /// parameter.
        /// </summary>
        public bool Parse(ReadContext context)
        {
            // Support legacy parsing of GameScriptEvent arrays.
            var eventNamesStr = JsonUtil.GetString(context);
            if (eventNamesStr != null)
            {
                foreach (var str in eventNamesStr.Split('|'))
                {
                    if (!EnumUtil.TryParse<GameScriptEvent>(str, out var script_event))
                    {
                        // Stops at the first unknown name and reports its position; bits set for
                        // earlier names in the same string remain set.
                        context.error = $"Unrecognized enum value: {str} at {JsonUtil.GetErrorLine(context)}";
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    bits.Set((int)script_event);
                }
            }
            else
            {
                var token = JsonUtil.GetToken(context);
                if (!BitSet64.TryParse(token, out bits))
                {
                    context.error = $"Invalid script event: {token} at {JsonUtil.GetErrorLine(context)}";
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }

            return true;
        }

        public bool Write(WriteContext context)
        {
            // With WriteEnumsAsStrings the names are written quoted, for example
            // "PlayCard|Summon", the form Parse reads through its string branch; otherwise
            // BitSet64's own text is written unquoted.
            if ((context.options.flags & BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings) != 0)
            {
                context.strb.Append('\"');
                FormatString(context.strb);
                context.strb.Append('\"');
            }
            else
            {
                context.strb.Append(bits.ToString());
            }
            return true;
        }

        public override string ToString()
        {
            var strb = new StringBuilder();
            FormatString(strb);
            return strb.ToString();
        }

        /// <summary>
        /// Appends event names in ascending bit order separated by '|', and writes nothing for an
        /// empty set.
        /// </summary>
        void FormatString(StringBuilder strb)
        {
            var first = true;
            for (int i = 0; i < 64; ++i)
            {
                if (bits.IsSet(i))
                {
                    if (first)
                    {
                        strb.Append(Enum.GetName(typeof(GameScriptEvent), i));
                    }
                    else
                    {
                        strb.AppendFormat("|{0}", Enum.GetName(typeof(GameScriptEvent), i));
                    }
                    first = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Unlike Parse, trims each name and skips unknown ones with a warning instead of failing,
        /// so "PlayCard | Bogus" yields just PlayCard; a null string throws on Split.
        /// </summary>
        public static GameScriptEventSet FromString(string str)
        {
            GameScriptEventSet set = default(GameScriptEventSet);
            var splits = str.Split('|');
            foreach (var split in splits)
            {
                var token = split.Trim();
                if (EnumUtil.TryParse<GameScriptEvent>(token, out var evt))
                {
                    set |= new GameScriptEventSet(evt);
                }
                else
                {
                    XDebug.LogWarning("Failed to parse {0} as GameScriptEvent", split);
                }
            }
            return set;
        }
    }
}
