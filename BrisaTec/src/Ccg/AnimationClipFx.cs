/*
 * Plays an AnimationClip on a legacy Animation component when the effect starts. When the effect
 * ends, it cross-fades to an idle clip or stops the clip. OnStartFx picks the component from
 * AnimationTarget: it searches under the source or target entity's object, takes the
 * AnimationInPrefab field, or reads this object. The component is kept in referenceAnimation so
 * that OnStopFx acts on the same one that was played.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AnimationClipFx : FxNode
    {
        public enum AnimationTargetType
        {
            FxSource = 0,
            FxTarget,
            AnimationInPrefab,
            AnimationInThisObject
        }

        public AnimationClip AnimationClip;
        public AnimationClip IdleClip;
        public float CrossFadeToIdleOnStopTime;
        public AnimationTargetType AnimationTarget = AnimationTargetType.AnimationInThisObject;

        // used when AnimationTarget == AnimationTargetType.AnimationInPrefab
        public Animation AnimationInPrefab;
        public int AnimationLayer = 0;                              // The animation layer
        public float AnimationSpeed = 1;                            // Speed for the animation clip blend
        public float IdleSpeed = 1;                                 // Speed for the idle clip blend

        // animation reference
        private Animation referenceAnimation = null;

        protected override bool OnInitializeNode()
        {
            if (AnimationClip != null)
            { 
                // The clip length in seconds becomes the node's intrinsic duration; with no clip
                // it is left unchanged.
                IntrinsicDuration = AnimationClip.length;
            }

            return true;
        }

        protected override void OnStartFx()
        {
            // The source and target branches search only when the entity has a GameObject, and
            // GetComponentInChildren also finds an Animation on that object itself.
            if (AnimationTarget == AnimationTargetType.FxSource && FxRoot.FxParams.Source.GameObject != null)
            {
                referenceAnimation = FxRoot.FxParams.Source.GameObject.GetComponentInChildren<Animation>();
            }
            else if (AnimationTarget == AnimationTargetType.FxTarget && FxRoot.FxParams.Target.GameObject != null)
            {
                referenceAnimation = FxRoot.FxParams.Target.GameObject.GetComponentInChildren<Animation>();
            }
            else if (AnimationTarget == AnimationTargetType.AnimationInPrefab)
            {
                referenceAnimation = AnimationInPrefab;
                if (referenceAnimation == null)
                {
                    XDebug.LogWarning("Fx {0} - {1}: Animation component in prefab is missing!", FxRoot.name, name);
                }
            }
            else if (AnimationTarget == AnimationTargetType.AnimationInThisObject)
            {
                referenceAnimation = GetComponent<Animation>();
                if (referenceAnimation == null)
                {
                    XDebug.LogWarning("Fx {0} - {1}: Animation component in this object is missing!", FxRoot.name, name);
                }
            }

            // play the animation clip
            if (referenceAnimation != null && AnimationClip != null)
            {
                // AddClip registers the clip under its own name, so the indexer and Play below can
                // refer to it by that name.
                referenceAnimation.AddClip(AnimationClip, AnimationClip.name);
                AnimationState state = referenceAnimation[AnimationClip.name];
                state.layer = AnimationLayer;
                // A zero or negative speed falls back to 1, e.g. AnimationSpeed -0.5 plays at
                // normal speed.
                state.speed = AnimationSpeed > 0 ? AnimationSpeed : 1;

                referenceAnimation.Play(AnimationClip.name);
            }
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (referenceAnimation != null)
            {
                // An idle clip takes priority: it gets the same layer and is cross-faded in over
                // CrossFadeToIdleOnStopTime seconds instead of the main clip being stopped.
                if (IdleClip != null) // cross fade to idle clip
                {
                    referenceAnimation.AddClip(IdleClip, IdleClip.name);
                    AnimationState state = referenceAnimation[IdleClip.name];
                    state.layer = AnimationLayer;
                    state.speed = IdleSpeed > 0 ? IdleSpeed : 1;

                    referenceAnimation.CrossFade(IdleClip.name, CrossFadeToIdleOnStopTime);
                }
                else if (AnimationClip != null) // stop animation clip
                {
                    referenceAnimation.Stop(AnimationClip.name);
                }
            }

            // The stop always finishes at once, with or without hardStop.
            return true;
        }
    }
}
