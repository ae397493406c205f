/*
 * Wraps a Unity InputField in a Selectable that forwards selection, navigation and pointer events
 * to it and plays an optional sound on press, release and hover. Most properties pass straight
 * through to the wrapped field, but the text setter first filters the new value character by
 * character with Validate, using the field's current characterValidation mode. Update runs every
 * frame: it shrinks or widens the field's rect once each time EnableClearTextButton changes, and
 * shows the clear button only while clearing is enabled and there is text. XInputFieldEvents lets
 * both edit events be assigned together through AddEvents.
 */
using UnityEngine;
using Caldavo;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    public class XInputField : Selectable, IPointerDownHandler, IEventSystemHandler, IPointerUpHandler, IPointerEnterHandler
    {
        /// <summary>
        /// Must be assigned before use, because every member except IsInteractable uses it without
        /// a null check.
        /// </summary>
        public InputField InputField;     // Input field

        public string text
        {
            get
            {
                return InputField.text;
            }
            set
            {
                // Filters the value against what has been kept so far rather than the field's old
                // text, so each character is checked at the end of the partial result, and a null
                // value sets the field to empty.
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

                if (value != null)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        // The position passed is always the current end of the kept text, so
                        // "a..b" under EmailAddress becomes "a.b" because the second dot sees a
                        // dot to its left.
                        char ch = Validate(InputField.characterValidation, stringBuilder.ToString(), stringBuilder.Length, value[i]);
                        // Validate returns '\0' to mean the character is rejected, so rejected
                        // characters are dropped and do not end the loop.
                        if (ch != '\0')
                            stringBuilder.Append(ch);
                    }
                }

                // Only characterValidation is applied here, and characterLimit and onValidateInput
                // are not consulted by this setter.
                InputField.text = stringBuilder.ToString();
            }
        }

        public int characterLimit
        {
            get { return InputField.characterLimit; }

            set { InputField.characterLimit = value; }
        }

        public InputField.OnValidateInput onValidateInput
        {
            get { return InputField.onValidateInput; }
            set { InputField.onValidateInput = value; }
        }

        public InputField.CharacterValidation characterValidation
        {
            get { return InputField.characterValidation; }
            set { InputField.characterValidation = value; }
        }

        public InputField.ContentType contentType
        {
            get { return InputField.contentType;  }

            set { InputField.contentType = value; }
        }

        /// <summary>
        /// Symbols accepted in EmailAddress mode in addition to letters, digits, one '@' and dots.
        /// </summary>
        private const string kEmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";  // https://en.wikipedia.org/wiki/Email_address

        public Graphic placeholder
        {
            get { return InputField.placeholder; }
            set { InputField.placeholder = value; }
        }

        public InputField.OnChangeEvent onValueChanged
        {
            get { return InputField.onValueChanged; }
            set { InputField.onValueChanged = value; }
        }

        public bool Interactable
        {
            get { return InputField.interactable; }
            set { InputField.interactable = value; }
        }

        public InputField.SubmitEvent onEndEdit
        {
            get { return InputField.onEndEdit; }
            set { InputField.onEndEdit = value; }
        }

        public bool isFocused
        {
            get { return InputField.isFocused; }
        }

        public bool wasCanceled
        {
            get { return InputField.wasCanceled; }
        }

        public void ActivateInputField()
        {
            InputField.ActivateInputField();
        }

        // Sounds
        public MObject HoverSound;
        public MObject PressSound;
        public MObject ReleaseSound;

        // EnableCloseTextButton 
        public Button ClearTextButton;
        /// <summary>
        /// Amount subtracted from the wrapped field's right offset when the clear button is enabled
        /// and added back when it is disabled.
        /// </summary>
        public float ClearButtonSizeAdjustment;

        public bool EnableClearTextButton;
        /// <summary>
        /// Last value Update acted on, so the rect is changed once for each toggle rather than
        /// every frame, and a field that starts with clearing enabled is shrunk on its first
        /// Update.
        /// </summary>
        private bool wasEnableClearTextButton = false;

        // ClearText
        public void ClearText()
        {
            // Goes through the text setter, which gives an empty field in every validation mode.
            this.text = "";
        }

        /// <summary>
        /// Returns the character to keep, possibly with its case changed, or '\0' to reject it,
        /// where text is what precedes it and pos is where it would be inserted.
        /// </summary>
        private static char Validate(InputField.CharacterValidation characterValidation, string text, int pos, char ch)
        {
            if (characterValidation == InputField.CharacterValidation.None)
                return ch;

            if (characterValidation == InputField.CharacterValidation.Integer || characterValidation == InputField.CharacterValidation.Decimal)
            {
                // A minus already at the start blocks anything inserted before it, which cannot
                // happen from the text setter because pos is 0 there only while text is empty.
                bool leadingMinus = pos == 0 && text.Length > 0 && text[0] == '-';
                bool replacingMinus = false;

                if (!leadingMinus || replacingMinus)
                {
                    if ((ch >= '0') && (ch <= '9'))
                        return ch;
                    if ((ch == '-') && (pos == 0) || replacingMinus)
                        return ch;
                    // Decimal mode accepts a point only if text has none yet, so "1.2.3" is kept
                    // as "1.23".
                    if ((ch == '.') && characterValidation == InputField.CharacterValidation.Decimal && !text.Contains("."))
                        return ch;
                }

                return '\0';
            }

            // Only ASCII letters and digits pass, so accented letters and spaces are dropped.
            if (characterValidation == InputField.CharacterValidation.Alphanumeric)
            {
                if ((ch >= 'A') && (ch <= 'Z'))
                    return ch;
                if ((ch >= 'a') && (ch <= 'z'))
                    return ch;
                if ((ch >= '0') && (ch <= '9'))
                    return ch;

                return '\0';
            }

            // Capitalises the first letter and each letter after a space and lowercases other
            // capitals unless they follow an apostrophe, so "jOHN o'neil" becomes "John O'neil".
            if (characterValidation == InputField.CharacterValidation.Name)
            {
                if (char.IsLetter(ch))
                {
                    // Space created
                    if (char.IsLower(ch) && ((pos == 0) || (text[pos - 1] == ' ')))
                        return char.ToUpper(ch);

                    if (char.IsUpper(ch) && (pos > 0) && (text[pos - 1] != ' ') && (text[pos - 1] != '\''))
                        return char.ToLower(ch);

                    return ch;
                }

                // Single quotes like in names with an apostrophe.
                if (ch == '\'')
                {
                    // One apostrophe at most, and it may not touch a space or another apostrophe
                    // on either side.
                    if (!text.Contains("'"))
                    {
                        if (!((pos > 0) && ((text[pos - 1] == ' ') || (text[pos - 1] == '\''))) &&
                            !((pos < text.Length) && ((text[pos] == ' ') || (text[pos] == '\''))))
                        {
                            return ch;
                        }
                    }
                }

                // Same neighbour rule as the apostrophe but with no limit on count, so "Ann  Lee"
                // keeps one of the two spaces.
                if (ch == ' ')
                {
                    if (!((pos > 0) && ((text[pos - 1] == ' ') || (text[pos - 1] == '\''))) &&
                        !((pos < text.Length) && ((text[pos] == ' ') || (text[pos] == '\''))))
                    {
                        return ch;
                    }
                }

                return '\0';
            }

            if (characterValidation == InputField.CharacterValidation.EmailAddress)
            {
                if ((ch >= 'A') && (ch <= 'Z'))
                    return ch;
                if ((ch >= 'a') && (ch <= 'z'))
                    return ch;
                if ((ch >= '0') && (ch <= '9'))
                    return ch;
                // At most one '@' is kept, so "a@b@c" becomes "a@bc".
                if ((ch == '@') && (text.IndexOf('@') == -1))
                    return ch;
                if (kEmailSpecialCharacters.IndexOf(ch) != -1)
                    return ch;
                if (ch == '.')
                {
                    // With empty text the defaults let a leading dot through; otherwise both
                    // indexes are clamped into range, which at the end of the text makes both
                    // sides the last character.
                    char charToLeft = (text.Length > 0) ? text[Mathf.Clamp(pos, 0, text.Length - 1)] : ' ';
                    char charToRight = (text.Length > 0) ? text[Mathf.Clamp(pos + 1, 0, text.Length - 1)] : '\n';
                    if ((charToLeft != '.') && (charToRight != '.'))
                        return ch;
                }

                return '\0';
            }

            // Any validation mode not handled above rejects every character, so the setter would
            // leave the field empty.
            return '\0';
        }

        /// <summary>
        /// Navigation is resolved from the wrapped field, so the links set on this component are
        /// not used.
        /// </summary>
        public override Selectable FindSelectableOnDown()
        {
            return InputField.FindSelectableOnDown();
        }

        public override Selectable FindSelectableOnLeft()
        {
            return InputField.FindSelectableOnLeft();
        }

        public override Selectable FindSelectableOnRight()
        {
            return InputField.FindSelectableOnRight();
        }

        public override Selectable FindSelectableOnUp()
        {
            return InputField.FindSelectableOnUp();
        }

        /// <summary>
        /// The one override that tolerates an unassigned field, reporting it as not interactable.
        /// </summary>
        public override bool IsInteractable()
        {
            if (InputField == null)
                return false;

            return InputField.IsInteractable();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            InputField.OnDeselect(eventData);
        }

        public override void OnMove(AxisEventData eventData)
        {
            InputField.OnMove(eventData);
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            InputField.OnPointerExit(eventData);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            InputField.OnSelect(eventData);
        }

        public override void Select()
        {
            InputField.Select();
        }

        // Set off by showing buttons that are off and turning off the buttons. 
        public void Update()
        {
            if (wasEnableClearTextButton != EnableClearTextButton)
            {
                wasEnableClearTextButton = EnableClearTextButton;

                RectTransform inputFieldRect = InputField.GetComponent<RectTransform>();
                // The offset is only changed when this check passes, but the stored state was
                // already updated, so a failed check is not retried on later frames.
                if (XDebug.Verify(inputFieldRect != null, new ParamGuard()))
                {
                    if (EnableClearTextButton)
                    {
                        // Moving the right edge left by the adjustment makes room for the clear
                        // button, and the else branch moves it back by the same amount.
                        inputFieldRect.offsetMax = new Vector2(inputFieldRect.offsetMax.x - ClearButtonSizeAdjustment, inputFieldRect.offsetMax.y);
                    }
                    else
                    {
                        inputFieldRect.offsetMax = new Vector2(inputFieldRect.offsetMax.x + ClearButtonSizeAdjustment, inputFieldRect.offsetMax.y);
                    }
                }
            }

            // Checked every frame, so the button hides as soon as the text becomes empty and
            // reappears when text is entered.
            if (ClearTextButton != null)
            {
                ClearTextButton.gameObject.SetActive(EnableClearTextButton && !string.IsNullOrEmpty(text));
            }
        }

        /// <summary>
        /// The wrapped field handles the press first, and the sound plays only when one is
        /// assigned; release and hover below follow the same order.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            InputField.OnPointerDown(eventData);

            PressSound?.Play2D();
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            InputField.OnPointerUp(eventData);

            ReleaseSound?.Play2D();
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            InputField.OnPointerEnter(eventData);

            HoverSound?.Play2D();
        }

        /// <summary>
        /// Replaces both event objects on the wrapped field, so listeners on the objects it held
        /// before are no longer called, and a null argument throws.
        /// </summary>
        public void AddEvents(XInputFieldEvents events)
        {
            InputField.onValueChanged = events.OnValueChanged;
            InputField.onEndEdit = events.OnEndEdit;
        }
    }

    /// <summary>
    /// Serializable so both edit events can be filled in from a serialized field and then passed to
    /// AddEvents.
    /// </summary>
    [Serializable]
    public class XInputFieldEvents
    {
        public InputField.OnChangeEvent OnValueChanged;
        public InputField.SubmitEvent OnEndEdit;
    }
}
