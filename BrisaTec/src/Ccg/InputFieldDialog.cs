using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class InputFieldDialog : MonoBehaviour
    {
        public Camera myCamera;

        public Text titleLabel;
        public Text promptLabel;
        public InputField inputField;
        public Button okButton;
        public Button cancelButton;

        public void Start()
        {
            // Starts hidden and with its camera off until Show is called.
            Hide();
        }

        public delegate void InputFieldDialogDelegate( string value );

        /// <summary>
        /// Each Show replaces both handlers; they are not cleared on hide.
        /// </summary>
        InputFieldDialogDelegate onOkDel;
        InputFieldDialogDelegate onCancelDel;

        /// <summary>
        /// Prompts the user for a string value.
        /// Triggers 'onOk' if they click okay and 'onCancel' if they cancel.
        /// </summary>
        /// <param name="title">Box title. Can be null.</param>
        /// <param name="prompt">Text prompt. Can be null.</param>
        /// <param name="onOk">Called on okay with text value.</param>
        /// <param name="onCancel">Called on cancel</param>
        /// <param name="defaultValue">Default text</param>
        public void Show( string title, string prompt, InputFieldDialogDelegate onOk, InputFieldDialogDelegate onCancel, string defaultValue = "" )
        {
            // The object is activated before its labels and field are filled.
            gameObject.SetActive( true );
            titleLabel.text = title;
            promptLabel.text = prompt;
            inputField.text = defaultValue;

            onOkDel = onOk;
            onCancelDel = onCancel;

            myCamera.enabled = true;
        }

        public void Hide()
        {
            myCamera.enabled = false;
            gameObject.SetActive( false );
        }

        public void OnPressOkay()
        {
            Hide();
            // Hide runs before the callback, so a handler that calls Show again for a new prompt
            // leaves the dialog visible instead of having it hidden right after.
            onOkDel( inputField.text );
        }
        public void OnPressCancel()
        {
            Hide();
            // Cancel always passes null rather than the typed text.
            onCancelDel( null );
        }
    }
}
