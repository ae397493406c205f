/*
 * Binds the game options toggles and reset buttons to settings held on the ClientController
 * singleton. Each time the panel is shown, Show copies each stored setting into its toggle while
 * the toggle's handler is detached, then reattaches a handler. That handler writes the toggle's
 * state straight back to ClientController, so a change takes effect as soon as the toggle flips.
 * The two reset buttons go through GameDialog confirmations, and each button stays disabled until
 * its dialog is answered or the reset completes.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
  public class OptionsGamePanel : XPanel
  {
    /// <summary>
    /// On means Hard and off means Easy; interactable only when player data is loaded.
    /// </summary>
    public ProxyToggle DifficultyToggle;
    /// <summary>
    /// Shown only when ClientController reports QMode as available.
    /// </summary>
    public ProxyToggle QModeToggle;
    public ProxyToggle VerticalDeckEditorToggle;
    public ProxyToggle DisplayFeaturedDecksToggle;
    public ProxyToggle SmoothScrollToggle;
    public ProxyToggle ScreenShakeToggle;
    public ProxyToggle LeftToRightHandToggle;
    /// <summary>
    /// Interactable only while logged in and the MainMenu2 scene singleton exists, and disabled
    /// while its confirmation dialog is open.
    /// </summary>
    public ProxyButton ResetGamesButton;
    public ProxyButton ResetWarningsButton;

    protected override void Awake()
    {
      base.Awake();
    }

    public override void Show(bool immediate = false)
    {
      base.Show(immediate);
      // Counts as logged in only when the client controller exists and has loaded player data;
      // this gates the difficulty toggle and the reset-games button.
      bool isLoggedIn = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData;
      if (XDebug.Verify(DifficultyToggle != null))
      {
        // The handler is detached before isOn is assigned, so loading the stored value cannot
        // reach onDifficultyChanged and call SetDifficulty again. Every toggle block below repeats
        // this detach, assign, reattach order.
        DifficultyToggle.SetValueChanged(null);
        DifficultyToggle.isOn = GlobalSingleton<ClientController>.Instance.Difficulty == GameDifficulty.Hard;
        DifficultyToggle.interactable = isLoggedIn;
        DifficultyToggle.SetValueChanged(onDifficultyChanged);
      }
      if (XDebug.Verify(QModeToggle != null))
      {
        bool available = GlobalSingleton<ClientController>.Instance.QModeAvailable;
        bool enabled = GlobalSingleton<ClientController>.Instance.QModeEnabled;
        // When QMode is unavailable the toggle is hidden, and this call attaches no handler to it.
        QModeToggle.gameObject.SetActive(available);
        if (available)
        {
          QModeToggle.SetValueChanged(null);
          QModeToggle.isOn = enabled;
          QModeToggle.interactable = true;
          QModeToggle.SetValueChanged(onQModeChanged);
        }
      }
      if (XDebug.Verify(LeftToRightHandToggle != null))
      {
        LeftToRightHandToggle.SetValueChanged(null);
        LeftToRightHandToggle.isOn = GlobalSingleton<ClientController>.Instance.AutoArrangeHand;
        LeftToRightHandToggle.interactable = true;
        LeftToRightHandToggle.SetValueChanged(onLeftToRightHandChanged);
      }
      if (XDebug.Verify(VerticalDeckEditorToggle != null))
      {
        VerticalDeckEditorToggle.SetValueChanged(null);
        VerticalDeckEditorToggle.isOn = GlobalSingleton<ClientController>.Instance.VerticalDeckEditor;
        VerticalDeckEditorToggle.interactable = true;
        VerticalDeckEditorToggle.SetValueChanged(onVerticalDeckEditorChanged);
      }
      if (XDebug.Verify(DisplayFeaturedDecksToggle != null))
      {
        DisplayFeaturedDecksToggle.SetValueChanged(null);
        DisplayFeaturedDecksToggle.isOn = GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks;
        DisplayFeaturedDecksToggle.interactable = true;
        // Unlike the other toggles, this handler stores the passed value instead of rereading the
        // toggle.
        DisplayFeaturedDecksToggle.SetValueChanged((bool value) =>
        {
          GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks = value;
        });
      }
      if (XDebug.Verify(SmoothScrollToggle != null))
      {
        SmoothScrollToggle.SetValueChanged(null);
        SmoothScrollToggle.isOn = GlobalSingleton<ClientController>.Instance.SmoothScroll;
        SmoothScrollToggle.interactable = true;
        SmoothScrollToggle.SetValueChanged(onSmoothScrollChanged);
      }
      if (XDebug.Verify(ScreenShakeToggle != null))
      {
        ScreenShakeToggle.SetValueChanged(null);
        ScreenShakeToggle.isOn = GlobalSingleton<ClientController>.Instance.ScreenShake;
        ScreenShakeToggle.interactable = true;
        ScreenShakeToggle.SetValueChanged(onScreenShakeChanged);
      }
      // Click handlers are rebound on every Show, and the reset-games button's enabled state is
      // recomputed each time.
      ProxyButton.VerifySetButtonClickHandler(ResetGamesButton, onClickResetGamesButton);
      ProxyButton.VerifySetButtonClickHandler(ResetWarningsButton, resetWarnings);
      ProxyButton.VerifySetButtonInteractable(ResetGamesButton, isLoggedIn && SceneSingleton<MainMenu2>.IsInstantiated);
    }

    public override void Hide(bool immediate = false)
    {
      applySettings();
      base.Hide(immediate);
    }

    private void onDifficultyChanged(bool value)
    {
      // Ignores the passed value and maps the toggle's current isOn to Hard or Easy.
      if (XDebug.Verify(DifficultyToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.SetDifficulty(DifficultyToggle.isOn ? GameDifficulty.Hard : GameDifficulty.Easy);
      }
    }

    private void onQModeChanged(bool value)
    {
      if (XDebug.Verify(QModeToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.QModeEnabled = QModeToggle.isOn;
      }
    }

    private void onLeftToRightHandChanged(bool value)
    {
      if (XDebug.Verify(LeftToRightHandToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.AutoArrangeHand = LeftToRightHandToggle.isOn;

        // Outside a game scene only the setting is stored. During a game the front player's hand
        // is laid out again at once, so the new arrangement shows without waiting for the hand to
        // change.
        if (SceneSingleton<GameController>.IsInstantiated)
        {
          Player player = SceneSingleton<GameController>.Instance.FrontPlayer;
          if (XDebug.Verify(player != null))
          {
            BaseHand hand = player.Hand;
            if (XDebug.Verify(hand != null))
            {
              hand.AdjustCardPositions(false);
            }
          }
        }
      }
    }

    private void onVerticalDeckEditorChanged(bool value)
    {
      if (XDebug.Verify(VerticalDeckEditorToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.VerticalDeckEditor = VerticalDeckEditorToggle.isOn;
      }
    }

    private void onSmoothScrollChanged(bool value)
    {
      if (XDebug.Verify(SmoothScrollToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.SmoothScroll = SmoothScrollToggle.isOn;
      }
    }

    private void onScreenShakeChanged(bool value)
    {
      if (XDebug.Verify(ScreenShakeToggle != null))
      {
        GlobalSingleton<ClientController>.Instance.ScreenShake = ScreenShakeToggle.isOn;
      }
    }

    private void onClickResetGamesButton()
    {
      // Disabled so a second click cannot open another confirmation; either the cancel handler or
      // the reset completion callback re-enables it.
      ResetGamesButton.Instance.interactable = false;
      GameDialog.Show(Localization.Get("ResetGamesDialogMessage"), Localization.Get("OK"), (token) => onClickResetGamesOk(token), Localization.Get("Cancel"), (token) => onClickResetGamesCancel(token));
    }

    private void onClickResetGamesOk(int token)
    {
      // The confirmation dialog stays open until ResetInProgressGames calls back. Only then is the
      // success message shown, the confirmation hidden by its token and the button re-enabled.
      GlobalSingleton<ClientController>.Instance.ResetInProgressGames(this, () => {
        GameDialog.Show(Localization.Get("Success"), 1f);
        GameDialog.Hide(token);
        ResetGamesButton.Instance.interactable = true;
      });
    }

    private void onClickResetGamesCancel(int token)
    {
      // Nothing is reset; the dialog is closed and the button is restored.
      GameDialog.Hide(token);
      ResetGamesButton.Instance.interactable = true;
    }

    private void resetWarnings()
    {
      // Uses the same lock-while-open pattern as the reset-games button, with a single OK choice
      // that clears the coin-limit warning preferences.
      ResetWarningsButton.Instance.interactable = false;
      GameDialog.Show(Localization.Get("Reset"), Localization.Get("OK"), (token) => {
        GameDialog.Hide(token);
        CoinLimitWarning.ClearPreferences();
        ResetWarningsButton.Instance.interactable = true;
      }, 0);
    }

    private void applySettings()
    {
    }
  }
}
