/*
 * Wraps one ability parameter as its source text plus optional evaluators for a number and for a
 * string. It can be built by parsing text, from a long, or from an existing numeric evaluator. The
 * Evaluate methods run these evaluators against an activation context, and fall back to zero or to
 * the raw text when no evaluator exists. Equality and hashing look only at the text, so two values
 * with the same text are equal even when their evaluators differ.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public struct AbilityValue : IEquatable<AbilityValue>
    {
        public IEval<long> EvalLong;
        public IEval<string> EvalString;
        [OmitIfDefault]
        public string String;

        public AbilityValue(string value)
        {
            String = value;
            EvalLong = null;
            EvalString = null;

            string error;
            IEval val;
            // Each interface keeps only a matching result. A parsed expression that yields neither
            // a long nor a string leaves both evaluators null.
            if (EvalParser.TryParse(value, out val, out error))
            {
                EvalLong = val as IEval<long>;
                EvalString = val as IEval<string>;
            }
            else if (!EvalParser.TryParseLongConstant(value, out EvalLong) && EvalParser.IsEvalPrefix(value))
            {
                // not a constant and an attempted Eval failed to parse
                XDebug.LogWarning("Failed to parse eval: {0} error: {1}", value, error);
            }
        }

        public AbilityValue(long value)
        {
            String = value.ToString();
            EvalLong = new EvalConstant<long>(value);
            EvalString = new EvalConstant<string>(String);
        }

        public AbilityValue(IEval<long> value)
        {
            EvalConstant<long> constant = value as EvalConstant<long>;
            if (constant != null)
            {
                // A constant is read with a default context, so that 7 gives the text "7" instead
                // of the evaluator's ToString.
                SActivationContext zeroContext = new SActivationContext();
                this.String = constant.Evaluate(ref zeroContext).ToString();
            }
            else
            {
                this.String = value.ToString();
            }
            EvalLong = value;
            // EvalString is fixed to the text built above, so for a non-constant evaluator
            // EvaluateString returns that ToString text rather than a computed result.
            EvalString = new EvalConstant<string>(String);
        }

        public int EvaluateInteger(ref SActivationContext context)
        {
            // Narrowing cast: a long outside the int range wraps instead of failing.
            return (int)EvaluateLong(ref context);
        }

        public long EvaluateLong(ref SActivationContext context)
        {
            if (null == EvalLong)
                return 0;
            return EvalLong.Evaluate(ref context);
        }

        public string EvaluateString(ref SActivationContext context)
        {
            if (null == EvalString)
                return String;
            return EvalString.Evaluate(ref context);
        }

        public GUID EvaluateGuid(ref SActivationContext context)
        {
            // The signed result is reinterpreted as unsigned, so -1 becomes 0xFFFFFFFFFFFFFFFF.
            return new GUID((ulong)EvaluateLong(ref context));
        }

        public static bool operator ==(AbilityValue a, AbilityValue b)
        {
            return a.String == b.String;
        }

        public bool IsConstant
        {
            get
            {
                // A missing evaluator counts as constant, so a value with neither evaluator
                // reports true.
                bool longIsOk = EvalLong == null || EvalLong is EvalConstant<long>;
                bool stringIsOk = EvalString == null || EvalString is EvalConstant<string>;
                return longIsOk && stringIsOk;
            }
        }

        public static bool operator !=(AbilityValue a, AbilityValue b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is AbilityValue && Equals((AbilityValue)other);
        }

        public bool Equals(AbilityValue other)
        {
            return String == other.String;
        }

        public override int GetHashCode()
        {
            return String == null ? 0 : String.GetHashCode();
        }

        /// <summary>
        /// Returns the incoming crc unchanged, so this value contributes nothing to a running
        /// checksum.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            return crc;
        }

        public override string ToString()
        {
            return String;
        }
    }
}
