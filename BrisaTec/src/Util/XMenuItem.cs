/*
 * A single menu entry that forwards pointer events to its owning XMenuPanel and plays one of six
 * animator states. Init links it to the panel and picks Normal or Disabled from Enabled. Before
 * Init, IsDisabled is true, so presses and releases are ignored. SetState turns Normal into
 * Disabled while the item is not enabled, and it toggles Interactable around the Appear and
 * Dismiss animations. Validate runs on every Preshow and Refresh, which lets callers update
 * Enabled, labels or icons. Click runs OnClick and reports whether one was set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    public class XMenuItem : XAnimatedPanel, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        #region Animation

        public enum EState
        {
            Normal,
            Highlighted,
            Pressed,
            Disabled,
            Dismiss,
            Appear,     // The animation to play when switching from the nonexistant state to normal.
        }

        public EState State
        {
            get { return (EState)state; }
            set { state = (int)value; }
        }

        /// <summary>
        /// Indexed by the EState value, so this array and animBools must keep the enum's order.
        /// </summary>
        static string[] animClips =
            new string[6] {
                "MainMenuItemNormal", // Normal
                "MainMenuItemHighlighted",   // Highlighted
                "MainMenuItemPressed",  // Pressed
                "MainMenuItemDisabled", // Disabled
                "MainMenuItemDismiss", // Dismiss
                "MainMenuItemAppear", // Appear
            };

        static int[] animBools =
            new int[6] {
            Animator.StringToHash("Normal"), // Normal
            Animator.StringToHash("Highlighted"), // Highlighted
            Animator.StringToHash("Pressed"), // Pressed
            Animator.StringToHash("Disabled"), // Disabled
            Animator.StringToHash("Dismiss"), // Dismiss
            Animator.StringToHash("Appear")  // Appear
            };

        #endregion Animation

        #region Public Properties

        public XPanel VisiblePanel; // the panel we move to adjust the menu highlight;
        public XTextLabel Label;    // the label whose text we set, if we use the key rather than the transform name.
        public GameObject Icon;    // the icon we hide if we earn one.
        public XPanel DestinationPanel;
        /// <summary>
        /// Whether the item can be chosen: SetState shows Disabled instead of Normal while it is
        /// false, and the panel clicks only enabled items.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// Called with this item on each Preshow and Refresh.
        /// </summary>
        public Action<XMenuItem> Validate;
        public Action OnClick;
        public string Tooltip;
        public string Tooltip2;
        public Color Tooltip2Color;
        public XMenuPanel MenuPanel;
        #endregion Public Properties

        #region Properties

        /// <summary>
        /// True once Init has assigned the owning panel.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return MenuPanel != null;
            }
        }

        public bool IsDisabled
        {
            get
            {
                return (State == EState.Disabled || !IsInitialized);
            }
        }
        #endregion Properties

        public float GetAnimLength(EState state)
        {
            return GetAnimLength((int)state);
        }


        #region Init

        public void Init(XMenuPanel menuPanel)
        {
            MenuPanel = menuPanel;
            initAnimatorData(animBools, animClips);
            // Routed through SetState so an item that is not enabled starts in Disabled and
            // Interactable is set to match.
            SetState(Enabled ? EState.Normal : EState.Disabled);

            if (Icon != null)
                Icon.gameObject.SetActive(false);
        }


        #endregion Init

        #region State Controller

        public void SetState(EState state)
        {
            // A request for Normal on an item that is not enabled becomes Disabled; for example,
            // after Enable(false), SetState(Normal) plays the Disabled clip.
            if (state == EState.Normal && !Enabled)
                state = EState.Disabled;

            // Asking for the current state again is a no-op, so neither the animator nor
            // Interactable is touched.
            if (State == state)
                return;

            SetAnimState((int)state);

            // Interactable is cleared while the item animates in or out and restored on Normal or
            // Disabled; Highlighted and Pressed leave it as it was.
            switch (state) // do pre-state things
            {
                case EState.Dismiss:
                case EState.Appear:
                    Interactable = false;
                    break;

                case EState.Highlighted:
                case EState.Pressed:
                    break;

                case EState.Normal:
                case EState.Disabled:
                    Interactable = true;
                    break;
            }
        }

        /// <summary>
        /// Swaps between the Normal and Disabled animations directly, leaving Interactable
        /// unchanged, and only when the item is in one of those two states. In any other state it
        /// just records the flag, which SetState applies on the next request for Normal.
        /// </summary>
        public void Enable(bool value)
        {
            Enabled = value;
            switch ((EState)state)
            {
                case EState.Normal:
                    if (!value)
                        SetAnimState((int)EState.Disabled);
                    break;

                case EState.Disabled:
                    if (value)
                        SetAnimState((int)EState.Normal);
                    break;
            }
        }
        #endregion Set State

        /// <summary>
        /// Validate runs first so that any change it makes to Enabled decides whether the later
        /// Normal request lands on Normal or Disabled.
        /// </summary>
        public void Preshow(bool immediate)
        {
            if (Validate != null)
                Validate(this);

            if (immediate)
                SetState(EState.Normal);
            else
                SetState(EState.Appear);
        }

        public void Refresh()
        {
            if (Validate != null)
                Validate(this);
        }

        protected override void onAnimSetState()
        {
            switch ((EState)state)
            {
                case EState.Appear:
                    // The extra 0.1 s lets the Appear clip finish before the switch, and the check
                    // skips the switch if another state replaced Appear in the meantime.
                    MonoBehaviourUtil.DoAfterDelay(this, GetAnimLength(EState.Appear) + .1f, () =>
                    {
                        if (State == EState.Appear)
                            SetState(EState.Normal);
                    });
                    break;
            }
        }

        #region IPointer handlers

        public void OnPointerEnter(PointerEventData eventData)
        {
            MenuPanel.PointerEnter(this, eventData);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            MenuPanel.PointerExit(this, eventData);
        }
        /// <summary>
        /// Presses and releases on disabled or uninitialized items are dropped here, while enter
        /// and exit are forwarded to the panel regardless.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsDisabled)
                MenuPanel.PointerDown(this, eventData);
        }
        public void OnPointerUp(PointerEventData eventData)
        {
            if (!IsDisabled)
                MenuPanel.PointerUp(this, eventData);
        }

        #endregion IPointer handlers

        /// <summary>
        /// Returns false when no OnClick is set; the panel takes that as the cue to show
        /// DestinationPanel instead.
        /// </summary>
        public bool Click()
        {
            if (OnClick == null)
                return false;

            OnClick();
            return true;
        }

        public void EnableIcon(bool value)
        {
            if (XDebug.Verify(Icon != null))
                Icon.gameObject.SetActive(value);
        }

        /// <summary>
        /// Reads the icon's own active flag rather than its visibility in the hierarchy, and
        /// requires Icon to be set.
        /// </summary>
        public bool IsIconEnabled
        {
            get
            {
                return Icon.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// AddMenuItem passes the item's key here, so the label shows the text for that key.
        /// </summary>
        public void SetLabelKey(string value)
        {
            if (XDebug.Verify(Label != null))
                Label.SetKey(value);
        }
    }
}
