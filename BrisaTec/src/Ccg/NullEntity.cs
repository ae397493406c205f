/*
 * Provides one shared do-nothing IEntity whose members return the invalid ids, -1 indexes, nulls
 * or None values, so callers can pass a placeholder in place of null.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class NullEntity : IEntity
    {
        // singleton instance
        public static IEntity Instance = new NullEntity();

        /// <summary>
        /// The private constructor stops outside code from creating NullEntity objects, which
        /// leaves Instance as the shared one.
        /// </summary>
        private NullEntity() { }

        //
        // IEntity implementation

        public IID Iid { get { return IID.Invalid; } }
        public string Desc { get { return "NullEntity"; } }
        public int PlayerIdx { get { return -1; } }

        public bool HasCard { get { return false; } }
        public BaseCard Card { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return null; } }

        public int Lane { get { return -1; } }
        /// <summary>
        /// Returns a new empty SAbilities on every read, not a shared one.
        /// </summary>
        public SAbilities Abilities { get { return new SAbilities(); } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.None; } }
        public ActionTarget BuildActionTarget() { return ActionTarget.None; }

        public MonoBehaviour ToMonoBehaviour() { return null; }
        public Transform Transform { get { return null; } }
    }
}
