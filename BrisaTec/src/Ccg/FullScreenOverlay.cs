/*
 * Runs a scene-wide overlay canvas that blurs and darkens the screen, fades scenes in and out, and
 * can catch pointer input. The visuals have two paths. The ForceBlur, ForceDarken and
 * ForceDarkenAlpha setters reapply state at once using the database darken time. SetBlurAndDarken,
 * FadeOutScene and FadeIn run coroutines that can wait, take their own fade time, and move the
 * canvas above the overlay camera. The coroutine paths share one handle,
 * setBlurAndDarkenCoroutine, which is passed to SafeStartSingleCoroutine. SetClickEnabled toggles
 * the Touchable graphic, and the pointer callbacks on this object are relayed as C# events.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [ScriptOrder(-200)]
    public class FullScreenOverlay : SceneSingleton<FullScreenOverlay>, IPointerClickHandler, IPointerUpHandler, IPointerDownHandler
    {
        // exposed
        public LerpToggleImage ScreenDarken;
        public LerpToggleBlur BlurAnimator;
        public TouchableGraphic Touchable;

        // internal
        private bool forceBlur;
        private bool forceDarken;
        /// <summary>
        /// Starts at 1, so turning on ForceDarken without setting an alpha darkens to full alpha.
        /// </summary>
        private float forceDarkenAlpha = 1;
        private Canvas canvas;
        /// <summary>
        /// Holds the canvas's worldCamera as it was in Awake, so setBlurAndDarken can restore it
        /// after routing the canvas to the overlay camera.
        /// </summary>
        private Camera canvasCamera;
        private bool isInitialized;
        private Coroutine setBlurAndDarkenCoroutine;

        //
        // events

        public event EventHandler OnPointerClickEvent;
        public event EventHandler OnPointerUpEvent;
        public event EventHandler OnPointerDownEvent;

        //
        // MonoBehaviour functions

        public override bool Awake()
        {
            // If the base singleton Awake declines, the canvas and camera are not cached and false
            // is passed on.
            if (!base.Awake())
                return false;

            canvas = GetComponent<Canvas>();
            canvasCamera = canvas.worldCamera;

            return true;
        }


        //
        // accessors

        public bool ForceBlur
        {
            get
            {
                return forceBlur;
            }
            set
            {
                // Each setter stores its value and then reapplies the whole blur and darken state,
                // so setting several in a row reapplies once per setter.
                forceBlur = value;
                updateBlurDarkenStatus();
            }
        }

        public bool ForceDarken
        {
            get
            {
                return forceDarken;
            }
            set
            {
                forceDarken = value;
                updateBlurDarkenStatus();
            }
        }

        public float ForceDarkenAlpha
        {
            get
            {
                return forceDarkenAlpha;
            }
            set
            {
                forceDarkenAlpha = value;
                updateBlurDarkenStatus();
            }
        }

        public bool IsClickEnabled
        {
            get { return Touchable.gameObject.activeSelf; }
        }

        //
        // private internal functions
        
        public void Init()
        {
            // The guard lets Init be called explicitly before Start without the work running a
            // second time.
            if (isInitialized)
                return;

            isInitialized = true;

            // disable touchable graphic
            if (XDebug.Verify(Touchable != null))
                Touchable.gameObject.SetActive(false);

            // disable but pre-set graphic
            if (ScreenDarken != null)
            {
                ScreenDarken.AlphaAffected = true;
                ScreenDarken.TransitionSec = GameDatabase.UiData.DarkenTime;

                // The darken image starts inactive, and updateBlurDarkenStatus and the fade
                // coroutines activate it when they need it.
                ScreenDarken.gameObject.SetActive(false);
            }

            // lerp the blur shader proportionally to the target DOF
            if (BlurAnimator != null)
                BlurAnimator.UseGameDatabaseValues = true;
        }

        public void Start()
        {
            Init();
        }

        //
        // functions

        private void getBlurDarkenStatus(out bool blur, out bool darken, out float darkenAlpha)
        {
            blur = forceBlur;
            darken = forceDarken;
            // Alpha is reported as 0 while darkening is off, so ForceDarkenAlpha only matters
            // while ForceDarken is true.
            darkenAlpha = forceDarken ? forceDarkenAlpha : 0;
        }

        private void updateBlurDarkenStatus()
        {
            // update the screen
            getBlurDarkenStatus(out var blur, out var darken, out var darkenAlpha);

            // blur animator
            if (BlurAnimator != null)
                BlurAnimator.IsOn = blur;
            
            // screen darken
            if (ScreenDarken != null)
            {
                if (darken)
                {
                    ScreenDarken.AlphaAffected = true;
                    ScreenDarken.TransitionSec = GameDatabase.UiData.DarkenTime;

                    // move the endpoints to the requested alpha
                    float prevAlphaOn = ScreenDarken.AlphaOn;
                    // The on endpoint moves to the requested alpha, and
                    // AdjustConversionAfterEndpointChange receives the old range 0..prevAlphaOn
                    // and the new range 0..darkenAlpha; for example, 0..1 becomes 0..0.5.
                    ScreenDarken.AlphaOff = 0;
                    ScreenDarken.AlphaOn = darkenAlpha;
                    ScreenDarken.AdjustConversionAfterEndpointChange(0, prevAlphaOn, 0, ScreenDarken.AlphaOn);
                }

                // The image is activated even when darkening turns off, so the fade-out can play;
                // the completion callback deactivates it only when darken is false.
                ScreenDarken.gameObject.SetActive(true);    // enable ASAP
                // Clearing first keeps an earlier completion handler from firing for this lerp,
                // and the new handler clears itself once it runs.
                ScreenDarken.ClearOnLerpComplete();
                ScreenDarken.SetIsOnWithComplete(darken, (s, a) =>
                {
                    // clean up event
                    ScreenDarken.ClearOnLerpComplete();

                    if (!darken)    // disable at end
                        ScreenDarken.gameObject.SetActive(false);
                });
            }
        }

        public void onClick()
        {
            OnPointerClickEvent?.Invoke(this, System.EventArgs.Empty);
        }

        public static void SetClickEnabled(bool enableClick)
        {
            // With no overlay instance in the scene, the call does nothing.
            if (Instance != null)
                if (XDebug.Verify(Instance.Touchable != null))
                    Instance.Touchable.gameObject.SetActive(enableClick);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            onClick();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            OnPointerUpEvent?.Invoke(this, System.EventArgs.Empty);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            OnPointerDownEvent?.Invoke(this, System.EventArgs.Empty);
        }

        public void Click()
        {
            // invoke click event
            onClick();
        }

        IEnumerator setBlurAndDarken(float delay, float fadeTime, bool blur, bool darken, float darkenAlpha, bool aboveOverlay)
        {
            // wait a moment if delay specified
            if (delay > 0)
                yield return new WaitForSeconds(delay);

            // set which camera renders this Canvas (NOTE: it may be null)
            if (XDebug.Verify(canvas != null))
            {
                // With aboveOverlay set, the canvas goes to the AboveOverlay layer, the overlay
                // camera, and the AboveOverlay sorting layer at order 10000. Without it, the UI
                // layer, the camera captured in Awake, and the FullScreenOverlay sorting layer at
                // order 0 are restored.
                canvas.gameObject.layer = aboveOverlay ? Layers.AboveOverlay : Layers.UI;

                // determine the correct camera
                canvas.worldCamera = aboveOverlay ? OverlayCamera.Instance.Camera : canvasCamera;

                // disable sorting layer rendering to unblock particle rendering
                canvas.sortingLayerID = aboveOverlay ? SortingLayers.AboveOverlay : SortingLayers.FullScreenOverlay;
                canvas.sortingOrder = aboveOverlay ? 10000 : 0; // must set this to explicit SortingOrder
            }

            // blur animator
            if (BlurAnimator != null)
                BlurAnimator.IsOn = blur;

            // screen darken
            if (ScreenDarken != null)
            {
                if (darken)
                {
                    ScreenDarken.AlphaAffected = true;
                    // Unlike the Force setters, this path uses the caller's fadeTime and not the
                    // database darken time.
                    ScreenDarken.TransitionSec = fadeTime;

                    // move the endpoints to the requested alpha
                    float prevAlphaOn = ScreenDarken.AlphaOn;
                    ScreenDarken.AlphaOff = 0;
                    ScreenDarken.AlphaOn = darkenAlpha;
                    ScreenDarken.AdjustConversionAfterEndpointChange(0, prevAlphaOn, 0, ScreenDarken.AlphaOn);
                }

                ScreenDarken.gameObject.SetActive(true);    // enable ASAP

                // determine event to invoke when darken completes
                ScreenDarken.ClearOnLerpComplete();
                ScreenDarken.SetIsOnWithComplete(darken, (s, a) =>
                {
                    // clean up event
                    ScreenDarken.ClearOnLerpComplete();

                    if (!darken)    // disable at end
                        ScreenDarken.gameObject.SetActive(false);
                });
            }
        }

        public void SetBlurAndDarken(float delay, float fadeTime, bool blur, bool darken, float darkenAlpha, bool aboveOverlay = false)
        {
            // Shares setBlurAndDarkenCoroutine with FadeIn, so both paths go through the same
            // single-coroutine handle.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref setBlurAndDarkenCoroutine, setBlurAndDarken(delay, fadeTime, blur, darken, darkenAlpha, aboveOverlay));
        }

        public bool IsFadedOut()
        {
            // Counts as faded out only when the darken image is active in the hierarchy, switched
            // on and done lerping, so a fade still in progress returns false.
            return ScreenDarken != null
                && ScreenDarken.gameObject.activeInHierarchy
                && ScreenDarken.IsOn
                && ScreenDarken.IsLerpComplete;
        }

        public void FadeOutScene(Action action)
        {
            var delay = 0f;
            // If the screen is already faded out, delay stays 0. Otherwise a full blur-and-black
            // fade starts above the overlay, and the action waits SceneFadeOutTime.
            if (!IsFadedOut())
            {
                SetBlurAndDarken(0, GameDatabase.UiData.SceneFadeOutTime, true, true, 1, true);
                delay = GameDatabase.UiData.SceneFadeOutTime;
            }

            if (action!=null) 
                MonoBehaviourUtil.DoAfterDelay(this,delay, action);
        }

        public void FadeInScene()
        {
            // Fades from alpha 1 to 0 above the overlay after the database delay, which reverses
            // FadeOutScene.
            FadeIn(GameDatabase.UiData.SceneFadeInDelay, GameDatabase.UiData.SceneFadeInTime, 1, 0, true);
        }

        public void FadeIn(float delay, float darkenTime, float initialDarkenAlpha, float endDarkenAlpha, bool aboveOverlay)
        {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref setBlurAndDarkenCoroutine, fadeIn(delay, darkenTime, initialDarkenAlpha, endDarkenAlpha, aboveOverlay));
        }

        /// <summary>
        /// Reuses the toggle inverted: AlphaOn is the starting alpha and AlphaOff the end, so
        /// switching it off lerps from, say, 1 down to 0. When the two alphas are equal, only the
        /// sorting layer changes and the darken image is left as it is.
        /// </summary>
        public IEnumerator fadeIn(float delay, float darkenTime, float initialDarkenAlpha, float endDarkenAlpha, bool aboveOverlay)
        {
            // always do this, since particles are drawn in the wrong sorting layer we need to use AboveOverlay after the overlay fades out
            if (XDebug.Verify(canvas != null))
                canvas.sortingLayerID = aboveOverlay ?  SortingLayers.AboveOverlay : SortingLayers.FullScreenOverlay;  // sorting order always 0

            // screen darken
            if (ScreenDarken != null && initialDarkenAlpha != endDarkenAlpha)
            {
                ScreenDarken.gameObject.SetActive(true);    // enable ASAP
                this.ScreenDarken.AlphaOn = initialDarkenAlpha;
                this.ScreenDarken.AlphaOff = endDarkenAlpha;
                // The image is snapped before any waiting, so the screen holds at
                // initialDarkenAlpha for the whole delay.
                this.ScreenDarken.SnapTo(1);

                if (delay > 0)
                    yield return new WaitForSeconds(delay);

                ScreenDarken.TransitionSec = darkenTime;

                // determine event to invoke when darken completes
                ScreenDarken.ClearOnLerpComplete();
                ScreenDarken.SetIsOnWithComplete(false, (s, a) =>
                {
                    // clean up event
                    ScreenDarken.ClearOnLerpComplete();
                    ScreenDarken.gameObject.SetActive(false); //always disable at end of fadeIn as we animate towards off
                });
            }
        }
    }
}
