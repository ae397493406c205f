/*
 * Stores a set of CardEffectFlag values as bits in a 64-bit BitSet64, using each flag's integer
 * value as its bit index. Constructors and the implicit conversion set bits, and the bitwise
 * operators each build a new set from the combined bits. Equality and hashing compare only the
 * bits. JSON reading and writing and ToString all go through BitSetCustomJsonSerializer, typed on
 * CardEffectFlag.
 */
using System;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg {

public struct CardEffectFlagSet
    : IJsonCustomSerialize
    , IEquatable<CardEffectFlagSet> {

    // For variable-length bit arrays use BitSet.
    // Preferably keep flag enum values less than 64 as this is a nice 64-bit long integer.
    public const int Bits = 64;

     /// <summary>
     /// Has no bits set, the same as default(CardEffectFlagSet).
     /// </summary>
     public static CardEffectFlagSet None = default(CardEffectFlagSet);

    // ================================================================================
    // de/serialization

    public bool Parse(ReadContext context) {

        // we're storing the bits to json strings instead of raw uints to avoid
        // enum type conversion issues between different enum types with the same
        // basic storage
        return BitSetCustomJsonSerializer.Parse<CardEffectFlag>(ref this.bits, context);
    }

    public bool Write(WriteContext context) {

        return BitSetCustomJsonSerializer.Write<CardEffectFlag>(this.bits, context);
    }

    // ================================================================================
    // construct & cast

    public CardEffectFlagSet(params CardEffectFlag[] events) {
        // A struct constructor must assign every field, and starting empty means only the listed
        // flags end up set. For example, flags with values 0 and 2 set bits 0 and 2. A repeated
        // flag sets the same bit again, and an empty argument list gives an empty set.
        this.bits = default(BitSet64);
        for (int i = 0; i < events.Length; ++i) {
            this.bits.Set(Convert.ToInt32(events[i]));
        }
    }

    /// <summary>
    /// Lets a single flag stand where a set is expected, as in set | flag.
    /// </summary>
    public static implicit operator CardEffectFlagSet(CardEffectFlag flag) {
        return new CardEffectFlagSet(flag);
    }

    /// <summary>
    /// Wraps an already built bit set, so the operators can return their results without converting
    /// through flags.
    /// </summary>
    private CardEffectFlagSet(BitSet64 bits) {
        this.bits = bits;
    }

    // ================================================================================
    // properties

    public bool HasAnyFlags => this.bits.HasBits;
    /// <summary>
    /// Counts the values declared by the enum through reflection, not the bits set in this
    /// instance, so it is the same for every set.
    /// </summary>
    public int TotalFlags => Enum.GetValues(typeof(CardEffectFlag)).Length;

    // ================================================================================
    // operators

    public bool HasFlags(params CardEffectFlag[] flags) {
        // Stops at the first flag that is not set. An empty argument list is never rejected and
        // returns true.
        for (int i = 0; i < flags.Length; ++i) {
            if (!this.bits.IsSet(Convert.ToInt32(flags[i]))) {
                return false;
            }
        }

        return true;
    }

    public static CardEffectFlagSet operator &(CardEffectFlagSet a, CardEffectFlagSet b) {
        return new CardEffectFlagSet(a.bits & b.bits);
    }

    public static CardEffectFlagSet operator |(CardEffectFlagSet a, CardEffectFlagSet b) {
        return new CardEffectFlagSet(a.bits | b.bits);
    }

    public static CardEffectFlagSet operator ^(CardEffectFlagSet a, CardEffectFlagSet b) {
        return new CardEffectFlagSet(a.bits ^ b.bits);
    }

    /// <summary>
    /// Complements the bit storage as BitSet64 defines it, so the result can hold bits that match
    /// no declared flag.
    /// </summary>
    public static CardEffectFlagSet operator ~(CardEffectFlagSet a) {
        return new CardEffectFlagSet(~a.bits);
    }

    public static bool operator ==(CardEffectFlagSet a, CardEffectFlagSet b) {
        return a.bits == b.bits;
    }

    public static bool operator !=(CardEffectFlagSet a, CardEffectFlagSet b) {
        return a.bits != b.bits;
    }

    public override bool Equals(object obj) {
        return obj is CardEffectFlagSet && this.Equals((CardEffectFlagSet) obj);
    }

    public bool Equals(CardEffectFlagSet other) {
        return this.bits.Equals(other.bits);
    }

    public override int GetHashCode() {
        return this.bits.GetHashCode();
    }

    public override string ToString() {
        return BitSetCustomJsonSerializer.ToString<CardEffectFlag>(this.bits);
    }

    private BitSet64 bits;
}

} // BrisaTec.Ccg
