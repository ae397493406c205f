/*
 * Represents a set of Trigger enum values as bits of one 64-bit word, where each Trigger's integer
 * value gives its bit position. Sets are built with the constructors, the implicit conversion from
 * a single Trigger and the bitwise operators, then queried with HasTrigger, HasAny, IsGlobal and
 * NoMatch. Named static sets hold the common combinations, and the Aggregates table exposes some
 * of them by name to the JSON reader. Write emits the set as a quoted string of names or as a
 * quoted hex number, and Parse reads names, aggregate names or numeric tokens joined by '|' back
 * into bits.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public struct TriggerSet : IJsonCustomSerialize, IEquatable<TriggerSet>
    {
        /// <summary>
        /// Number of bit positions that toString prints and that parseTriggerFlag accepts for enum
        /// names. Positions 49 through 63 can still be set through ~, operator| with a ulong, or
        /// numeric tokens.
        /// </summary>
        private const int TriggerCount = 49;

        /// <summary>
        /// Bit n is set when the Trigger with integer value n is in the set; zero is the empty set.
        /// </summary>
        private ulong value;

        /// <summary>
        /// Wraps raw bits unchecked. Only the operators and None use it, so outside code can add
        /// arbitrary bits only through operator| with a ulong.
        /// </summary>
        private TriggerSet(ulong value)
        {
            this.value = value;
        }

        public TriggerSet(TriggerSet other)
        {
            this.value = other.value;
        }

        public TriggerSet(Trigger flag)
        {
            // C# masks a ulong shift count to its low six bits, so a Trigger value of 64 or more
            // wraps to a lower bit instead of failing; for example, value 65 sets bit 1.
            value = 1UL << (int)flag;
        }

        public static implicit operator TriggerSet(Trigger flag)
        {
            return new TriggerSet(flag);
        }

        public TriggerSet(Trigger flag1, Trigger flag2)
        {
            value = (1UL << (int)flag1) | (1UL << (int)flag2);
        }

        public TriggerSet(Trigger flag1, Trigger flag2, Trigger flag3)
        {
            value = (1UL << (int)flag1) | (1UL << (int)flag2) | (1UL << (int)flag3);
        }

        public TriggerSet(Trigger flag1, Trigger flag2, Trigger flag3, Trigger flag4)
        {
            value = (1UL << (int)flag1) | (1UL << (int)flag2) | (1UL << (int)flag3) | (1UL << (int)flag4);
        }

        /// <summary>
        /// Requires two triggers before the params array, so calls with up to four triggers bind to
        /// the fixed-arity constructors; an empty flags array leaves just the first two bits.
        /// </summary>
        public TriggerSet(Trigger flag1, Trigger flag2, params Trigger[] flags)
        {
            value = (1UL << (int)flag1) | (1UL << (int)flag2);
            foreach (Trigger flag in flags)
                value |= 1UL << (int)flag;
        }

        /// <summary>
        /// Flips all 64 bits, including those past TriggerCount, so ~None has every bit set.
        /// </summary>
        public static TriggerSet operator~ (TriggerSet a)
        {
            return new TriggerSet(~a.value);
        }

        public static TriggerSet operator&(TriggerSet a, TriggerSet b)
        {
            return new TriggerSet(a.value & b.value);
        }

        public static TriggerSet operator&(TriggerSet a, Trigger flag)
        {
            return new TriggerSet(a.value & ((ulong)1 << (int)flag));
        }

        public static TriggerSet operator&(Trigger flag, TriggerSet b)
        {
            return new TriggerSet(b.value & ((ulong)1 << (int)flag));
        }

        public static TriggerSet operator|(TriggerSet a, TriggerSet b)
        {
            return new TriggerSet(a.value | b.value);
        }

        public static TriggerSet operator|(TriggerSet a, Trigger flag)
        {
            return new TriggerSet(a.value | ((ulong)1 << (int)flag));
        }

        /// <summary>
        /// ORs raw bits in without checking them against Trigger; this is how numeric masks get
        /// merged.
        /// </summary>
        public static TriggerSet operator|(TriggerSet a, ulong value)
        {
            return new TriggerSet(a.value | value);
        }

        public static TriggerSet operator|(Trigger flag, TriggerSet b)
        {
            return new TriggerSet(b.value | ((ulong)1 << (int)flag));
        }

        public static bool operator==(TriggerSet a, TriggerSet b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(TriggerSet a, TriggerSet b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The is test already fails for null, and equality compares only the bit word, matching
        /// operator== and GetHashCode.
        /// </summary>
        public override bool Equals(object obj) { return obj != null && obj is TriggerSet && Equals((TriggerSet)obj); }
        public bool Equals(TriggerSet other) { return value == other.value; }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        /// <summary>
        /// Mutates this instance; since TriggerSet is a struct, clearing a copy leaves the original
        /// unchanged.
        /// </summary>
        public void Clear()
        {
            value = 0;
        }

        /// <summary>
        /// These static fields are initialized in textual order. NotGlobal must stay below Global,
        /// and NeverGlobalTriggerInverseMask below NeverGlobalTrigger; moved above, each would
        /// complement a still-zero value and get all 64 bits. Aggregates reads these sets too, so
        /// it must stay after them.
        /// </summary>
        public static TriggerSet None = new TriggerSet(0UL);
        public static TriggerSet Global = new TriggerSet(Trigger.OwnerGlobal, Trigger.AllyGlobal, Trigger.OpponentGlobal, Trigger.OpponentAllyGlobal);
        public static TriggerSet FriendlyGlobal = new TriggerSet(Trigger.OwnerGlobal, Trigger.AllyGlobal);
        public static TriggerSet EnemyGlobal = new TriggerSet(Trigger.OpponentGlobal, Trigger.OpponentAllyGlobal);
        /// <summary>
        /// Every bit except the four global ones, including the bits past TriggerCount.
        /// </summary>
        public static TriggerSet NotGlobal = ~Global;
        public static TriggerSet DealCombatDamage = new TriggerSet(Trigger.DealCombatDamageToPlayer, Trigger.DealCombatDamageToCreature);
        public static TriggerSet BeginPlayPhases = new TriggerSet(Trigger.BeginPlayPhase, Trigger.BeginOpponentPlayPhase);
        
        public static TriggerSet NeverGlobalTrigger = new TriggerSet(Trigger.BeginPlayPhase, Trigger.BeginOpponentPlayPhase, Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase);
        public static TriggerSet NeverGlobalTriggerInverseMask = ~NeverGlobalTrigger;

        /// <summary>
        /// True when any one of the four global triggers is present, not only when all of them are.
        /// </summary>
        public bool IsGlobal { get { return HasAny(TriggerSet.Global); } }

        public bool HasTrigger(Trigger trigger)
        {
            return (this.value & ((ulong)1 << (int)trigger)) != 0;
        }

        public bool HasAny(TriggerSet triggers)
        {
            return (this.value & triggers.value) != 0;
        }

        /// <summary>
        /// Intersects the two sets and returns true unless the overlap holds both a global bit and
        /// a non-global bit. Example: this = {BeginPlayPhase, OwnerGlobal} checked against the same
        /// set overlaps in both kinds, so it gives false. Checked against {BeginPlayPhase} alone,
        /// the overlap has no global bit, so it gives true. An empty overlap also gives true.
        /// </summary>
        public bool NoMatch(TriggerSet triggers)
        {
            ulong match = this.value & triggers.value;
            return (match & NotGlobal.value) == 0 || (match & Global.value) == 0;
        }

        #region aggregates

        /// <summary>
        /// Names the JSON reader accepts in place of single Trigger names; each maps to the bits
        /// ORed into the set, so "FriendlyGlobal" adds OwnerGlobal and AllyGlobal.
        /// </summary>
        static public Dictionary<string, ulong> Aggregates = new Dictionary<string, ulong>() {
            { "None", 0},
            { "Global", TriggerSet.Global.value },
            { "FriendlyGlobal", TriggerSet.FriendlyGlobal.value },
            { "EnemyGlobal", TriggerSet.EnemyGlobal.value },
            { "DealCombatDamage", TriggerSet.DealCombatDamage.value },

            // Range meta flags add no trigger bits when parsed.
            { "RangeUnlimited", 0},
            { "Range0", 0},
            { "Range1", 0},
            { "Range2", 0},
            { "Range3", 0},
            { "Range4", 0},
            { "Range5", 0},
            { "Range6", 0},
        };
        #endregion

        /// <summary>
        /// Appends the names of set bits in ascending enum value order, joined by '|'. It scans
        /// from CastSpell's position up to TriggerCount, so bits outside that range are skipped. An
        /// empty set prints "0", but a set whose only bits lie outside the range appends nothing at
        /// all.
        /// </summary>
        private void toString(System.Text.StringBuilder strb)
        {
            if (value == 0)
            {
                strb.Append("0");
                return;
            }

            bool doAdd = false;
            for (Trigger trigger = Trigger.CastSpell; (int)trigger < TriggerCount; ++trigger)
            {
                if ((value & ((ulong)1 << (int)trigger)) != 0)
                {
                    if (doAdd)
                    {
                        strb.Append('|');
                    }
                    strb.Append(trigger.ToString());

                    doAdd = true;
                }
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder strb = new System.Text.StringBuilder();
            toString(strb);
            return strb.ToString();
        }

        /// <summary>
        /// Fails with an error on the context when there is no output buffer. With
        /// WriteEnumsAsStrings the trigger names are written inside quotes. Otherwise the bits go
        /// out as a quoted lowercase hex string, so a set with bits 0 and 3 writes "0x9".
        /// </summary>
        public bool Write(BrisaTec.Util.Json.WriteContext context)
        {
            if (!XDebug.Verify(context.strb != null))
            {
                context.Error = "context.strb was Null";
                return false;
            }

            if ((context.options.flags & BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings) != 0)
            {
                context.strb.Append('\"');
                toString(context.strb);
                context.strb.Append('\"');
            }
            else
            {
                context.strb.AppendFormat("\"0x{0:x}\"", value);
            }

            return true;
        }

        /// <summary>
        /// Resolves one token and ORs its bits into the set, trying Trigger field names first, then
        /// Aggregates, then numeric text through XString.TryParse. Numeric bits are not
        /// range-checked. An enum name whose value is TriggerCount or more is rejected with an
        /// error instead of being set.
        /// </summary>
        bool parseTriggerFlag(BrisaTec.Util.Json.ReadContext context, Dictionary<string, BrisaTec.Util.Reflection.ExFieldInfo> db, string tok)
        {
            if (db.ContainsKey(tok))
            {
                // The enum field's constant is read by reflection and converted to int before the
                // cast, so the bit position is the field's underlying integer value.
                Trigger trigger = (Trigger)Convert.ChangeType(db[tok].Field.GetRawConstantValue(), typeof(int));
                if ((int)trigger < TriggerCount)
                {
                    this.value |= ((ulong)1 << (int)trigger);
                }
                else
                {
                    context.error = "Unrecognized TriggerFlag value '" + tok + "'  " + JsonUtil.GetErrorLine(context) + ".";
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }
            else if( Aggregates.ContainsKey(tok) )
            {
                this.value |= Aggregates[tok];
            }
            else
            {
                ulong bits;
                if (BrisaTec.Util.XString.TryParse(tok, out bits))
                {
                    this.value |= bits;
                }
                else
                {
                    context.error = "Unrecognized TriggerFlag value '" + tok + "'  " + JsonUtil.GetErrorLine(context) + ".";
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the current bits instead of adding to them. Each pass of the outer loop reads
        /// either one JSON string holding '|'-separated tokens or one bare token. The loop repeats
        /// while JsonUtil.GetChar finds a '|' after it. Any failure returns false with
        /// context.error set, and the bits already parsed stay in place.
        /// </summary>
        public bool Parse(BrisaTec.Util.Json.ReadContext context)
        {
            Dictionary<string, BrisaTec.Util.Reflection.ExFieldInfo> enumInfo = BrisaTec.Util.Reflection.GetFieldInfo(typeof(Trigger));
            
            this.value = 0;
            do
            {
                // check for a match on the enumerated value.
                string strVal = BrisaTec.Util.JsonUtil.GetString(context);
                // A null string with an error already on the context ends parsing; without an
                // error, the value is read as a bare token instead.
                if (strVal == null)
                {
                    if (context.error != null)
                    {
                        return false;
                    }

                    string tok = BrisaTec.Util.JsonUtil.GetToken(context);
                    if (tok == null)
                    {
                        context.error = "Expected TriggerFlag value  " + JsonUtil.GetErrorLine(context) + ".";
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (!parseTriggerFlag(context, enumInfo, tok))
                        return false;
                }
                else
                {
                    int cur = 0; // begin at the start of the string
                    string tok = BrisaTec.Util.JsonUtil.GetToken(strVal, ref cur);
                    while(tok!=null)
                    {
                        if (!parseTriggerFlag(context, enumInfo, tok))
                            return false;

                        // After each token inside the string, only whitespace and then either the
                        // end of the string or a '|' may follow; anything else is an error.
                        BrisaTec.Util.JsonUtil.SkipWhitespace(strVal, ref cur);
                        if (cur >= strVal.Length)
                        {
                            break;
                        }
                        else if (strVal[cur] != '|')
                        {
                            context.error = "Expected '|' in TriggerFlags " + JsonUtil.GetErrorLine(context) + ".";
                            XDebug.LogWarning(context.error);
                            return false;
                        }
                        else // skip the '|' delimiter and continue
                        {
                            ++cur;
                        }

                        tok = BrisaTec.Util.JsonUtil.GetToken(strVal, ref cur);
                    }
                }
            }
            while (BrisaTec.Util.JsonUtil.GetChar(context, '|'));
            return true;
        }
    }

}
