/*
 * Shared start logic for effects that drive an Animator parameter on the effect's source or target
 * entity. Awake hashes the parameter name once, and OnStartFx finds the Animator. Subclasses call
 * the base OnStartFx first, then use animator and animatorParamHash, skipping their work when
 * animator is null.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    public abstract class AnimatorParamBaseFx : FxNode
    {
        public enum AnimatorEntity
        {
            Source = 0,
            Target = 1
        }

        public string AnimatorParam;
        public AnimatorEntity Entity;

        protected UnityEngine.Animator animator;
        protected int animatorParamHash;

        protected override void OnStartFx()
        {
            FxEntity fxEntity = null;
            switch (Entity)
            {
                case AnimatorEntity.Source:
                    fxEntity = FxRoot.FxParams.Source;
                    break;
                case AnimatorEntity.Target:
                    fxEntity = FxRoot.FxParams.Target;
                    break;
                default:
                    XDebug.LogWarning("Unhandled entity: {0}", Entity);
                    break;
            }

            if (fxEntity != null)
            {
                UnityEngine.GameObject fxEntityObject = fxEntity.GameObject;
                if (fxEntityObject != null)
                {
                    PathObject pathObject = fxEntityObject.GetComponent<PathObject>();
                    if (pathObject != null)
                    {
                        // When the entity object carries a PathObject, the Animator is searched
                        // under its PathTargetTransform instead of under the entity object itself.
                        fxEntityObject = pathObject.PathTargetTransform.gameObject;
                    }

                    // now get the animator component so we can set on the param
                    animator = fxEntityObject.GetComponentInChildren<UnityEngine.Animator>();
                    if (animator == null)
                    {
                        XDebug.LogWarning("FxEntity: {0} failed to find animator", fxEntity);
                    }
                }
                else
                {
                    XDebug.LogWarning("FxEntity {0} has no gameObject", fxEntity);
                }
            }
            else
            {
                XDebug.LogWarning("Failed to find fx entity from {0}", Entity);
            }
        }

        public void Awake()
        {
            // The hash is computed only here, so changing AnimatorParam after Awake does not
            // change which parameter the hash-based calls address.
            animatorParamHash = UnityEngine.Animator.StringToHash(AnimatorParam);
        }
    }
}
