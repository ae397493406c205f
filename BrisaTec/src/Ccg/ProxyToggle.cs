/*
 * Wraps an XToggle prefab instance and adds text, layout, navigation and event settings on top of
 * it. Each configuration property stores its serialized value and calls RefreshText, RefreshLayout
 * or UpdateNavigation, and these change the instance only once it exists. When an instance is set
 * up, InitializeInstance applies Defaults and then all three refreshes. Value-change listeners
 * live on the proxy's own events object, which the instance forwards to. RefreshProxyInstance
 * carries the live group, interactable, isOn and event object across a rebuild, and the static
 * Verify helpers null-check a proxy before acting on it.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxyToggle : ProxyPrefabBase<XToggle>, IRefreshText
    {
        #region Serialized Fields

        /// <summary>
        /// Starting state that updateInstanceFromDefaults pushes onto a fresh instance; the
        /// initializer makes a new proxy interactable, with no group and switched off.
        /// </summary>
        [SerializeField]
        private DefaultFields Defaults = new DefaultFields() { interactable = true };

        [SerializeField]
        private bool _CapitalizeText = false;

        [SerializeField]
        private bool _LocalizeText = true;

        /// <summary>
        /// Used as a localization key when _LocalizeText is set and the string is non-empty;
        /// otherwise it is shown as is.
        /// </summary>
        [SerializeField, TextArea(3, 10)]
        public string _Text = null;

        /// <summary>
        /// A negative size, such as the default -1, leaves each text component's own font size
        /// untouched.
        /// </summary>
        [SerializeField]
        public int _TextSize = -1;

        [SerializeField]
        public bool _TextSizeBestFit = true;

        /// <summary>
        /// Min and max are written only when _TextSizeBestFitMax is above zero; at the default 0
        /// the text components keep their own best-fit range.
        /// </summary>
        [SerializeField]
        public int _TextSizeBestFitMin = 0;

        [SerializeField]
        public int _TextSizeBestFitMax = 0;

        [SerializeField]
        public bool _WordWrapAffected = false;

        /// <summary>
        /// Read only when _WordWrapAffected is set: any value above zero turns wrapping on for UI
        /// Text, while Typogenic text receives the number itself.
        /// </summary>
        [SerializeField]
        public float _WordWrap = 0;

        [SerializeField]
        public bool _TextColorAffected = false;

        [SerializeField]
        public Color _TextColor = Color.white;

        [SerializeField]
        public LayoutStyle _Layout = LayoutStyle.Left;

        /// <summary>
        /// NaN means no override; any other value replaces the bottom offset of the button's
        /// RectTransform in RefreshLayout.
        /// </summary>
        [SerializeField]
        public float _ButtonOffsetMinOverride = float.NaN;

        [SerializeField]
        public Selectable _NavigationPrevious = null;

        [SerializeField]
        public Selectable _NavigationNext = null;

        #endregion

        #region Events

        [Serializable]
        public class ToggleEvents
        {
            public Toggle.ToggleEvent onValueChanged = new Toggle.ToggleEvent();
        }

        /// <summary>
        /// Listeners added here survive instance rebuilds, because each new instance forwards its
        /// changes to this object in InitializeInstance.
        /// </summary>
        [SerializeField]
        private ToggleEvents events = null;

        #endregion

        #region Public Properties

        /// <summary>
        /// group, interactable, isOn and Icon read and write the live instance directly, so they
        /// need an instantiated proxy and bypass Defaults.
        /// </summary>
        public ToggleGroup group
        {
            get
            {
                return Instance.group;
            }
            set
            {
                Instance.group = value;
            }
        }

        public bool interactable
        {
            get
            {
                return Instance.interactable;
            }
            set
            {
                Instance.interactable = value;
            }
        }

        public bool isOn
        {
            get
            {
                return Instance.isOn;
            }
            set
            {
                Instance.isOn = value;
            }
        }

        public Image Icon
        {
            get
            {
                return Instance.Icon;
            }
            set
            {
                Instance.Icon = value;
            }
        }

        /// <summary>
        /// Every text-related setter stores the value and calls RefreshText; before an instance
        /// exists the value is only kept, and InitializeInstance applies it later.
        /// </summary>
        public bool CapitalizeText
        {
            get { return _CapitalizeText; }
            set
            {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        public bool LocalizeText
        {
            get { return _LocalizeText; }
            set
            {
                _LocalizeText = value;
                RefreshText();
            }
        }

        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                RefreshText();
            }
        }

        public int TextSize
        {
            get { return _TextSize; }
            set
            {
                _TextSize = value;
                RefreshText();
            }
        }

        public bool TextSizeBestFit
        {
            get { return _TextSizeBestFit; }
            set
            {
                _TextSizeBestFit = value;
                RefreshText();
            }
        }

        public int TextSizeBestFitMin
        {
            get { return _TextSizeBestFitMin; }
            set
            {
                _TextSizeBestFitMin = value;
                RefreshText();
            }
        }

        public int TextSizeBestFitMax
        {
            get { return _TextSizeBestFitMax; }
            set
            {
                _TextSizeBestFitMax = value;
                RefreshText();
            }
        }

        public bool WordWrapAffected
        {
            get { return _WordWrapAffected; }
            set
            {
                _WordWrapAffected = value;
                RefreshText();
            }
        }

        public float WordWrap
        {
            get { return _WordWrap; }
            set
            {
                _WordWrap = value;
                RefreshText();
            }
        }

        public bool TextColorAffected
        {
            get { return _TextColorAffected; }
            set
            {
                _TextColorAffected = value;
                RefreshText();
            }
        }

        public Color TextColor
        {
            get { return _TextColor; }
            set
            {
                _TextColor = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Layout and ButtonOffsetMinOverride re-run RefreshLayout instead of RefreshText.
        /// </summary>
        public LayoutStyle Layout
        {
            get { return _Layout; }
            set
            {
                _Layout = value;
                RefreshLayout();
            }
        }

        public float ButtonOffsetMinOverride
        {
            get { return _ButtonOffsetMinOverride; }
            set
            {
                _ButtonOffsetMinOverride = value;
                RefreshLayout();
            }
        }

        public Selectable NavigationPrevious
        {
            get
            {
                return _NavigationPrevious;
            }
            set
            {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public Selectable NavigationNext
        {
            get
            {
                return _NavigationNext;
            }
            set
            {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        public ToggleEvents Events
        {
            get { return events; }
            set { events = value; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resolves the display string once, localizing and then upper-casing it. It then writes
        /// that string, with the size, fit, colour and wrap settings, to every UI Text under the
        /// instance (inactive ones included) and to the first active TypogenicText. Example: _Text
        /// "Play" with localization and capitalization both on gives Localization.Get("Play") in
        /// upper case.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                string text = LocalizeText && !string.IsNullOrEmpty(_Text) ? Localization.Get(_Text) : _Text;
                if (_CapitalizeText)
                {
                    text = text.ToUpper();
                }

                var textFields = Instance.gameObject.GetComponentsInChildren<Text>(true);
                foreach (var textField in textFields)
                {
                    if (TextSize >= 0)
                    {
                        textField.fontSize = TextSize;
                    }
                    textField.resizeTextForBestFit = TextSizeBestFit;
                    // With best fit on, text that overflows vertically is truncated so the resize
                    // can shrink it; with best fit off, text may spill past the box.
                    if (TextSizeBestFit)
                    {
                        if (TextSizeBestFitMax > 0)
                        {
                            textField.resizeTextMinSize = TextSizeBestFitMin;
                            textField.resizeTextMaxSize = TextSizeBestFitMax;
                        }
                        textField.verticalOverflow = VerticalWrapMode.Truncate;
                    }
                    else
                    {
                        textField.verticalOverflow = VerticalWrapMode.Overflow;
                    }
                    textField.text = text;
                    if (TextColorAffected)
                    {
                        textField.color = TextColor;
                    }
                    if (WordWrapAffected)
                    {
                        textField.horizontalOverflow = WordWrap > 0 ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
                    }
                }

                // GetComponentInChildren without includeInactive finds only the first component,
                // and only on an active object, unlike the Text search above.
                var typogenicFields = Instance.gameObject.GetComponentInChildren<TypogenicText>();
                if (typogenicFields != null)
                {
                    typogenicFields.Text = text;
                    if (TextSize >= 0)
                    {
                        typogenicFields.Size = TextSize;
                    }
                    if (TextColorAffected)
                    {
                        // Only the top-left corner colour is set on Typogenic text.
                        typogenicFields.ColorTopLeft = TextColor;
                    }
                    if (WordWrapAffected)
                    {
                        typogenicFields.WordWrap = WordWrap;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the button graphic, found through its AspectRatioFitter, to one side and puts the
        /// label on the other. Nothing happens unless the fitter's RectTransform, a
        /// ToggleLabelAnchor and a Text are all found under the instance.
        /// </summary>
        private void RefreshLayout()
        {
            if (IsInstantiated)
            {
                var AspectRatioFitter = Instance.gameObject.GetComponentInChildren<AspectRatioFitter>();
                if (AspectRatioFitter != null)
                {
                    var rectTransform = AspectRatioFitter.GetComponent<RectTransform>();
                    var tlabelAnchor = Instance.gameObject.GetComponentInChildren<ToggleLabelAnchor>();
                    var textField = Instance.gameObject.GetComponentInChildren<Text>();
                    if (rectTransform != null && tlabelAnchor != null && textField != null)
                    {
                        if (Layout == LayoutStyle.Left)
                        {
                            // Left layout: pivot and both anchors sit on the left edge and stretch
                            // full height, so the button hugs the left and the label sits to its
                            // right with left-aligned text.
                            rectTransform.pivot = new Vector2(0, 0.5f);
                            rectTransform.anchorMin = new Vector2(0, 0);
                            rectTransform.anchorMax = new Vector2(0, 1);
                            rectTransform.anchoredPosition = new Vector2(0, 0);
                            tlabelAnchor.Anchor = ToggleLabelAnchor.LabelAnchor.Right;
                            textField.alignment = TextAnchor.MiddleLeft;
                        }
                        else
                        {
                            // Right layout mirrors the left one: anchors on the right edge, label
                            // to the left and right-aligned text.
                            rectTransform.pivot = new Vector2(1, 0.5f);
                            rectTransform.anchorMin = new Vector2(1, 0);
                            rectTransform.anchorMax = new Vector2(1, 1);
                            rectTransform.anchoredPosition = new Vector2(1, 0);
                            tlabelAnchor.Anchor = ToggleLabelAnchor.LabelAnchor.Left;
                            textField.alignment = TextAnchor.MiddleRight;
                        }
                        // Example: an override of 4 keeps offsetMin.x and sets offsetMin.y to 4,
                        // which moves the button's bottom edge 4 units up from its stretched
                        // anchors.
                        if (!float.IsNaN(ButtonOffsetMinOverride))
                        {
                            rectTransform.offsetMin = new Vector2(rectTransform.offsetMin.x, ButtonOffsetMinOverride);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes next before previous to the shared ProxySelectable helper; both links are sent
        /// again whenever either one changes.
        /// </summary>
        private void UpdateNavigation()
        {
            ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        private void updateInstanceFromDefaults()
        {
            if (IsInstantiated)
            {
                Instance.group = Defaults.group;
                Instance.interactable = Defaults.interactable;
                Instance.isOn = Defaults.isOn;
            }
        }

        /// <summary>
        /// Rebuilds the instance and keeps its runtime state. Group, interactable, isOn and the
        /// onValueChanged event object are read from the old instance, which is then destroyed and
        /// recreated, and those values are written back over whatever the new instance was given.
        /// If no instance existed before, nothing is restored.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            Toggle.ToggleEvent evnt = null;

            var group = Defaults.group;
            bool interactable = Defaults.interactable;
            bool isOn = Defaults.isOn;

            bool instantiated = IsInstantiated;
            
            if(instantiated)
            {
                group = Instance.group;
                interactable = Instance.interactable;
                isOn = Instance.isOn;
                evnt = Instance.onValueChanged;
            }

            DestroyInstance();
            CreateProxyInstance();

            if (IsInstantiated && instantiated)
            {
                Instance.group = group;
                Instance.interactable = interactable;
                Instance.isOn = isOn;
                // Reassigning the captured event object carries over every listener the old
                // instance's event had, not just the forwarding one.
                if(evnt != null)
                    Instance.onValueChanged = evnt;
            }
        }

        /// <summary>
        /// The base call comes first because Instance is usable only after it. Then the forwarding
        /// listener is attached, and Defaults, layout, text and navigation are applied in that
        /// order.
        /// </summary>
        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);
            if (IsInstantiated)
            {
                // Forwards the instance's value changes to the proxy's serialized events, where
                // SetValueChanged registers its listener.
                Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);
                updateInstanceFromDefaults();
                RefreshLayout();
                RefreshText();
                UpdateNavigation();
            }
        }

        /// <summary>
        /// The one listener registered through SetValueChanged, kept so it can be removed when it
        /// is replaced.
        /// </summary>
        internal UnityAction<bool> onValueChangedAction = null;
        /// <summary>
        /// Keeps at most one listener on events.onValueChanged: the previous one is removed before
        /// the new one is added, and passing null only clears it.
        /// </summary>
        public void SetValueChanged(UnityAction<bool> action)
        {
            if(onValueChangedAction != null)
            {
                events.onValueChanged.RemoveListener(onValueChangedAction);
                onValueChangedAction = null;
            }

            if(action != null)
            {
                onValueChangedAction = action;
                events.onValueChanged.AddListener(onValueChangedAction);
            }
        }

        public enum LayoutStyle
        {
            Left,
            Right
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Each Verify helper does nothing on a null toggle; the ones that return bool report
        /// whether the action was applied.
        /// </summary>
        public static bool VerifySetValueChangedAction(ProxyToggle toggle, UnityAction<bool> action)
        {
            if (XDebug.Verify(toggle != null))
            {
                toggle.SetValueChanged(action);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Writes to the live instance directly, so the toggle must already be instantiated.
        /// </summary>
        public static bool VerifySetInteractable(ProxyToggle toggle, bool value)
        {
            if (XDebug.Verify(toggle != null))
            {
                toggle.Instance.interactable = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Activates or deactivates the proxy's own GameObject, which holds the instance.
        /// </summary>
        public static void VerifySetActive(ProxyToggle toggle, bool value)
        {
            if (XDebug.Verify(toggle != null))
            {
                toggle.gameObject.SetActive(value);
            }
        }

        public static void VerifySetOn(ProxyToggle toggle, bool value)
        {
            if (XDebug.Verify(toggle != null))
            {
                toggle.isOn = value;
            }
        }


        #endregion

        #region Member Structs

        [Serializable]
        public struct DefaultFields
        {
            public ToggleGroup group;
            public bool interactable;
            public bool isOn;
        }

        #endregion
    }

    /// <summary>
    /// Non-generic subclass of ProxySelectable for XToggle; it adds no members.
    /// </summary>
    public class ProxyToggleSelectable : ProxySelectable<XToggle>
    {
    }
}
