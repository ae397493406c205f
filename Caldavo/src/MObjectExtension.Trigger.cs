/*
 * Extension methods let an MObject be triggered under a parent transform, at a world position, or
 * in 2D, each forwarding to MCoreLogic.
 */
using UnityEngine;

namespace Caldavo
{
    public static partial class MObjectExtension
    {
        /// <summary>
        /// A null object yields a null Instance without reaching MCoreLogic, so callers should
        /// check the result.
        /// </summary>
        public static Instance Trigger(this MObject obj, Transform parent, MInstanceParameters parameters) => obj == null ? null : MCoreLogic.Trigger(obj, parent, parameters);
        public static Instance Trigger(this MObject obj, Vector3 position, MInstanceParameters parameters) => obj == null ? null : MCoreLogic.Trigger(obj, position, parameters);
        public static Instance Trigger2D(this MObject obj, MInstanceParameters parameters) => obj == null ? null : MCoreLogic.Trigger2D(obj, parameters);
    }
}
