/*
 * Moves and resizes a UI element toward a target's on-screen position over a set time, then snaps
 * to the end state, runs a callback and removes itself. The static Animate entry point ends any
 * animation still running on the element, adds a new instance and initializes it with start and
 * target values captured at that moment. Update interpolates position and size each frame until
 * the duration has passed, and Cleanup does the final snap and teardown.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AnimateTowardsCanvasTarget : MonoBehaviour 
    {
        private bool IsInitialized;
        /// <summary>
        /// Set by Cleanup so an instance whose Destroy is still pending neither updates nor gets
        /// cleaned up a second time.
        /// </summary>
        private bool IsScheduledForDestroy;

        private RectTransform ToAnimateRectTransform;
        private Vector2 TargetSize;
        private float Duration;

        private Vector2 StartSize;
        private Vector2 StartAnchor;
        private Vector2 TargetAnchor;
        private System.Action Callback;

        private float StartTime;

        public static void Animate(GameObject toAnimate, RectTransform target, Vector2 targetSize, float duration, System.Action callback)
        {
            AnimateTowardsCanvasTarget[] otherAnimations = toAnimate.GetComponents<AnimateTowardsCanvasTarget>();
            if (otherAnimations != null)
            {
                // Each unfinished animation is ended at once, so its callback fires and the
                // element jumps to that animation's end state before the new one captures its
                // start values.
                foreach (AnimateTowardsCanvasTarget otherAnimation in otherAnimations)
                {
                    if (!otherAnimation.IsScheduledForDestroy) 
                    {
                        otherAnimation.Cleanup();
                    }
                }
            }

            RectTransform toAnimateTransform = toAnimate.GetComponent<RectTransform>();
            if( XDebug.Verify( toAnimateTransform != null ) )
            {
                AnimateTowardsCanvasTarget anim = toAnimate.AddComponent<AnimateTowardsCanvasTarget>();
                anim.Initialize(toAnimate, toAnimateTransform, target, targetSize, duration, callback); 
            }
        }

        private void Initialize(GameObject toAnimate, RectTransform toAnimateRectTransform, RectTransform target, Vector2 targetSize, float duration, System.Action callback) 
        {
            if( !IsInitialized ) 
            {
                ToAnimateRectTransform = toAnimateRectTransform;
                TargetSize = targetSize;
                Duration = duration;
                Callback = callback;
                StartTime = Time.time;
                StartSize = ToAnimateRectTransform.sizeDelta;
                StartAnchor = ToAnimateRectTransform.anchoredPosition;
                // The target's position is converted only once, so later movement of the target is
                // not followed.
                TargetAnchor = WorldPointToLocalRectPoint(ToAnimateRectTransform, target.position, Camera.main);
                IsInitialized = true;
            }
        }

        private void Update()
        {
            if( !IsScheduledForDestroy )
            {
                float currentTime = Time.time;
                // progress is not clamped here, but Vector2.Lerp clamps it to 0..1; with duration
                // 0.5 and 0.25 s elapsed it is 0.5, halfway from start to target.
                float progress = (currentTime - StartTime) / Duration;
                ToAnimateRectTransform.anchoredPosition = Vector2.Lerp(StartAnchor, TargetAnchor, progress);
                ToAnimateRectTransform.sizeDelta = Vector2.Lerp(StartSize, TargetSize, progress);

                // Once the duration has passed, Cleanup sets the exact final values, since the
                // last lerp step can fall short of them.
                if (currentTime > StartTime + Duration) 
                {
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// The callback runs before Destroy, and Destroy takes effect only at the end of the frame,
        /// so the component still exists while the callback runs.
        /// </summary>
        private void Cleanup()
        {
            ToAnimateRectTransform.anchoredPosition = TargetAnchor;
            ToAnimateRectTransform.sizeDelta = TargetSize;
            IsScheduledForDestroy = true;
            if( Callback != null )
            {
                Callback.Invoke();
            }
            Destroy(this);
            IsScheduledForDestroy = true;
        }

        /// <summary>
        /// Projects the world point to the screen with the camera, then back into the local space
        /// of the rect's parent. Returns zero when the rect has no RectTransform parent or the
        /// screen point cannot be mapped.
        /// </summary>
        private static Vector2 WorldPointToLocalRectPoint(RectTransform rect, Vector3 worldPoint, Camera camera)
        {
            Vector2 localPoint = Vector2.zero;
            RectTransform rectParent = rect.parent as RectTransform;
            if( XDebug.Verify(rectParent != null))
            { 
                Vector3 screenPoint = camera.WorldToScreenPoint(worldPoint);
                if( XDebug.Verify(RectTransformUtility.ScreenPointToLocalPointInRectangle(rectParent, screenPoint, camera, out localPoint)) )
                {
                }
            }
            return localPoint;
        }
    }
}
