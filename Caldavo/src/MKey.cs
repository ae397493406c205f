/*
 * A dictionary key that is either an int hash or a uint id, with equality and ordering that keep
 * the two kinds apart.
 */
namespace Caldavo {
    internal class MKey : System.IComparable {
        public bool IsHash;
        public int Hash;
        public uint Id;
        public MKey(int hash) {
            IsHash = true;
            Hash = hash;
            Id = 0;
        }
        public MKey(uint id) {
            IsHash = false;
            Hash = 0;
            Id = id;
        }
        public override bool Equals(object obj) {
            if (!(obj is MKey)) {
                return false;
            }
            // Two keys are equal only when both kind and number match, so hash 7 and id 7 differ.
            return this.CompareTo(obj) == 0;
        }
        public override int GetHashCode() {
            if (this.IsHash) {
                return this.Hash.GetHashCode();
            } else {
                return this.Id.GetHashCode();
            }
        }
        public int CompareTo(object o) {
            MKey k = (MKey)o;
            int cmp = k == null ? -1 : 0;
            if (cmp == 0) {
                // Hash keys order before id keys. Within a kind the operands are swapped, so
                // larger numbers come first: id 5 sorts before id 3.
                cmp = (k.IsHash ? 1 : 0) - (this.IsHash ? 1 : 0);
                if (cmp == 0) {
                    if (this.IsHash) {
                        cmp = k.Hash.CompareTo(this.Hash);
                    } else {
                        cmp = k.Id.CompareTo(this.Id);
                    }
                }
            }
            return cmp;
        }
    }
}
