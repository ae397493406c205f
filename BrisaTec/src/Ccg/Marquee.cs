/*
 * Queues text messages and shows them one at a time on this object's Text component, animating
 * each in and out while a backing panel fades in and out. Display appends an item and starts it
 * right away only when no text animation is running; the item at index 0 of MessageStack is the
 * one being shown. Each frame, Update runs the current text step delegate, then the panel fade
 * delegate, then the mouse-over fade. A text step runs entry, then hold, then exit, and nextItem
 * then removes the head and starts the next item or fades the panel out. Start must have run
 * first, and Display calls it itself.
 */
using UnityEngine;
using BrisaTec.Util;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Component for managing a system marquee.
    /// </summary>
    public class Marquee : MonoBehaviour
    {
        #region Public
        /// <summary>
        /// Text fade in animation time (s).
        /// </summary>
        public float FadeInAnimationTime = 0.5f;

        /// <summary>
        /// Text fade out animation time (s).
        /// </summary>
        public float FadeOutAnimationTime = 0.5f;

        /// <summary>
        /// Text horizontal crawl entry/exit animation time (s).
        /// </summary>
        public float CrawlAnimationTime = 1.0f;

        /// <summary>
        /// Default alignment position as fraction of width. 
        /// </summary>
        public float DefaultPosition = 0.15f;

        /// <summary>
        /// Panel object in Marquee Prefab.
        /// </summary>
        public Image Panel;

        /// <summary>
        /// Marquee's parent canvas in Marquee Prefab.
        /// </summary>
        public Canvas Canvas;

        /// <summary>
        /// Canvas Group on the Panel Object.
        /// </summary>
        public CanvasGroup CanvasGroup;

        /// <summary>
        /// Marquee's regions rectangle.
        /// </summary>
        public RectTransform ParentRect;

        /// <summary>
        /// Mouse over alpha value.
        /// </summary>
        public float MouseOverAlpha = 0.5f;

        /// <summary>
        /// Mouse over transition time (s).
        /// </summary>
        public float MouseOverTransitionTime = 0.33f;

        /// <summary>
        /// Number of entries in message stack.
        /// </summary>
        public int Count
        {
            // Includes the item currently on screen, which stays in the list until its exit
            // animation ends.
            get { return MessageStack.Count; }
        }
        #endregion

        #region Private
        /// <summary>
        /// Holds query responses and notification messages destined for an active marquee.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        List<Item> MessageStack = new List<Item>();

        private Text textComponent;
        private RectTransform myRect;
        /// <summary>
        /// Time the current item began, used as the clock for its entry animation.
        /// </summary>
        private float startTime;
        /// <summary>
        /// Start of the current sub-phase (hold or exit); displayUpdate and the exit steps measure
        /// from here.
        /// </summary>
        private float subTime;
        /// <summary>
        /// Start and destination local x positions for crawl animations; both equal the resting
        /// position when no crawl is running.
        /// </summary>
        private float sPos;
        private float dPos;

        private delegate void updatefunc();
        /// <summary>
        /// Current text animation step; null means nothing is being shown, which is how Display
        /// decides whether to start the new item immediately.
        /// </summary>
        private updatefunc updatefn;
        /// <summary>
        /// Current panel fade step, run independently of the text step so panel and text fade in
        /// parallel.
        /// </summary>
        private updatefunc panelUpdatefn;

        /// <summary>
        /// Panel colour captured in Start; its alpha is the full opacity that panel fades ramp to
        /// and from.
        /// </summary>
        private Color panelColor;
        private Color srcColor;
        private Color destColor;
        private float panelTime;
        /// <summary>
        /// Time the mouse-over blend is treated as having started; 0 means no blend is in progress.
        /// </summary>
        private float mouseOverTime;

        private bool mouseOver;

        /// <summary>
        /// Last id handed out; pre-incremented so the first id is 1, leaving 0 free to mean no
        /// message.
        /// </summary>
        private int curId;
        /// <summary>
        /// Lets Start run once, whether Unity calls it first or Display does.
        /// </summary>
        private bool started;

        private void Start()
        {
            if (!started)
            {
                started = true;
                XDebug.Verify(Panel != null);
                panelColor = Panel.color;
                // Panel starts hidden so enable(true) sees it inactive and resets its alpha to 0
                // before fading in.
                Panel.gameObject.SetActive(false);
                textComponent = GetComponent<Text>();
                XDebug.Verify(textComponent != null);
                myRect = transform.GetComponent<RectTransform>();
                XDebug.Verify(myRect != null);
                XDebug.Verify(ParentRect != null);
            }
        }

        public enum EntryBehavior
        {
            PopIn,
            FadeIn,
            CrawlFromLeft,
            CrawlFromRight
        }

        public enum ExitBehavior
        {
            FadeOut,
            CrawlToLeft,
            CrawlToRight
        }
        #endregion

        class Item
        {
            public int Id;
            public string Text;
            public TextAnchor Alignment;
            public Color Color;
            public float Position;
            public float Duration;
            public bool AboveOverlay;
            public EntryBehavior EntryBehavior;
            public ExitBehavior ExitBehavior;

            /// <summary>
            /// A negative position means the x position is chosen from the alignment in getPosX.
            /// </summary>
            public Item(int id, string text, TextAnchor alignment, Color color, float position, bool aboveOverlay, float duration, EntryBehavior entry, ExitBehavior exit)
            {
                Id = id;
                Text = text;
                Alignment = alignment;
                Color = color;
                AboveOverlay = aboveOverlay;
                Position = position;
                Duration = duration;
                EntryBehavior = entry;
                ExitBehavior = exit;
            }
        }

        #region Public
        /// <summary>
        /// Set a marquee message to be displayed.  This will append the message
        /// to the end of the display chain and begin displaying it if necessary.
        /// </summary>
        /// <param name="text">The message text.</param>
        /// <param name="alignment">The text's horizontal and vertical justification.</param>
        /// <param name="color">The text color.</param>
        /// <param name="duration">Time to display the message once it is in full view.</param>
        /// <param name="aboveOverlay">Display over overlay.</param>
        /// <param name="position">Fraction between [0, 1] representing the distance from the left side of the parent's rect.</param>
        public int Display(string text, TextAnchor alignment, Color color, float duration, bool aboveOverlay = false, float position = -1.0f, EntryBehavior entry = EntryBehavior.FadeIn, ExitBehavior exit = ExitBehavior.FadeOut)
        {
            // Display may be called before Unity has run Start, so the cached components are set
            // up here first.
            Start();
            int id = ++curId;
            // Color is a struct, so this changes only the queued copy; every message gets the
            // database alpha whatever the caller passed.
            color.a = GlobalSingleton<GameDatabase>.Instance.uiData.MarqueeTextAlpha;
            MessageStack.Add(new Item(id, text, alignment, color, position, aboveOverlay, duration, entry, exit));

            // Nothing is running, so the item just added is at index 0 and can be shown now;
            // otherwise it waits for nextItem.
            if (updatefn == null)
            {
                beginDisplay();
            }

            // Callers keep this id to pass to Cancel or TryCancel.
            return id;
        }

        public bool IsIdValid(int id)
        {
            // Only checks the id is positive, not that the message is still queued; Cancel handles
            // ids no longer present by returning false.
            return id > 0;
        }

        /// <summary>
        /// Resets the caller's id to 0 on every path so the handle cannot be reused. The displayed
        /// item is not removed but has its Duration set to 0, so it finishes any entry animation
        /// and then exits at once; a queued item is dropped outright. Returns false if the id is
        /// not found.
        /// </summary>
        public bool Cancel(ref int id)
        {
            if (XDebug.Verify(IsIdValid(id)))
            {
                // A ref parameter cannot be captured by a lambda, so the id is copied into a local
                // for FindIndex.
                int sid = id;
                int idx = MessageStack.FindIndex(item => item.Id == sid);
                if (idx == 0)
                {
                    // If currently scrolling, force it to finish up.
                    MessageStack[idx].Duration = 0f;
                    // Index 0 is the item on screen; removing it here would break the running
                    // animation, which reads MessageStack[0].
                    id = 0;
                    return true;
                }
                else if (idx > 0)
                {
                    MessageStack.RemoveAt(idx);
                    id = 0;
                    return true;
                }
            }
            id = 0;
            return false;
        }

        public bool TryCancel(ref int id)
        {
            // Checks validity first so an id of 0 returns false without reaching the verified
            // check in Cancel.
            return IsIdValid(id) && Cancel(ref id);
        }

        public void CancelAll()
        {
            // Cancel everything except the one onscreen right now.
            if (MessageStack.Count > 1)
            {
                MessageStack.RemoveRange(1, MessageStack.Count - 1);
            }

            // Cancel the one onscreen right now by clearing its duration -- that way, the
            // animations will complete and finish up.
            if (MessageStack.Count > 0)
            {
                MessageStack[0].Duration = 0;
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Passing true starts a panel fade-in, first activating the panel at alpha 0 if it is
        /// hidden; passing false starts a fade-out only if the panel is active. Either way it
        /// restarts the panel timer.
        /// </summary>
        private void enable(bool value)
        {
            if (value)
            {
                if (!Panel.gameObject.activeSelf)
                {
                    Panel.gameObject.SetActive(true);
                    Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, 0f);
                }
                panelTime = Time.time;
                panelUpdatefn = panelFadeInUpdate;
            }
            else if (!value && Panel.gameObject.activeSelf)
            {
                panelTime = Time.time;
                panelUpdatefn = panelFadeOutUpdate;
            }
        }

        /// <summary>
        /// Turns a fraction of the parent's width into a local x offset from the parent's centre.
        /// For example, with width 1000 and no position given, MiddleRight uses 1 - 0.15 = 0.85,
        /// giving 850 - 500 = 350; left alignments give -350 and centre gives 0.
        /// </summary>
        private float getPosX(TextAnchor alignment, float position)
        {
            if (position < 0)
            {
                switch (alignment)
                {
                    case TextAnchor.UpperCenter:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.LowerCenter:
                        position = 0.5f;
                        break;
                    case TextAnchor.UpperRight:
                    case TextAnchor.MiddleRight:
                    case TextAnchor.LowerRight:
                        position = 1.0f - DefaultPosition;
                        break;
                    default:
                        position = DefaultPosition;
                        break;
                }
            }

            return ParentRect.rect.width * position - ParentRect.rect.width / 2.0f;
        }

        /// <summary>
        /// Sets up the head item: text, alignment, resting position dPos, then the entry animation
        /// chosen by EntryBehavior. startTime and subTime both start now.
        /// </summary>
        private void beginDisplay()
        {
            if (!XDebug.Verify(MessageStack.Count > 0)) return;

            enable(true);

            startTime = subTime = Time.time;

            var item = MessageStack[0];
            textComponent.text = item.Text;

            textComponent.alignment = item.Alignment;
            dPos = getPosX(item.Alignment, item.Position);
            sPos = dPos;

            switch (item.EntryBehavior)
            {
                // PopIn has no entry animation and goes straight to the hold step.
                case EntryBehavior.PopIn:
                    srcColor = item.Color;
                    destColor = item.Color;

                    textComponent.color = srcColor;

                    gameObject.transform.localPosition = new Vector3(
                        dPos,
                        gameObject.transform.localPosition.y,
                        gameObject.transform.localPosition.z);

                    subTime = Time.time;

                    updatefn = displayUpdate;
                    break;

                case EntryBehavior.FadeIn:
                    // Fade-in runs from the item colour at alpha 0 to the item colour.
                    srcColor = new Color(item.Color.r, item.Color.g, item.Color.b, 0);
                    destColor = item.Color;

                    textComponent.color = srcColor;

                    gameObject.transform.localPosition = new Vector3(
                        dPos,
                        gameObject.transform.localPosition.y,
                        gameObject.transform.localPosition.z);

                    updatefn = fadeInUpdate;
                    break;

                case EntryBehavior.CrawlFromLeft:
                    textComponent.color = item.Color;

                    // Starts half the parent's width plus half the text's width left of the
                    // parent's centre, so the text begins outside the parent's area.
                    sPos = -(ParentRect.rect.width + myRect.rect.width) / 2.0f;

                    gameObject.transform.localPosition = new Vector3(
                        sPos,
                        gameObject.transform.localPosition.y,
                        gameObject.transform.localPosition.z);

                    updatefn = crawlInUpdate;
                    break;

                case EntryBehavior.CrawlFromRight:
                    textComponent.color = item.Color;

                    sPos = (ParentRect.rect.width + myRect.rect.width) / 2.0f;

                    gameObject.transform.localPosition = new Vector3(
                        sPos,
                        gameObject.transform.localPosition.y,
                        gameObject.transform.localPosition.z);

                    updatefn = crawlInUpdate;
                    break;
            }

            // Sorting is set per item, so a message shown above the overlay does not keep that
            // sorting for later ones.
            if (Canvas != null)
            {
                if (item.AboveOverlay)
                {
                    Canvas.overrideSorting = true;
                    Canvas.sortingLayerID = SortingLayers.AboveOverlay;
                }
                else
                {
                    Canvas.overrideSorting = false;
                }
            }
        }

        /// <summary>
        /// Text step, panel step and mouse-over fade each run once per frame in this order.
        /// </summary>
        private void Update()
        {
            if (updatefn != null)
            {
                updatefn();
            }

            if (panelUpdatefn != null)
            {
                panelUpdatefn();
            }

            updateMouseOver();
        }

        private bool isPointerInside()
        {
            // Rejects pointer positions outside the game window, so a cursor elsewhere on the
            // desktop does not count as over the panel.
            Vector3 mousePos = Input.mousePosition;
            return mousePos.x >= 0.0f &&
                mousePos.x <= Screen.width &&
                mousePos.y >= 0.0f &&
                mousePos.y <= Screen.height;
        }

        /// <summary>
        /// While the application has focus, fades the CanvasGroup alpha toward MouseOverAlpha while
        /// the pointer is over the panel and back toward 1 when it leaves.
        /// </summary>
        private void updateMouseOver()
        {
            if (Application.isFocused)
            {
                if (XDebug.Verify(
                    Panel != null && 
                    CanvasGroup != null))
                {
                    bool pointerIn = isPointerInside() && RectTransformUtility.RectangleContainsScreenPoint(Panel.transform.GetComponent<RectTransform>(), Input.mousePosition, Camera.main);
                    if (pointerIn != mouseOver)
                    {
                        float desiredAlpha = pointerIn ? MouseOverAlpha : 1f;
                        // Backdates the blend start so a reversal carries on from the current
                        // alpha. With MouseOverAlpha 0.5 and alpha at 0.75 when the pointer
                        // enters, dist = 1 - 0.25 / 0.5 = 0.5, so blend starts at 0.5 and Lerp(1,
                        // 0.5, 0.5) gives 0.75 again.
                        float dist = 1f - XMath.Abs(desiredAlpha - CanvasGroup.alpha) / (1f - MouseOverAlpha);
                        mouseOverTime = Time.time - dist * MouseOverTransitionTime;
                        mouseOver = pointerIn;
                    }
                    if (mouseOverTime > 0)
                    {
                        // Clamped so the alpha stops exactly at its target once the transition
                        // time has passed.
                        float blend = XMath.Clamp((Time.time - mouseOverTime) / MouseOverTransitionTime, 0f, 1f);
                        CanvasGroup.alpha = pointerIn ? Mathf.Lerp(1f, MouseOverAlpha, blend) : Mathf.Lerp(MouseOverAlpha, 1f, blend);

                        if (blend >= 1f)
                        {
                            mouseOverTime = 0f;
                        }
                    }
                }
            }
        }

        private void panelFadeInUpdate()
        {
            // A zero fade time counts as already finished, which avoids dividing by zero.
            float elapsedTime = FadeInAnimationTime != 0f ? (Time.time - panelTime) / FadeInAnimationTime : 1.0f;
            float percent = XMath.Lerp(0, 1, elapsedTime);
            Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, panelColor.a * percent);
            if (elapsedTime >= 1.0f)
            {
                panelUpdatefn = null;
            }
        }

        private void panelFadeOutUpdate()
        {
            float elapsedTime = FadeOutAnimationTime != 0f ? (Time.time - panelTime) / FadeOutAnimationTime : 1.0f;
            float percent = XMath.Lerp(1, 0, elapsedTime);
            Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, panelColor.a * percent);
            if (elapsedTime >= 1.0f)
            {
                panelUpdatefn = null;
                // Deactivating at the end lets the next enable(true) reset the panel's alpha to 0.
                Panel.gameObject.SetActive(false);
            }
        }

        private void fadeInUpdate()
        {
            float elapsedTime = FadeInAnimationTime != 0f ? (Time.time - startTime) / FadeInAnimationTime : 1.0f;

            // Color.Lerp clamps its factor, so overshooting past 1 leaves the colour at destColor.
            textComponent.color = Color.Lerp(srcColor, destColor, elapsedTime);

            if (elapsedTime >= 1.0f)
            {
                // The hold phase is timed from the end of the fade, not from when the item began.
                updatefn = displayUpdate;
                subTime = Time.time;
            }
        }

        private void crawlInUpdate()
        {
            // Calculate what fraction of the overall course the marquee has travelled.
            float animationTime = XMath.Max(XMath.Abs(dPos - sPos) / ParentRect.rect.width * CrawlAnimationTime, 0.1f);
            float elapsedTime = (Time.time - startTime) / animationTime;
            float xpos = XMath.Lerp(sPos, dPos, elapsedTime);

            transform.localPosition = new Vector3(xpos, transform.localPosition.y, transform.localPosition.z);

            if (elapsedTime >= 1.0f)
            {
                updatefn = displayUpdate;
                // The exit crawl starts from the resting position.
                sPos = dPos;
                subTime = Time.time;
            }
        }

        /// <summary>
        /// Waits until the item has been fully shown for its Duration, then picks the exit step. A
        /// Duration of 0, as set by Cancel, exits on the first frame of the hold.
        /// </summary>
        private void displayUpdate()
        {
            if (!XDebug.Verify(MessageStack.Count > 0)) return;

            var item = MessageStack[0];

            if (Time.time - subTime >= item.Duration)
            {
                // It's time to go.
                subTime = Time.time;

                switch (item.ExitBehavior)
                {
                    case ExitBehavior.FadeOut:
                        updatefn = fadeOutUpdate;
                        break;
                    case ExitBehavior.CrawlToLeft:
                        // Exit target is just outside the parent's area, mirroring the crawl-in
                        // start positions.
                        dPos = -(ParentRect.rect.width + myRect.rect.width) / 2.0f;
                        updatefn = crawlOutUpdate;
                        break;
                    case ExitBehavior.CrawlToRight:
                        dPos = (ParentRect.rect.width + myRect.rect.width) / 2.0f;
                        updatefn = crawlOutUpdate;
                        break;
                    default:
                        XDebug.Verify(false);
                        break;
                }
            }
        }

        private void fadeOutUpdate()
        {
            // Fades alpha from 1 down to 0 while keeping the text's current RGB.
            float elapsedTime = FadeOutAnimationTime != 0f ? (Time.time - subTime) / FadeOutAnimationTime : 1.0f;
            float percent = XMath.Lerp(1, 0, elapsedTime);

            textComponent.color = new Color(textComponent.color.r, textComponent.color.g, textComponent.color.b, percent);

            if (elapsedTime >= 1.0f)
            {
                nextItem();
            }
        }

        private void crawlOutUpdate()
        {
            // Calculate what fraction of the overall course the marquee has travelled.
            float animationTime = XMath.Max(XMath.Abs(dPos - sPos) / ParentRect.rect.width * CrawlAnimationTime, 0.1f);
            // Timed from subTime, which displayUpdate set when the exit began.
            float elapsedTime = (Time.time - subTime) / animationTime;
            float xpos = XMath.Lerp(sPos, dPos, elapsedTime);

            transform.localPosition = new Vector3(xpos, transform.localPosition.y, transform.localPosition.z);

            if (elapsedTime >= 1.0f)
            {
                nextItem();
            }
        }

        private void nextItem()
        {
            // Removes the finished head item, then starts the next one, or clears the text step
            // and fades the panel out if the queue is empty.
            if (!XDebug.Verify(MessageStack.Count > 0)) return;

            MessageStack.RemoveAt(0);

            if (MessageStack.Count > 0)
            {
                beginDisplay();
            }
            else
            {
                // Clearing the step lets the next Display call start its item immediately.
                updatefn = null;
                enable(false);
            }
        }
        #endregion
    }
}
