/*
 * Base for stored parameter values, each created with its dirty flag set.
 */
namespace Caldavo {
    public abstract class MValue {
        public bool IsDirty = true;
    }
}
