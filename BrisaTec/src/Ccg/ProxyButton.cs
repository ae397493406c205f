/*
 * Wraps an XButton prefab instance so that its text, font sizing, tooltip, navigation and event
 * settings can be stored on this component and pushed into the instance. Setters store the value,
 * then either call a refresh method (RefreshText, updateTextProperties, UpdateNavigation) or write
 * straight to Instance. InitializeInstance applies the stored settings once base setup has
 * produced an instance. RefreshProxyInstance saves the live instance's handlers, tooltip and
 * hotkey state, rebuilds the instance and puts that state back. Static Verify helpers null-check a
 * proxy before forwarding click handlers, interactable state, visibility, text, hotkeys or URL
 * opening.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

using BrisaTec.Util;

using Debug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Proxy to CommonButton prefab.
    /// Offers the ability to configure the button in the inspector.
    /// Supports play mode while editing. (ExecuteInEditMode)
    /// </summary>
    [ExecuteInEditMode]
    public class ProxyButton : ProxyPrefabBase<XButton>, IRefreshText
    {
        /// <summary>
        /// Applied after localization in RefreshText, so the localized string is uppercased, not
        /// the key.
        /// </summary>
        [SerializeField]
        bool _CapitalizeText = true;

        public bool CapitalizeText
        {
            get { return _CapitalizeText; }
            set
            {
                _CapitalizeText = value;
                // Each text setter reruns RefreshText so the instance shows the new combination at
                // once; RefreshText does nothing until an instance exists.
                RefreshText();
            }
        }

        [SerializeField]
        bool _LocalizeText = true;

        public bool LocalizeText
        {
            get { return _LocalizeText; }
            set
            {
                _LocalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Used as a localization key when LocalizeText is on and the value is non-empty; otherwise
        /// it is shown as typed.
        /// </summary>
        [SerializeField]
        [TextArea(3, 10)]
        string _Text;

        public string Text
        {
            get { return _Text; }
            set
            {
                this._Text = value;
                RefreshText();
            }
        }

        [SerializeField]
        string _Tooltip;

        public string Tooltip
        {
            get { return _Tooltip; }

            set
            {
                _Tooltip = value;
                // Tooltip settings go straight to the instance rather than through a refresh
                // method, and InitializeInstance copies _Tooltip and _TooltipBias again for each
                // new instance.
                Instance.Tooltip = value;
            }
        }

        [SerializeField]
        Vector2 _TooltipBias;

        public Vector2 TooltipBias
        {
            get { return _TooltipBias; }

            set
            {
                _TooltipBias = value;
                Instance.TooltipBias = value;
            }
        }

        [SerializeField]
        bool _IsTooltipShownWhenNotInteractable;

        public bool IsTooltipShownWhenNotInteractable
        {
            get { return _IsTooltipShownWhenNotInteractable; }

            set
            {
                _IsTooltipShownWhenNotInteractable = value;
                Instance.IsTooltipShownWhenNotInteractable = value;
            }
        }

        [SerializeField]
        bool _BestFit = true;

        public bool BestFit
        {
            get { return _BestFit; }

            set
            {
                this._BestFit = value;
                // All font settings are applied together by updateTextProperties, so changing one
                // of them reapplies the rest.
                updateTextProperties();
            }
        }

        /// <summary>
        /// A value of zero or less leaves the prefab's own font size in place.
        /// </summary>
        [SerializeField]
        float _FontSize;

        public float FontSize
        {
            get { return _FontSize; }

            set
            {
                this._FontSize = value;
                updateTextProperties();
            }
        }

        [SerializeField]
        float _MinFontSize;

        public float MinResizeFontSize
        {
            get { return _MinFontSize; }

            set
            {
                this._MinFontSize = value;
                updateTextProperties();
            }
        }

        /// <summary>
        /// Both resize bounds are written only while this is above zero, so MinResizeFontSize has
        /// no effect while this stays at zero.
        /// </summary>
        [SerializeField]
        float _MaxFontSize;

        public float MaxFontSize
        {
            get { return _MaxFontSize; }

            set
            {
                this._MaxFontSize = value;
                updateTextProperties();
            }
        }

        [SerializeField]
        public Selectable _NavigationPrevious;

        public Selectable NavigationPrevious
        {
            get { return this._NavigationPrevious; }

            set
            {
                this._NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        [SerializeField]
        public Selectable _NavigationNext;

        public Selectable NavigationNext
        {
            get { return this._NavigationNext; }

            set
            {
                this._NavigationNext = value;
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Added to each new instance in InitializeInstance; assigning Events later does not touch
        /// an instance that already exists.
        /// </summary>
        [SerializeField]
        private InteractableEvents events;

        public InteractableEvents Events
        {
            get { return this.events; }
            set { this.events = value; }
        }

        /// <summary>
        /// Reads and writes the instance directly, so an instance must already exist.
        /// </summary>
        public bool Interactable
        {
            get { return Instance.Interactable; }
            set { Instance.Interactable = value; }
        }

        /// <summary>
        /// Pushes the sizing fields into the first UI Text and the first TypogenicText found under
        /// the instance. Example: FontSize 14.7, BestFit on, Min 10, Max 30 gives the Text size 14,
        /// resize bounds 10 to 30 and vertical Overflow, while the TypogenicText gets 14.7 without
        /// rounding.
        /// </summary>
        private void updateTextProperties()
        {
            if (IsInstantiated && Instance.gameObject != null)
            {
                if (Instance.gameObject.GetComponentInChildren<Text>() is Text proxyText)
                {
                    if (_FontSize > 0)
                    {
                        proxyText.fontSize = (int)_FontSize;
                    }

                    proxyText.resizeTextForBestFit = _BestFit;

                    // Best fit shrinks the text to fit, so vertical overflow is allowed; without
                    // best fit, lines past the bottom are cut off by Truncate.
                    if (_BestFit)
                    {
                        if (_MaxFontSize > 0)
                        {
                            proxyText.resizeTextMinSize = (int)_MinFontSize;
                            proxyText.resizeTextMaxSize = (int)_MaxFontSize;
                        }

                        proxyText.verticalOverflow = VerticalWrapMode.Overflow;
                    }
                    else
                    {
                        proxyText.verticalOverflow = VerticalWrapMode.Truncate;
                    }
                }

                // TypogenicText takes a float size, so it gets _FontSize without the integer cast;
                // no best-fit settings are applied to it.
                if (Instance.gameObject.GetComponentInChildren<TypogenicText>() is TypogenicText proxyTypoText
                    && _FontSize > 0)
                {
                    proxyTypoText.Size = _FontSize;
                }
            }
        }

        /// <summary>
        /// Builds the shown string from _Text in two steps, localize then uppercase, and writes
        /// that same result to both text components when they are present.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                // Null or empty text skips the lookup and is passed through unchanged.
                string processedText = this.LocalizeText && !string.IsNullOrEmpty(_Text)
                    ? Localization.Get(_Text) : _Text;

                if (_CapitalizeText)
                {
                    processedText = processedText.ToUpper();
                }

                if (Instance.gameObject.GetComponentInChildren<Text>() is Text proxyText)
                {
                    proxyText.text = processedText;
                }

                if (Instance.gameObject.GetComponentInChildren<TypogenicText>() is TypogenicText proxyTypoText)
                {
                    proxyTypoText.Text = processedText;
                }
            }
        }

        /// <summary>
        /// Links this proxy to the given neighbours for directional navigation through the shared
        /// ProxySelectable helper.
        /// </summary>
        void UpdateNavigation()
        {
            ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        /// <summary>
        /// Rebuilds the instance while carrying over its runtime state: handlers, interactable
        /// flag, tooltip values, hotkey binding and hint sprite. Code can set these directly on the
        /// instance, so the serialized fields do not hold them.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            UnityAction<BaseEventData> submitAction = null;
            UnityAction<BaseEventData> selectAction = null;
            UnityAction<BaseEventData> deselectAction = null;
            UnityAction<PointerEventData> clickAction = null;
            UnityAction<PointerEventData> pointerEnterAction = null;
            UnityAction<PointerEventData> pointerExitAction = null;
            UnityAction<PointerEventData> pointerDownAction = null;
            string tooltip = null;
            Vector2 tooltipBias = new Vector2();
            bool isTooltipShownWhenNotInteractable = false;
            bool interactable = true;
            string hotkeyBinding = null;
            Sprite hotkeySprite = null;

            // Every value has to be read from the old instance before DestroyInstance is called
            // below.
            var wasInstantiated = IsInstantiated;
            if (wasInstantiated)
            {
                interactable = Instance.interactable;
                submitAction = Instance.submitAction;
                selectAction = Instance.selectAction;
                deselectAction = Instance.deselectAction;
                clickAction = Instance.clickAction;
                pointerEnterAction = Instance.pointerEnterAction;
                pointerExitAction = Instance.pointerExitAction;
                pointerDownAction = Instance.pointerDownAction;
                tooltip = Instance.Tooltip;
                tooltipBias = Instance.TooltipBias;
                isTooltipShownWhenNotInteractable = Instance.IsTooltipShownWhenNotInteractable;
                hotkeyBinding = Instance.HotkeyBinding;
                hotkeySprite = Instance.HotkeyHint == null ? null : Instance.HotkeyHint.sprite;
            }

            DestroyInstance();
            CreateProxyInstance();

            // Restoring needs both an old instance to copy from and a new one to copy to; on a
            // first build the new instance keeps its fresh state.
            if (IsInstantiated && wasInstantiated)
            {
                Instance.interactable = interactable;

                // Null handlers are skipped so that the new instance keeps whatever action it
                // already has instead of being cleared.
                if (submitAction != null) { Instance.SetSubmitAction(submitAction); }
                if (selectAction != null) { Instance.SetSelectAction(selectAction); }
                if (deselectAction != null) { Instance.SetDeselectAction(deselectAction); }
                if (clickAction != null) { Instance.SetClickAction(clickAction); }
                if (pointerEnterAction != null) { Instance.SetPointerEnterAction(pointerEnterAction); }
                if (pointerExitAction != null) { Instance.SetPointerExitAction(pointerExitAction); }
                if (pointerDownAction != null) { Instance.SetPointerDownAction(pointerDownAction); }

                // These are the old instance's values, so a tooltip set in code survives the
                // rebuild even if it differs from _Tooltip.
                Instance.Tooltip = tooltip;
                Instance.TooltipBias = tooltipBias;
                Instance.IsTooltipShownWhenNotInteractable = isTooltipShownWhenNotInteractable;

                Instance.HotkeyBinding = hotkeyBinding;
                // The sprite is restored only if the new instance has a hint image to hold it.
                if (Instance.HotkeyHint != null) { Instance.HotkeyHint.sprite = hotkeySprite; }
            }
        }

        /// <summary>
        /// Base setup runs first so that Instance is available, then the events, font sizing, text,
        /// navigation and tooltip values are applied to it.
        /// </summary>
        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);

            if (IsInstantiated)
            {
                Instance.AddEvents(events);

                updateTextProperties();
                RefreshText();
                UpdateNavigation();

                Instance.Tooltip = _Tooltip;
                Instance.TooltipBias = _TooltipBias;
            }
        }

        #region Button Wrapper

        /// <summary>
        /// Unlike the static Verify helpers, this has no null check and needs an instance.
        /// </summary>
        public void SetButtonClickHandler(UnityAction clickHandler)
        {
            Instance.SetClickAction(clickHandler);
        }

        /// <summary>
        /// The Verify helpers act only when Debug.Verify accepts the non-null check, and return
        /// false otherwise so the caller can react.
        /// </summary>
        public static bool VerifySetButtonClickHandler(ProxyButton button, UnityAction clickHandler)
        {
            if (Debug.Verify(button != null))
            {
                button.Instance.SetClickAction(clickHandler);
                return true;
            }

            return false;
        }

        public static bool VerifySetButtonInteractable(ProxyButton button, bool value)
        {
            if (Debug.Verify(button != null))
            {
                button.Instance.Interactable = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Toggles the proxy's own GameObject.
        /// </summary>
        public static void VerifySetButtonActive(ProxyButton button, bool value)
        {
            if (Debug.Verify(button != null))
            {
                button.gameObject.SetActive(value);
            }
        }

        public static void VerifySetButtonText(ProxyButton button, string text)
        {
            if (Debug.Verify(button != null))
            {
                button.Text = text;
            }
        }

        /// <summary>
        /// Binds the hotkey under the virtual input name built from the controller index and
        /// gamepad input, and passes the gamepad input along as well.
        /// </summary>
        public static bool VerifySetButtonHotkeyBinding(ProxyButton button, int controllerIndex,
            InputController.EGamepadInput gamepadInput)
        {
            if (Debug.Verify(button != null))
            {
                button.Instance.SetHotkeyBinding(
                    InputController.GetVirtualInputName(controllerIndex, gamepadInput), gamepadInput);
                return true;
            }

            return false;
        }

        #endregion //Button Wrapper

        /// <summary>
        /// The URL string is fixed when the handler is set, so each click opens that same address.
        /// </summary>
        public static void VerifySetOpenUrl(ProxyButton button, string url)
        {
            VerifySetButtonClickHandler(button, delegate ()
            {
                ClientController.Instance.OpenUrl(url);
            });
        }

        /// <summary>
        /// getUrl is called on every click, so the address can change between clicks; a null getUrl
        /// leaves the current click handler untouched.
        /// </summary>
        public static void VerifySetOpenUrl(ProxyButton button, Func<string> getUrl)
        {
            if (Debug.Verify(getUrl != null))
            {
                VerifySetButtonClickHandler(button, delegate ()
                {
                    ClientController.Instance.OpenUrl(getUrl());
                });
            }
        }

        /// <summary>
        /// These overloads give the same behaviour for a bare XButton, going through
        /// XButton.VerifySetClickAction instead of a proxy.
        /// </summary>
        public static void VerifySetOpenUrl(XButton button, string url)
        {
            XButton.VerifySetClickAction(button, delegate ()
            {
                ClientController.Instance.OpenUrl(url);
            });
        }

        public static void VerifySetOpenUrl(XButton button, Func<string> getUrl)
        {
            if (Debug.Verify(getUrl != null))
            {
                XButton.VerifySetClickAction(button, delegate ()
                {
                    ClientController.Instance.OpenUrl(getUrl());
                });
            }
        }
    }
}
