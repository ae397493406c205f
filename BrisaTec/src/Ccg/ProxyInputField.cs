/*
 * Wraps an XInputField instance and keeps its initial text, placeholder, font sizing, alignment,
 * validation and navigation in serialized fields. Styling is applied by UpdateInstance, the
 * entered text by UpdateText, the placeholder by RefreshText and navigation by a UiNavigation
 * component; each of these does nothing until an instance exists. InitializeInstance runs them in
 * order for a new instance. RefreshProxyInstance rebuilds the instance while keeping its event
 * objects and the text the user typed. Static helpers null-check a proxy before changing
 * interactability or visibility, or before replacing end-edit and value-changed handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

using BrisaTec.Util;

using Debug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Proxy to CommonInputField prefab.
    /// Offers the ability to configure the input field in the inspector.
    /// Supports play mode while editing. (ExecuteInEditMode)
    /// </summary>
    [ExecuteInEditMode]
    public class ProxyInputField : ProxyPrefabBase<XInputField>, IRefreshText
    {
        [SerializeField]
        bool _CapitalizeText = true;

        public bool CapitalizeText
        {
            get { return _CapitalizeText; }
            set
            {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Placeholder localization is controlled separately from localization of the entered text.
        /// </summary>
        [SerializeField]
        bool _LocalizePlaceholder = true;

        public bool LocalizePlaceholder
        {
            get { return _LocalizePlaceholder; }
            set
            {
                _LocalizePlaceholder = value;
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
        /// Before an instance exists the getter returns _InitialText. The setter goes through
        /// UpdateText, which writes only to an existing instance and never changes _InitialText.
        /// </summary>
        public string Text
        {
            get { return IsInstantiated ? Instance.text : _InitialText; }
            set { UpdateText(value, LocalizeText); }
        }

        /// <summary>
        /// Applied to each new instance in InitializeInstance, localized when LocalizeText is on.
        /// </summary>
        [SerializeField]
        [TextArea(3, 10)]
        string _InitialText;

        [SerializeField]
        [TextArea(3, 10)]
        string _PlaceholderText;

        public string PlaceholderText
        {
            get { return _PlaceholderText; }
            set
            {
                _PlaceholderText = value;
                RefreshText();
            }
        }

        [SerializeField]
        bool _BestFit;

        public bool BestFit
        {
            get
            {
                return _BestFit;
            }

            set
            {
                this._BestFit = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        float _FontSize;

        public float FontSize
        {
            get
            {
                return _FontSize;
            }

            set
            {
                this._FontSize = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        float _MinFontSize;

        public float MinResizeFontSize
        {
            get
            {
                return _MinFontSize;
            }

            set
            {
                this._MinFontSize = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        float _MaxFontSize;

        public float MaxFontSize
        {
            get
            {
                return _MaxFontSize;
            }

            set
            {
                this._MaxFontSize = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        bool _EnableClearTextButton;

        public bool EnableClearTextButton
        {
            get
            {
                return _EnableClearTextButton;
            }

            set
            {
                this._EnableClearTextButton = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        InputField.CharacterValidation _CharacterValidation;

        public InputField.CharacterValidation CharacterValidation
        {
            get { return this._CharacterValidation; }

            set
            {
                this._CharacterValidation = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        InputField.ContentType _ContentType;

        public InputField.ContentType ContentType
        {
            get { return this._ContentType; }

            set
            {
                this._ContentType = value;
                UpdateInstance();
            }
        }

        /// <summary>
        /// Applied to both the text and the placeholder so that the two line up.
        /// </summary>
        [SerializeField]
        TextAnchor _TextAnchor = TextAnchor.MiddleLeft;

        public TextAnchor TextAnchor
        {
            // Once an instance exists, the getter reports the text component's actual alignment,
            // which can differ from the stored field.
            get { return IsInstantiated ? Instance.InputField.textComponent.alignment : _TextAnchor; }
            set
            {
                this._TextAnchor = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        XInputFieldEvents events;

        public XInputFieldEvents Events
        {
            get { return this.events; }
            set { this.events = value; }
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
        /// Pushes all stored styling into the instance. Sizing follows the same rules as the button
        /// proxy: zero keeps the prefab's values, and the bounds are written only when MaxFontSize
        /// is above zero. Alignment, validation, content type and the clear button follow.
        /// </summary>
        private void UpdateInstance()
        {
            if (IsInstantiated)
            {
                var textComponent = Instance.InputField.textComponent;
                if (textComponent != null)
                {
                    if (_FontSize > 0)
                    {
                        textComponent.fontSize = (int)_FontSize;
                    }

                    textComponent.resizeTextForBestFit = _BestFit;

                    if (_BestFit)
                    {
                        if (_MaxFontSize > 0)
                        {
                            textComponent.resizeTextMinSize = (int)_MinFontSize;
                            textComponent.resizeTextMaxSize = (int)_MaxFontSize;
                        }

                        textComponent.verticalOverflow = VerticalWrapMode.Overflow;
                    }
                    else
                    {
                        textComponent.verticalOverflow = VerticalWrapMode.Truncate;
                    }

                    textComponent.alignment = _TextAnchor;
                }

                var placeholderComponent = Instance.InputField.placeholder;
                if (placeholderComponent != null)
                {
                    // The placeholder gets the same font size and alignment, but not the best-fit
                    // settings.
                    var placeholderText = placeholderComponent.gameObject.GetComponentInChildren<Text>();

                    if (placeholderText != null && _FontSize > 0)
                    {
                        placeholderText.fontSize = (int)_FontSize;
                    }

                    if (placeholderText != null)
                    {
                        placeholderText.alignment = _TextAnchor;
                    }
                }

                Instance.characterValidation = CharacterValidation;
                Instance.contentType = ContentType;

                Instance.EnableClearTextButton = EnableClearTextButton;
            }
        }

        /// <summary>
        /// Reuses an existing UiNavigation on the input field's GameObject and adds one only if it
        /// is missing, so repeated calls do not stack components.
        /// </summary>
        private void UpdateNavigation()
        {
            if (IsInstantiated)
            {
                var textComponent = Instance.InputField;
                if (textComponent != null)
                {
                    var navigation = textComponent.gameObject.GetComponent<UiNavigation>();
                    if (navigation == null)
                    {
                        navigation = textComponent.gameObject.AddComponent<UiNavigation>();
                    }

                    navigation.Next = NavigationNext;
                    navigation.Previous = NavigationPrevious;
                }
            }
        }

        /// <summary>
        /// Updates only the placeholder and leaves the entered text alone. The placeholder's Text
        /// has to sit on the placeholder's own GameObject, because GetComponent does not search
        /// children.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                // Unlike UpdateText, this runs the lookup without first checking for an empty
                // string.
                var processedText = LocalizePlaceholder ? Localization.Get(PlaceholderText) : PlaceholderText;

                if (_CapitalizeText)
                {
                    processedText = processedText.ToUpper();
                }

#pragma warning disable UNT0007
                if (Instance != null && Instance.placeholder != null && Instance.placeholder.gameObject != null)
                {
                    Text placeholderText = Instance.placeholder.gameObject.GetComponent<Text>();
                    if (placeholderText != null)
                    {
                        placeholderText.text = processedText;
                    }
                }
#pragma warning restore UNT0007
            }
        }

        /// <summary>
        /// Localizes non-empty values when localizeText is set and writes the result to the
        /// instance; nothing happens without an instance.
        /// </summary>
        private void UpdateText(string value, bool localizeText)
        {
            if (IsInstantiated)
            {
                var processedText = localizeText && !string.IsNullOrEmpty(value) ? Localization.Get(value) : value;
                Instance.text = processedText;
            }
        }

        /// <summary>
        /// Keeps the old instance's event objects and typed text across the rebuild.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            InputField.OnChangeEvent onValueChanged = null;
            InputField.SubmitEvent onEndEdit = null;
            InputField.OnValidateInput onValidateInput = null;
            string currentText = null;
            // Marks that an old instance existed, so that even an empty or null text is written
            // back.
            bool doUpdateText = false;

            if (IsInstantiated)
            {
                onValueChanged = Instance.onValueChanged;
                onValidateInput = Instance.onValidateInput;
                onEndEdit = Instance.onEndEdit;
                currentText = Instance.text;
                doUpdateText = true;
            }

            DestroyInstance();
            CreateProxyInstance();

            if (IsInstantiated)
            {
                if (onValueChanged != null) { Instance.onValueChanged = onValueChanged; }
                if (onValidateInput != null) { Instance.onValidateInput = onValidateInput; }
                if (onEndEdit != null) { Instance.onEndEdit = onEndEdit; }
                // Restored without localization because Instance.text already holds the shown
                // string. For example, a key localized to Name comes back as Name and is not
                // looked up again as a key.
                if (doUpdateText) { UpdateText(currentText, false); }
            }
        }

        /// <summary>
        /// Applies events, styling, initial text, placeholder and navigation, in that order.
        /// </summary>
        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);

            if (IsInstantiated)
            {
                Instance.AddEvents(events);

                UpdateInstance();

                UpdateText(_InitialText, LocalizeText);

                RefreshText();
                UpdateNavigation();
            }
        }

        #region InputField Wrapper

        public static bool VerifySetButtonInteractable(ProxyInputField input, bool value)
        {
            if (Debug.Verify(input != null))
            {
                input.Instance.interactable = value;
                return true;
            }

            return false;
        }

        public static void VerifySetButtonActive(ProxyInputField input, bool value)
        {
            if (Debug.Verify(input != null))
            {
                input.gameObject.SetActive(value);
                return;
            }
        }

        /// <summary>
        /// RemoveAllListeners clears listeners added in code, so the handler becomes the only one
        /// added that way; listeners set in the inspector stay.
        /// </summary>
        public static void VerifySetEndEditHandler(ProxyInputField input, UnityAction<string> handler)
        {
            if (Debug.Verify(input != null))
            {
                input.Instance.onEndEdit.RemoveAllListeners();
                input.Instance.onEndEdit.AddListener(handler);
                return;
            }
        }

        public static void VerifySetValueChangedHandler(ProxyInputField input, UnityAction<string> handler)
        {
            if (Debug.Verify(input != null))
            {
                input.Instance.onValueChanged.RemoveAllListeners();
                input.Instance.onValueChanged.AddListener(handler);
                return;
            }
        }

        #endregion //InputField Wrapper
    }
}
