/*
 * Base for UI panels that shows, hides, fades and moves a RectTransform by driving sibling
 * components. Visibility and fades go through an optional XPanelFade, movement goes through an
 * XPanelMove added on first use, and alpha and interactability go through a CanvasGroup. Those
 * components read and write Alpha and AnchoredPosition here and call back OnFadeBegin, OnFadeEnd,
 * OnMoveBegin and OnMoveEnd, so subclasses hook into animations by overriding these virtual
 * callbacks. Without an XPanelFade, Show and Hide only switch the GameObject's active state.
 * Static helpers convert between world positions and canvas-centred positions and rebind button
 * click handlers.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System;
using UnityEngine.Events;

namespace BrisaTec.Util
{
    [RequireComponent(typeof(RectTransform))]
    public class XPanel : UIBehaviour
    {
        /// <summary>
        /// XPanelMove calls this when a move starts, including a move that snaps at once because
        /// the target is already within reach; it is empty here so subclasses override only the
        /// hooks they need.
        /// </summary>
        public virtual void OnMoveBegin() { }
        public virtual void OnMoveEnd() { }
        public virtual void OnFadeBegin() { }
        /// <summary>
        /// XPanelFade invokes this after the fade's own end callback; an override that does not
        /// call the base skips OnFadeEndAction.
        /// </summary>
        public virtual void OnFadeEnd() { if(OnFadeEndAction != null) OnFadeEndAction(); }

        // 这行代码主要为了解决激活时button移动的问题
        public bool DisableInteractableDuringFade = true;

        /// <summary>
        /// Runs at the end of every fade, unlike the per-call action passed to Hide or Fade.
        /// </summary>
        public Action OnFadeEndAction { get; set; }

        public RectTransform RectTransform { get { return GetComponent<RectTransform>(); } }
        /// <summary>
        /// Reads true only when the CanvasGroup both accepts input and blocks raycasts; without a
        /// CanvasGroup the getter returns false and the setter does nothing.
        /// </summary>
        public virtual bool Interactable
        {
            get
            {
                CanvasGroup canvas = GetComponent<CanvasGroup>();
                if(!XDebug.Verify(canvas != null)) return false;
                return canvas.interactable && canvas.blocksRaycasts;
            }
            set
            {
                CanvasGroup canvas = GetComponent<CanvasGroup>();
                if(canvas == null) return;
                canvas.interactable = value;
                canvas.blocksRaycasts = value;
            }
        }

        /// <summary>
        /// Holds the pending HideAfterDelay routine; Show and any instant Hide stop it, so a panel
        /// shown during the delay is not hidden afterwards.
        /// </summary>
        private Coroutine delayedHideCoroutine;

        /// <summary>
        /// During a fade-out the GameObject stays active until alpha reaches zero, so the fade
        /// direction is checked first: fading in counts as active, fading out as inactive, and
        /// otherwise activeSelf decides.
        /// </summary>
        public override bool IsActive()
        {
            XPanelFade fade = GetComponent<XPanelFade>();
            if(fade != null)
            {
                if(fade.FadingIn) return true;
                if(fade.FadingOut) return false;
            }
            return gameObject.activeSelf;
        }

        /// <summary>
        /// The GameObject is activated before the fade starts because XPanelFade only updates while
        /// active; the fade runs from 0 to 1 over FadeTime and is shortened by XPanelFade if alpha
        /// is already partly up.
        /// </summary>
        public virtual void Show(bool immediate = false)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);
            gameObject.SetActive(true);
            XPanelFade fade = GetComponent<XPanelFade>();
            if(fade != null)
            {
                fade.FadeTo(1, 0, fade.FadeTime);
            }
        }
        public virtual void Hide(bool immediate = false)
        {
            Hide(null, immediate);
        }
        /// <summary>
        /// With immediate set, or with no XPanelFade, the fade time is zero, which makes the float
        /// overload hide at once.
        /// </summary>
        public virtual void Hide(Action onEndAction, bool immediate = false)
        {
            XPanelFade fade = GetComponent<XPanelFade>();
            float fadeTime = 0;
            if(!immediate && fade != null)
            {
                fadeTime = fade.FadeTime;
            }
            Hide(onEndAction, fadeTime);
        }
        public virtual void Hide(float fadeTime)
        {
            Hide(null, fadeTime);
        }
        /// <summary>
        /// A positive time leaves the GameObject active for XPanelFade, which deactivates it at
        /// alpha zero when DisableOnFadeOut is set. With a positive time and no XPanelFade, nothing
        /// happens and onEndAction is never run.
        /// </summary>
        public virtual void Hide(Action onEndAction, float fadeTime)
        {
            XPanelFade fade = GetComponent<XPanelFade>();
            if(fade != null)
            {
                fade.FadeTo(0, 1, fadeTime, onEndAction);
            }
            // An instant hide deactivates the object here even when XPanelFade keeps it active at
            // alpha zero. XPanelFade has already run onEndAction, so the action is only invoked
            // here when there is no fade component.
            if(XMath.Approximately(fadeTime, 0.0f))
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);
                gameObject.SetActive(false);
                if(fade == null && onEndAction != null) onEndAction();
            }
        }
        /// <summary>
        /// Replaces any earlier pending delayed hide through the same coroutine field; the eventual
        /// hide uses the normal fade time.
        /// </summary>
        public void HideAfterDelay(float delay)
        {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedHideCoroutine, delayedHide(delay));
        }
        private IEnumerator delayedHide(float delay)
        {
            yield return new WaitForSeconds(delay);
            Hide(false);
        }
        /// <summary>
        /// The arguments reach FadeTo as target then expected origin, so alphaBegin only scales the
        /// duration when the current alpha differs from it. A negative fadeTime selects the
        /// component's FadeTime; without an XPanelFade nothing happens and endAction never runs.
        /// </summary>
        public void Fade(float alphaBegin, float alphaEnd, Action endAction = null, float fadeTime = -1.0f)
        {
            XPanelFade fade = GetComponent<XPanelFade>();
            if(fade != null)
            {
                fade.FadeTo(alphaEnd, alphaBegin, fadeTime >= 0.0f ? fadeTime : fade.FadeTime, endAction);
            }
        }

        /// <summary>
        /// Reverses a fade in progress before looking at activeSelf, since a fading-out object is
        /// still active; returns true when this call shows the panel.
        /// </summary>
        public virtual bool Toggle()
        {
            bool show = false;
            XPanelFade fade = GetComponent<XPanelFade>();
            if (fade != null)
            {
                if (fade.FadingIn)
                {
                    Hide(false);
                    return show;
                }
                else if (fade.FadingOut)
                {
                    Show(false);
                    show = true;
                    return show;
                }
            }
            if (gameObject.activeSelf)
            {
                Hide(false);
            }
            else
            {
                Show(false);
                show = true;
            }
            return show;
        }

        // 位置
        public Vector2 AnchoredPosition
        {
            get
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(!XDebug.Verify(rectTransform != null)) return Vector2.zero;
                return rectTransform.anchoredPosition;
            }
            set
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(XDebug.Verify(rectTransform != null))
                {
                    rectTransform.anchoredPosition = value;
                }
            }
        }
        /// <summary>
        /// Adds an XPanelMove the first time the panel is moved; Unity's implicit bool test also
        /// treats a destroyed component as missing.
        /// </summary>
        public void MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime)
        {
            XPanelMove move = GetComponent<XPanelMove>();
            if(!move)
            {
                move = gameObject.AddComponent<XPanelMove>();
            }
            if(XDebug.Verify(move != null))
                move.MoveTo(target, expectedOrigin, animationTime);
        }
        /// <summary>
        /// Uses the same on-demand XPanelMove; that component derives the duration from the
        /// remaining distance divided by velocity.
        /// </summary>
        public void MoveTo(Vector2 target, float velocity)
        {
            XPanelMove move = GetComponent<XPanelMove>();
            if(!move)
            {
                move = gameObject.AddComponent<XPanelMove>();
            }
            if(XDebug.Verify(move != null))
                move.MoveTo(target, velocity);
        }
        /// <summary>
        /// Does not add an XPanelMove, so stopping a panel that was never moved does nothing.
        /// </summary>
        public void StopMovement()
        {
            XPanelMove move = GetComponent<XPanelMove>();
            if(move != null)
                move.StopMovement();
        }

        // 大小
        public float Height
        {
            get
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(!XDebug.Verify(rectTransform != null)) return 0;
                return rectTransform.rect.height;
            }
            // Writes sizeDelta while the getter reads rect.height; the two match only when the top
            // and bottom anchors coincide, so with stretched anchors the value read back differs
            // from the one set.
            set
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(XDebug.Verify(rectTransform != null))
                {
                    rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, value);
                }
            }
        }
        public float Width
        {
            get
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(!XDebug.Verify(rectTransform != null)) return 0;
                return rectTransform.rect.width;
            }
            // Same caveat as Height: sizeDelta equals the width only when the left and right
            // anchors coincide.
            set
            {
                RectTransform rectTransform = GetComponent<RectTransform>();
                if(XDebug.Verify(rectTransform != null))
                {
                    rectTransform.sizeDelta = new Vector2(value, rectTransform.sizeDelta.y);
                }
            }
        }

        public float Alpha
        {
            // Without a CanvasGroup, alpha is inferred from activeSelf: 0 when inactive, 1 when
            // active.
            get
            {
                CanvasGroup canvas = GetComponent<CanvasGroup>();
                if(!XDebug.Verify(canvas != null))
                {
                    if(!gameObject.activeSelf) return 0;
                    return 1;
                }
                return canvas.alpha;
            }
            set
            {
                CanvasGroup canvas = GetComponent<CanvasGroup>();
                if(!XDebug.Verify(canvas != null)) return;
                // Interaction changes only when alpha crosses 1: going from 1 to 0.9 switches
                // input off, going from 0.5 to 1 switches it back on, and going from 0.5 to 0.7
                // leaves it alone, so a half-faded panel ignores clicks.
                if(DisableInteractableDuringFade)
                {
                    if(canvas.alpha >= 1.0f && value < 1.0f)
                    {
                        canvas.interactable = false;
                        canvas.blocksRaycasts = false;
                    }
                    else if(value >= 1.0f && canvas.alpha < 1.0f)
                    {
                        canvas.interactable = true;
                        canvas.blocksRaycasts = true;
                    }
                }
                canvas.alpha = value;
            }
        }

        public Color ImageColor
        {
            // Returns black when there is no Image, and in that case the setter does nothing.
            get
            {
                Image image = GetComponent<Image>();
                if(image != null)
                {
                    return image.color;
                }
                return Color.black;
            }
            set
            {
                Image image = GetComponent<Image>();
                if(image != null)
                {
                    image.color = value;
                }
            }
        }

        /// <summary>
        /// Runs the action from a coroutine on this component after yielding
        /// TempObject.WaitForFixedUpdate; deactivating the GameObject before then stops the
        /// coroutine, and the action is skipped.
        /// </summary>
        public void DoNextFrame(Action action)
        {
            StartCoroutine(doNextFrame(action));
        } 
        private IEnumerator doNextFrame(Action action)
        {
            yield return TempObject.WaitForFixedUpdate;
            action();
        }

        /// <summary>
        /// Maps the world point to viewport coordinates from 0 to 1, recentres them on 0.5 and
        /// scales by the canvas rect, giving an offset from the canvas centre: viewport (0.75, 0.5)
        /// on an 800 by 600 canvas gives (200, 0). It needs the canvas worldCamera, so a canvas
        /// without one yields zero.
        /// </summary>
        public static Vector2 WorldToCanvasPosition(Vector3 worldPos, Canvas canvas)
        {
            if(!XDebug.Verify(canvas != null)) return Vector2.zero;
            Camera camera = canvas.worldCamera;
            if(!XDebug.Verify(camera != null)) return Vector2.zero;
            RectTransform canvasRectTransform = canvas.GetComponent<RectTransform>();
            if(!XDebug.Verify(canvasRectTransform != null)) return Vector2.zero;

            Vector2 viewport = camera.WorldToViewportPoint(worldPos);
            return new Vector2((viewport.x - 0.5f) * canvasRectTransform.rect.width,
                (viewport.y - 0.5f) * canvasRectTransform.rect.height);
        }
        /// <summary>
        /// Inverse of WorldToCanvasPosition: (200, 0) on an 800 by 600 canvas becomes viewport
        /// (0.75, 0.5), and the result is the point dist units along the camera ray through it. A
        /// failed check returns zero.
        /// </summary>
        public static Vector3 CanvasToWorldPoint(Vector2 canvasPos, Canvas canvas, float dist)
        {
            if(!XDebug.Verify(canvas != null)) return Vector2.zero;
            Camera camera = canvas.worldCamera;
            if(!XDebug.Verify(camera != null)) return Vector2.zero;
            RectTransform canvasRectTransform = canvas.GetComponent<RectTransform>();
            if(!XDebug.Verify(canvasRectTransform != null)) return Vector2.zero;;

            Vector2 viewport = new Vector2(canvasPos.x / canvasRectTransform.rect.width + 0.5f, canvasPos.y / canvasRectTransform.rect.height + 0.5f);
            Ray ray = camera.ViewportPointToRay(viewport);
            return ray.origin + ray.direction * dist;
        }

        /// <summary>
        /// Clears runtime listeners before adding, so repeated calls do not stack handlers;
        /// persistent listeners set in the inspector are not removed by RemoveAllListeners. Returns
        /// false only for a null button.
        /// </summary>
        public static bool VerifySetButtonClickHandler(Button button, UnityAction clickHandler)
        {
            if(XDebug.Verify(button != null))
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(clickHandler);
                return true;
            }
            return false;
        }
    }
}
