/*
 * Holds an array of int effect values together with a CRC32 checksum over them. Callers can fold
 * that checksum into a larger running checksum without reading the values again. The crc is
 * recomputed wherever values are assigned: in the constructor, in Parse, and in
 * OnAfterJsonDeserialize after reflective deserialization. Values are read through the indexer or
 * through GetValues, which returns a copy. Print writes a trace of the checksum chain.
 */
using System.Text;
using UnityEngine;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg {
// =================================================================================================================

/// <summary>Cached / Serialized effect values.</summary>
public struct ECache : IJsonSerializeReceiver, IJsonCustomSerialize {

    /// <summary>
    /// This is the only serialized field. The crc is derived from it.
    /// </summary>
    [SerializeToJson]
    private int[] values;

    /// <summary>
    /// The CRC of the values in order, or 0 when values is null.
    /// </summary>
    private uint crc;

    // ================================================================================
    // constructor

    public ECache(int[] values) {
        // A null input leaves values null and crc at 0, the same as default(ECache).
        this.values = null;
        this.crc = 0;

        if (values != null) {
            // Copying the input means later changes by the caller cannot make the stored crc
            // disagree with the values.
            this.values = new int[values.Length];
            for (int i = 0; i < values.Length; ++i) {
                this.values[i] = values[i];
            }

            this.crc = this.computeCRC();
        }
    }

    // ================================================================================
    // query values

    public int this[int index] {
        get {
            // A null array or an out-of-range index fails the verify and yields 0.
            if (!XDebug.Verify(this.values != null && index >= 0 && index < this.values.Length)) {
                return default;
            }

            return this.values[index];
        }
    }

    public int[] GetValues() {
        if (!XDebug.Verify(this.values != null)) {
            return default;
        }

        // Returning a copy keeps callers from changing the cached values behind the crc.
        int[] result = new int[this.values.Length];
        for (int i = 0; i < this.values.Length; ++i) {
            result[i] = this.values[i];
        }

        return result;
    }

    public bool Equals(ECache other) {
        if (this.values != null) {
            if (other.values == null)
                return false;

            if (this.values == other.values)
                return true;

            // Arrays of different lengths count as unequal, and the verify flags the case.
            if (!XDebug.Verify(this.values.Length == other.values.Length))
                return false;

            for (int i = 0; i < this.values.Length; ++i) {
                if (this.values[i] != other.values[i]) {
                    return false;
                }
            }

            return true;
        } else {
            // Two null arrays are equal.
            return other.values == null;
        }
    }

    // ================================================================================
    // checksum

    public uint Checksum(uint crc) {
        // Folds the stored crc into the caller's running value without recomputing it.
        return CRC32.Add(this.crc, crc);
    }

    public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags) {
        if ((checksumFlags & ChecksumFlags.ForceRecalculate) == 0) {
            // The stored crc is printed in decimal. The verify checks that it still matches the
            // values.
            strb.AppendFormat("effectCache: {0} [{1:x}]\n", this.crc, cur = CRC32.Add(this.crc, cur));

            XDebug.Verify(this.crc == this.computeCRC());
        } else {
            // NOTE: need to recompute crc for serialized data
            if (XDebug.Verify(this.values != null)) {
                // Starting at 0 mirrors computeCRC, so after the loop crcValues should equal the
                // stored crc.
                uint crcValues = 0;
                for (int i = 0; i < this.values.Length; ++i) {
                    strb.AppendFormat("effectCache[{0}]: {1} [{2:x}]\n", i, this.values[i], crcValues = CRC32.Add(this.values[i], crcValues));
                }

                XDebug.Verify(crcValues == this.crc);
                // Both branches return the running checksum extended by this cache's crc, so the
                // caller can pass it to the next entry.
                strb.AppendFormat("effectCache: {0:x} [{1:x}]\n", crcValues, cur = CRC32.Add(crcValues, cur));
            }
        }

        return cur;
    }

    // ================================================================================
    // json serialization

    public void OnBeforeJsonSerialize(OptionFlags flags) { }
    public void OnAfterJsonDeserialize(OptionFlags flags) {
        // Reflective deserialization fills values but not crc, so crc has to be rebuilt here.
        this.crc = this.computeCRC();
    }

    private uint computeCRC() {
        uint crc = 0;
        if (this.values != null) {
            foreach (int value in this.values) {
                crc = CRC32.Add(value, crc);
            }
        }

        return crc;
    }

    public bool Write(WriteContext context) {
        return Json.WriteList(context, this.values, typeof(int));
    }

    public bool Parse(ReadContext context) {
        object o;
        if (!Json.ParseArray(context, typeof(int[]), out o)) {
            return false;
        }

        this.values = o as int[];
        // A JSON null is accepted and leaves values null, but a non-null result that is not an
        // int[] is rejected.
        if (this.values == null && o != null) {
            XDebug.LogWarning($"Failed to cast {o} as int[]");
            return false;
        }

        this.crc = this.computeCRC();
        return true;
    }
}

} // namespace BrisaTec.Ccg
