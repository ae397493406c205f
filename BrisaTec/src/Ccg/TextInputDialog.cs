/*
 * Shows one shared text-input dialog with a prompt, an input field and as many buttons as the
 * prefab holds. The static Show creates the instance from the game database prefab if needed,
 * fills it from a TextInputDialogConfig, and returns a token that grows by one per call. Hide
 * closes the panel and clears the GameDialog modal state. A button without OnClick closes the
 * dialog, and leaving the input with Return or Submit clicks the first button.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class TextInputDialogConfig
  {
    public const bool IsInputSelectedInitiallyDefault = true;

    public string Prompt;
    public bool IsInputSelectedInitially = IsInputSelectedInitiallyDefault;
    public string InputInitialValue;
    public int InputCharacterLimit;
    public InputField.OnValidateInput InputCharValidate;
    public List<ButtonConfig> ButtonConfigs = new List<ButtonConfig>();
    /// <summary>
    /// Show sets this before wiring the buttons, and the cancel lambda reads it at click time, so
    /// AddCancelButton may be called before Show.
    /// </summary>
    public int Token;

    public void AddCancelButton()
    {
      ButtonConfigs.Add(new ButtonConfig()
      {
        ButtonText = Localization.Get("Cancel"),
        OnClick = () => TextInputDialog.Hide(Token),
      });
    }
  }

  public class ButtonConfig
  {
    public string ButtonText;
    public Action OnClick;
  }

  public class TextInputDialog : MonoBehaviour
  {
    public BrisaTec.Util.XPanel Panel;
    public Text Text;
    public ProxyInputField Input;
    public ProxyButton[] Buttons;

    private int token = 0;
    private static TextInputDialog instance;
    public static TextInputDialog Instance => instance;

    /// <summary>
    /// Returns false only when the prefab or its instantiated copy is missing.
    /// </summary>
    private static bool tryCreateInstance()
    {
      if (!instance.ExistsInScene())
      {
        var prefab = GameDatabase.Instance.prefabs.TextInputDialog;
        if (!XDebug.Verify(prefab != null))
          return false;

        instance = Instantiate(prefab);
        if (!XDebug.Verify(instance != null))
          return false;
      }
      return true;
    }

    public static int Show(TextInputDialogConfig config)
    {
      // -1 signals that no dialog could be created.
      if (!tryCreateInstance())
        return -1;
      return instance.show(config);
    }

    private int show(TextInputDialogConfig config)
    {
      // Each Show gets a new token, written back into the config so its callbacks can refer to
      // this showing.
      var token = config.Token = ++this.token;

      gameObject.SetActive(true);

      // The modal state is set only if not already active, with onModalEnd registered as its end
      // callback.
      if (!ModalStates.Instance.IsActive(ModalState.GameDialog))
        ModalStates.Instance.Set(ModalState.GameDialog, null, onModalEnd);

      if (XDebug.Verify(Text != null))
      {
        Text.text = config.Prompt;
      }

      UnityAction<string> onValueSubmitted = null;

      if (XDebug.Verify(Input != null))
      {
        Input.Instance.text = config.InputInitialValue;
        Input.Instance.characterLimit = config.InputCharacterLimit;
        Input.Instance.onValidateInput = config.InputCharValidate;

        // onEndEdit also fires when focus is simply lost, so the key check stops that from
        // pressing the first button.
        onValueSubmitted = (value) => 
        {
          // Trigger ok button on key enter
          if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetButtonDown("Submit"))
          {
            var evt = new PointerEventData(EventSystem.current);
            Buttons[0].Instance.OnPointerClick(evt);
          }
        };

        // Clearing first stops listeners from earlier Shows piling up on the reused field.
        Input.Instance.onEndEdit.RemoveAllListeners();
        Input.Instance.onEndEdit.AddListener(onValueSubmitted);

        if (config.IsInputSelectedInitially)
          UiNavigation.SetCurrent(Input.Instance);
      }

      XDebug.Verify(!(config.ButtonConfigs?.Count > Buttons.Length));

      // A null ButtonConfigs makes this comparison false, so no buttons are set up and the next
      // loop hides them all.
      for (int i = 0; i < config.ButtonConfigs?.Count; i++)
      {
        if (XDebug.Verify(Buttons[i] != null))
        {
          Buttons[i].gameObject.SetActive(true);
          Buttons[i].Text = config.ButtonConfigs[i].ButtonText;
          if (config.ButtonConfigs[i].OnClick != null)
          {
            var onClick = config.ButtonConfigs[i].OnClick;
            ProxyButton.VerifySetButtonClickHandler(Buttons[i], onClick.Invoke);
          }
          else
          {
            // Default handler closes the dialog
            var tok = token;
            // tok is a copy of this Show's token, captured by the handler.
            ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => defaultButtonClick(tok));
          }
        }
      }

      // Hide unused buttons
      for (int i = config.ButtonConfigs?.Count ?? 0; i < Buttons.Length; i++)
      {
        if (XDebug.Verify(Buttons[i] != null))
        {
          Buttons[i].gameObject.SetActive(false);
          // Clearing the handler stops a hidden button from firing a callback left from an earlier
          // Show.
          ProxyButton.VerifySetButtonClickHandler(Buttons[i], null);
        }
      }

      if (XDebug.Verify(Panel != null))
      {
        Panel.Show();
      }

      return this.token;
    }

    public static void Hide(int token)
    {
      if (instance != null)
        instance.hide(token);
    }

    private void hide(int token)
    {
      if (XDebug.Verify(Panel != null))
      {
        Panel.Hide();
      }

      ModalStates.Instance.Clear(ModalState.GameDialog);
    }

    private void defaultButtonClick(int tok)
    {
      Hide(tok);
    }

    private void onModalEnd()
    {
      gameObject.SetActive(false);
    }
  }
}
