// Stands in for the Unity engine's UI ScrollRect, Dropdown and InputField: they hold their values, move their content and fire their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Moves its content inside the viewport by drag and scroll; the normalized position (0..1 per axis) is measured from the content's bottom-left.</summary>
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content, m_Viewport;
        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// velocity is only stored and cleared; the content never coasts, while Unity's ScrollRect
        /// moves the content by its velocity each frame when inertia is on.
        /// </summary>
        public Vector2 velocity { get; set; }
        [field: SerializeField] public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;
        bool m_Dragging;
        Vector2 m_PointerStart, m_ContentStart;

        float Hidden(int axis) => m_Content == null ? 0f : m_Content.rect.size[axis] - viewRect.rect.size[axis];
        float ContentMin(int axis) => viewRect.InverseTransformPoint(m_Content.TransformPoint(m_Content.rect.min))[axis];

        float GetNormalized(int axis)
        {
            if (m_Content == null) return 0f;
            float hidden = Hidden(axis), offset = viewRect.rect.min[axis] - ContentMin(axis);
            return hidden <= 0f ? (offset > 0 ? 1f : 0f) : offset / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            if (m_Content == null) return;
            float hidden = Hidden(axis), wanted = viewRect.rect.min[axis] - value * hidden, delta = wanted - ContentMin(axis);
            Vector3 p = m_Content.localPosition;
            p[axis] += delta;
            if (Mathf.Abs(delta) > 0.01f) { m_Content.localPosition = p; onValueChanged.Invoke(normalizedPosition); }
        }

        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        /// <summary>Moves the content on the enabled axes and reports the new position.</summary>
        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = m_Content.anchoredPosition.x;
            if (!vertical) position.y = m_Content.anchoredPosition.y;
            if (position == m_Content.anchoredPosition) return;
            // The position is not held inside the viewport and not pulled back elastically, as
            // Unity's Clamped and Elastic movement types would do.
            m_Content.anchoredPosition = position;
            onValueChanged.Invoke(normalizedPosition);
        }

        public virtual void StopMovement() { velocity = Vector2.zero; }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) velocity = Vector2.zero; }
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            m_PointerStart = eventData.position;
            m_ContentStart = m_Content.anchoredPosition;
            m_Dragging = true;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            Canvas c = GetComponentInParent<Canvas>();
            float scale = c != null && c.scaleFactor > 0 ? c.scaleFactor : 1f;
            SetContentAnchoredPosition(m_ContentStart + (eventData.position - m_PointerStart) / scale);
        }
        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false; }
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            Vector2 d = data.scrollDelta;
            d.y = -d.y;
            if (vertical && !horizontal) { d = new Vector2(0f, Mathf.Abs(d.x) > Mathf.Abs(d.y) ? d.x : d.y); }
            if (horizontal && !vertical) { d = new Vector2(Mathf.Abs(d.y) > Mathf.Abs(d.x) ? d.y : d.x, 0f); }
            SetContentAnchoredPosition(m_Content.anchoredPosition + d * scrollSensitivity);
        }
        protected override void OnDisable() { m_Dragging = false; velocity = Vector2.zero; base.OnDisable(); }
    }

    /// <summary>A list of options, one shown as the caption; clicking shows the list built from the template.</summary>
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable] public class OptionData
        {
            [field: SerializeField] public string text { get; set; }
            [field: SerializeField] public Sprite image { get; set; }
            public OptionData() { }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] Text m_CaptionText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        GameObject m_Dropdown;
        public RectTransform template { get => m_Template; set => m_Template = value; }
        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        [field: SerializeField] public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get => m_Value; set => Set(value, true); }

        void Set(int v, bool sendCallback)
        {
            v = Mathf.Clamp(v, 0, Mathf.Max(0, m_Options.Count - 1));
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        /// <summary>Opens the list: a copy of the template under this dropdown.</summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null || m_Template == null) return;
            // Only the template is copied: no item is made for each option and no blocker is
            // placed behind the list, while Unity's Dropdown fills its list with one toggle per
            // option.
            m_Dropdown = CreateDropdownList(m_Template.gameObject);
            if (m_Dropdown == null) return;
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
        }
        public void Hide() { if (m_Dropdown != null) { DestroyDropdownList(m_Dropdown); m_Dropdown = null; } }

        protected virtual GameObject CreateDropdownList(GameObject template) => Instantiate(template, transform, false);
        protected virtual void DestroyDropdownList(GameObject dropdownList) => Destroy(dropdownList);

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        protected override void OnDisable() { Hide(); base.OnDisable(); }
    }

    /// <summary>Holds editable text: setting it enforces the character validation and limit and reports the change; ending the edit reports onEndEdit.</summary>
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        bool m_Focused;
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public ContentType contentType { get; set; }
        [field: SerializeField] public CharacterValidation characterValidation { get; set; }
        [field: SerializeField] public TouchScreenKeyboardType keyboardType { get; set; }
        [field: SerializeField] public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public OnValidateInput onValidateInput { get; set; }
        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused => m_Focused;
        public bool wasCanceled { get; private set; }

        public string text { get => m_Text; set => SetText(value, true); }

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            string s = value;
            if (characterValidation != CharacterValidation.None)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in value) { char c = Validate(sb.ToString(), ch); if (c != 0) sb.Append(c); }
                s = sb.ToString();
            }
            m_Text = characterLimit > 0 && s.Length > characterLimit ? s.Substring(0, characterLimit) : s;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        /// <summary>
        /// Simpler than Unity's rules: Name here neither changes letter case nor stops repeated
        /// spaces, and EmailAddress accepts these characters anywhere, in any order.
        /// </summary>
        char Validate(string t, char ch) => characterValidation switch
        {
            CharacterValidation.Integer => char.IsDigit(ch) || (ch == '-' && t.Length == 0) ? ch : '\0',
            CharacterValidation.Decimal => char.IsDigit(ch) || (ch == '-' && t.Length == 0) || (ch == '.' && !t.Contains('.')) ? ch : '\0',
            CharacterValidation.Alphanumeric => char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0',
            CharacterValidation.Name => char.IsLetter(ch) || ch == ' ' || ch == '\'' ? ch : '\0',
            CharacterValidation.EmailAddress => char.IsLetterOrDigit(ch) || "@.-_+!#$%&'*/=?^`{|}~".IndexOf(ch) >= 0 ? ch : '\0',
            _ => ch,
        };

        void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>
        /// Focusing only sets a flag: no keyboard input reaches the text and no caret or selection
        /// is drawn, while Unity's InputField edits its text from typed input.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { m_Focused = true; wasCanceled = false; } }
        public void DeactivateInputField() { if (!m_Focused) return; m_Focused = false; onEndEdit.Invoke(m_Text); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !m_Focused) ActivateInputField(); }
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
    }
}
