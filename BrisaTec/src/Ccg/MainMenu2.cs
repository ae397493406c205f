/*
 * Runs the card game's main menu scene. It holds a set of small serializable panel helpers, such
 * as login, alerts, announcements, message box and status icon. It also keeps a table of show and
 * hide behaviors keyed by EPanel, and drives the login and reconnect flow. Screens are entries on
 * ClientController's panel stack: ShowPanel hides or re-shows every other registered panel
 * according to the shown panel's companion, cohabitable and prior sets and then moves it to the
 * top, while PopPanel removes an entry and calls its hide callback. Start must build that table
 * before anything shows or pops a panel. Login attempts clear the stack, show the cancellable
 * connecting modal, and end in onLogin or onConnectFail, after which onGetPlayerData picks the
 * screen once player data and inventory have both arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Caldavo;






namespace BrisaTec.Ccg {
/// <summary>
/// Scene singleton for the main menu. The panel helpers declared inside it are plain serializable
/// classes, not MonoBehaviours, so Unity fills their references from the inspector but never calls
/// their Start or Update; this class calls them from its own Start and Update instead.
/// </summary>
[Serializable]
public class MainMenu2:SceneSingleton<MainMenu2>
{
#region Delegates

#endregion


#region Constants

  /// <summary>
  /// Default fade time in seconds. It is also used as the delay before an overlay is switched off
  /// and before the next queued error box appears.
  /// </summary>
  private const float PanelFadeInTime = 0.25f;
  /// <summary>
  /// Alpha of the black overlay when a panel is darkened behind another one; Show fades the overlay
  /// back from this value to 0.
  /// </summary>
  private const float DarkenPanelAlpha = 0.95f;
  /// <summary>
  /// Seconds between each dot added to the connecting modal's text.
  /// </summary>
  private const float TextUpdateInterval = 0.25f;

#endregion


#region Types

/// <summary>
/// Base helper for a panel driven by a CanvasGroup. It fades alpha with a coroutine hosted on the
/// MainMenu2 singleton, can darken a black overlay Image, and keeps the shared focus list in step
/// with Show and Hide. Subclasses override Show or Hide and add a parameterless Start that
/// MainMenu2.Start calls once.
/// </summary>
[Serializable]
public class CPanel
{
#region Fields

  /// <summary>
  /// Required for every fade; the active flag of its GameObject is what IsActive reports.
  /// </summary>
  public CanvasGroup CanvasGroup;
  /// <summary>
  /// Optional black overlay. Every use checks it for null except Darken, which asserts that it is
  /// set.
  /// </summary>
  public Image DarkenOverlay;
  /// <summary>
  /// Raised at the start of Hide, and only when the panel is active at that moment.
  /// </summary>
  public EventHandler OnHideBegin;

  /// <summary>
  /// Handle of the single fade or darken coroutine for this panel. fadePanel and darkenPanel both
  /// start through it, so starting one replaces the other.
  /// </summary>
  private Coroutine fader;

#endregion


#region Properties

  /// <summary>
  /// Uses activeSelf, so a panel whose own object is on still counts as active even when a parent
  /// object is switched off.
  /// </summary>
  public bool IsActive {
    get {
      return CanvasGroup != null
        && CanvasGroup.gameObject.activeSelf;
    }
  }

#endregion


#region Methods

  /// <summary>
  /// Switches the GameObject directly, with no fade, no focus change and no OnHideBegin event.
  /// </summary>
  public void
  SetActive(
      bool value)
  {
    CanvasGroup.gameObject.SetActive(value);
  }

  /// <summary>
  /// Puts the panel into its starting state: on or off as requested, with the overlay always off. A
  /// missing CanvasGroup fails the check and the panel's active state is left alone.
  /// </summary>
  public void
  Start(
      bool enabled)
  {
    if (XDebug.Verify(CanvasGroup != null)) {
      CanvasGroup.gameObject.SetActive(enabled);
    }
    if (DarkenOverlay != null) {
      DarkenOverlay.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Fades in over the default time; subclasses that override only Show(bool) are still reached
  /// through this call.
  /// </summary>
  public virtual void
  Show()
  {
    Show(false);
  }

  /// <summary>
  /// Input is re-enabled and the panel becomes the focused one before any fade starts, so it reacts
  /// to focus even while it is still fading in.
  /// </summary>
  public virtual void
  Show(
      bool immediate)
  {
    CanvasGroup.interactable = true;
    Focus();
    // A panel that is already visible fades up from its current alpha with no delay. A hidden
    // panel starts from 0.1 so it is never fully transparent while it becomes active.
    if (IsActive) {
      // A zero time makes fadePanel stop any running fade and set alpha to 1 at once, so a
      // half-faded active panel snaps back to full.
      fadePanel(CanvasGroup.alpha, 1f, 0, 0);
      if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf) {
        // Lifts the darkening by fading the overlay from DarkenPanelAlpha to 0; darkenPanel
        // switches the overlay off when it reaches 0. With immediate set the overlay goes to 0 and
        // off at once.
        darkenPanel(MainMenu2.DarkenPanelAlpha, 0f, immediate ? 0f : PanelFadeInTime);
      }
    } else {
      if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf) {
        // A panel that was hidden drops a leftover overlay at once instead of fading it.
        DarkenOverlay.gameObject.SetActive(false);
      }
      // For example with immediate false, alpha goes from 0.1 to 1 over 0.25 seconds; with
      // immediate true it is set to 1 at once.
      fadePanel(0.1f, 1f, immediate ? 0f : PanelFadeInTime, 0f);
    }
  }

  /// <summary>
  /// Does nothing for an inactive panel. The order is notify listeners, block input, hand focus to
  /// the panel below, then fade out or switch off.
  /// </summary>
  public virtual void
  Hide(
      float duration = PanelFadeInTime)
  {
    if (IsActive) {
      if (OnHideBegin != null) {
        OnHideBegin(this, EventArgs.Empty);
      }
      CanvasGroup.interactable = false;
      Unfocus();
      // With a positive duration the panel fades out and is deactivated by the fade itself; the
      // overlay is switched off after the same delay.
      if (duration > 0)
      {
        // Fading to 0 makes fadePanelCoroutine switch the GameObject off when the fade ends.
        fadePanel(CanvasGroup.alpha, 0f, duration, 0f);
        if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf) {
          // The delay is hosted on the singleton because CPanel is not a MonoBehaviour; the
          // overlay stays visible while the panel fades and goes off together with it.
          MonoBehaviourUtil.DoAfterDelay(MainMenu2.Instance, duration,
              () => {
                DarkenOverlay.gameObject.SetActive(false);
              });
        }
      }
      else
      {
        // A zero or negative duration switches the panel off at once and leaves its alpha
        // unchanged.
        CanvasGroup.gameObject.SetActive(false);
        if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf) {
          DarkenOverlay.gameObject.SetActive(false);
        }
      }
    }
  }

  /// <summary>
  /// Maps the flag to a duration: true gives 0, which hides at once, and false gives
  /// PanelFadeInTime.
  /// </summary>
  public virtual void
  Hide(
      bool immediate)
  {
    if (immediate)
    {
      Hide(0f);
    }
    else
    {
      Hide(PanelFadeInTime);
    }
  }

  /// <summary>
  /// Dims a visible panel that still takes input, by blocking input and fading the overlay from 0
  /// to DarkenPanelAlpha. A panel that is inactive or already non-interactable is left as it is, so
  /// a darkened panel is not darkened again. Show undoes both effects.
  /// </summary>
  public void
  Darken()
  {
    if (IsActive
        && CanvasGroup.interactable) {
      if (XDebug.Verify(DarkenOverlay != null)) {
        CanvasGroup.interactable = false;
        darkenPanel(0f, DarkenPanelAlpha, PanelFadeInTime);
      }
    }
  }

  /// <summary>
  /// focusedPanelStack is a list whose last element is the focused panel. For example with [A, B],
  /// focusing A removes it, sends OnUnfocused to B and leaves [B, A] with A focused.
  /// </summary>
  public void
  Focus()
  {
    // Runs only if this panel is not already on top. That keeps focus and unfocus callbacks from
    // firing twice, and removing first keeps the panel in the list only once.
    if (!(MainMenu2.Instance.focusedPanelStack.Count > 0
          && (MainMenu2.Instance.focusedPanelStack[MainMenu2.Instance.focusedPanelStack.Count - 1] == this)))
    {
      MainMenu2.Instance.focusedPanelStack.Remove(this);
      if (MainMenu2.Instance.focusedPanelStack.Count > 0) {
        MainMenu2.Instance.focusedPanelStack[MainMenu2.Instance.focusedPanelStack.Count - 1].OnUnfocused();
      }
      MainMenu2.Instance.focusedPanelStack.Add(this);
      OnFocused();
    }
  }

  /// <summary>
  /// For example with [B, A], unfocusing A sends A OnUnfocused, leaves [B] and sends B OnFocused.
  /// For a panel not in the list, Remove finds nothing and the current top gets OnFocused again.
  /// </summary>
  public void
  Unfocus()
  {
    // Only the top panel gets OnUnfocused. After removal the new top regains focus.
    if ((MainMenu2.Instance.focusedPanelStack.Count > 0)
        && (MainMenu2.Instance.focusedPanelStack[MainMenu2.Instance.focusedPanelStack.Count - 1] == this))
    {
      OnUnfocused();
    }
    MainMenu2.Instance.focusedPanelStack.Remove(this);
    if (MainMenu2.Instance.focusedPanelStack.Count > 0) {
      MainMenu2.Instance.focusedPanelStack[MainMenu2.Instance.focusedPanelStack.Count - 1].OnFocused();
    }
  }

#endregion


#region Internal

  /// <summary>
  /// Turns on particle emission for each TouchableBorder under the panel. The call omits
  /// includeInactive, so borders on inactive children are not changed.
  /// </summary>
  protected virtual void
  OnFocused()
  {
    foreach (TouchableBorder i in CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>()) {
      i.EmitParticles = true;
    }
  }

  /// <summary>
  /// Mirror of OnFocused; subclasses may override both to react when another panel covers this one
  /// or uncovers it.
  /// </summary>
  protected virtual void
  OnUnfocused()
  {
    foreach (TouchableBorder i in CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>()) {
      i.EmitParticles = false;
    }
  }

  /// <summary>
  /// Sets the first Text found on parent or under it; when there is none the check fails and
  /// nothing changes.
  /// </summary>
  protected static void
  setChildText(
      MonoBehaviour parent,
      string text)
  {
    Text textComponent = parent.GetComponentInChildren<Text>();
    if (XDebug.Verify(textComponent != null)) {
      textComponent.text = text;
    }
  }

  /// <summary>
  /// Writes the same string to every active Text on or under parent; with no Text components the
  /// loop simply runs zero times.
  /// </summary>
  protected static void
  setAllChildrenText(
      MonoBehaviour parent,
      string text)
  {
    Text[] textComponents = parent.GetComponentsInChildren<Text>();
    if (XDebug.Verify(textComponents != null)) {
      foreach (Text i in textComponents) {
        i.text = text;
      }
    }
  }

  /// <summary>
  /// Starts or finishes a fade of CanvasGroup.alpha. The destAlpha field holds the target of the
  /// fade in progress, so a repeated call toward the same target can be recognized, and it is set
  /// to -1 when no fade is pending.
  /// </summary>
  protected void
  fadePanel(
      float startAlpha,
      float destAlpha,
      float time,
      float initialDelay = 0f)
  {
    if (XDebug.Verify(CanvasGroup != null)) {
      // A zero duration or no alpha change is applied at once. The panel ends active only when the
      // target alpha is nonzero.
      if ((time <= 0f) || (destAlpha == startAlpha)) {
        // Any fade in progress is stopped first, so it cannot overwrite the value that is set
        // next.
        MonoBehaviourUtil.SafeStopCoroutine(MainMenu2.Instance, ref fader);
        CanvasGroup.alpha = destAlpha;
        CanvasGroup.gameObject.SetActive(destAlpha != 0f);
        this.destAlpha = -1f;
      } else {
        // A fade already running toward the same target is left alone, so repeated calls do not
        // restart it from startAlpha.
        if (   fader != null
            && CanvasGroup.gameObject.activeSelf
            && this.destAlpha == destAlpha) {
          return;
        }
        // The object must be on while fading, so that a fade-in is visible from its first frame.
        CanvasGroup.gameObject.SetActive(true);
        CanvasGroup.alpha = startAlpha;
        this.destAlpha = destAlpha;
        // Speed is alpha per second. For example fading from 0.1 to 1 over 0.25 s gives 0.9 / 0.25
        // = 3.6 per second.
        float speed = (1f / time) * (destAlpha - startAlpha);
        // The coroutine is hosted on the singleton because CPanel cannot run coroutines itself;
        // fader is passed by reference so the helper can store the new handle in it.
        MonoBehaviourUtil.SafeStartSingleCoroutine(
            MainMenu2.Instance, ref fader, fadePanelCoroutine(startAlpha, destAlpha, speed, initialDelay)
        );
      }
    }
  }

  /// <summary>
  /// Adds speed times deltaTime to alpha each frame. For example speed 3.6 with a 16 ms frame adds
  /// about 0.058; speed is negative when fading out, and the clamp stops alpha exactly at the
  /// target.
  /// </summary>
  private IEnumerator
  fadePanelCoroutine(
      float startAlpha,
      float destAlpha,
      float speed,
      float initialDelay)
  {
    // Every caller in this file passes 0 here, so the fade begins on the first frame.
    if (initialDelay > 0f) {
      yield return new WaitForSeconds(initialDelay);
    }
    float clampMin = XMath.Min(startAlpha, destAlpha);
    float clampMax = XMath.Max(startAlpha, destAlpha);
    // Clamping to the start and target range makes the alpha land exactly on the target, which
    // ends the loop.
    while (CanvasGroup.alpha != destAlpha) {
      CanvasGroup.alpha = XMath.Clamp(CanvasGroup.alpha + speed * UnityEngine.Time.deltaTime, clampMin, clampMax);
      yield return null;
    }
    // Only a fade to fully transparent switches the panel off; a fade to 0.1, as the status icon
    // uses, leaves it on.
    if (destAlpha == 0f) {
      CanvasGroup.gameObject.SetActive(false);
    }
    destAlpha = -1f;
    // Clearing the handle lets fadePanel see that no fade is running any more.
    fader = null;
  }

  /// <summary>
  /// A value of -1 means no fade target is pending; real alpha targets are always between 0 and 1.
  /// </summary>
  float destAlpha = -1f;

  /// <summary>
  /// Same pattern as fadePanel but for the overlay colour, which is always black and changes only
  /// in alpha. The overlay is switched on first so the change can be seen; a zero time or an
  /// unchanged value sets the final alpha and leaves the overlay on only if it is nonzero.
  /// </summary>
  protected void
  darkenPanel(
      float startValue,
      float destValue,
      float time,
      float initialDelay = 0f)
  {
    if (XDebug.Verify(DarkenOverlay != null)) {
      DarkenOverlay.gameObject.SetActive(true);
      if ((time <= 0f) || (destValue == startValue)) {
        DarkenOverlay.color = new Color(0f, 0f, 0f, destValue);
        DarkenOverlay.gameObject.SetActive(destValue != 0f);
      } else {
        DarkenOverlay.color = new Color(0f, 0f, 0f, startValue);
        float speed = (1f / time) * (destValue - startValue);
        // Shares the fader handle with fadePanel, so starting a darken replaces any panel fade
        // already running.
        MonoBehaviourUtil.SafeStartSingleCoroutine(
            MainMenu2.Instance, ref fader, darkenPanelCoroutine(startValue, destValue, speed, initialDelay)
        );
      }
    }
  }

  /// <summary>
  /// Runs each frame until the overlay reaches black at destValue; clamping to the start and target
  /// range makes the alpha land on the target.
  /// </summary>
  private IEnumerator
  darkenPanelCoroutine(
      float startValue,
      float destValue,
      float speed,
      float initialDelay)
  {
    if (initialDelay > 0f) {
      yield return new WaitForSeconds(initialDelay);
    }
    float clampMin = XMath.Min(startValue, destValue);
    float clampMax = XMath.Max(startValue, destValue);
    while (DarkenOverlay.color != new Color(0f, 0f, 0f, destValue)) {
      float value = XMath.Clamp(DarkenOverlay.color.a + speed * UnityEngine.Time.deltaTime, clampMin, clampMax);
      DarkenOverlay.color = new Color(0f, 0f, 0f, value);
      yield return null;
    }
    // Only darkening down to 0 switches the overlay off; darkening up to DarkenPanelAlpha leaves
    // it showing.
    if (destValue == 0f) {
      DarkenOverlay.gameObject.SetActive(false);
    }
    fader = null;
  }

  /// <summary>
  /// The result only reports whether the button reference was set; setting the click action itself
  /// is left to XButton.VerifySetClickAction.
  /// </summary>
  protected static bool
  VerifySetButtonClickHandler(
      XButton button,
      UnityEngine.Events.UnityAction clickHandler)
  {
    XButton.VerifySetClickAction(button, clickHandler);
    return button != null;
  }

  /// <summary>
  /// All listeners are removed first, so calling this again replaces the handler instead of adding
  /// a second one.
  /// </summary>
  protected static bool
  VerifySetButtonClickHandler(
      Button button,
      UnityEngine.Events.UnityAction clickHandler)
  {
    if (XDebug.Verify(button != null)) {
      button.onClick.RemoveAllListeners();
      button.onClick.AddListener(clickHandler);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Hands over to ProxyButton's own helper of the same name, so the three overloads let subclasses
  /// wire any button type with one call.
  /// </summary>
  protected static bool
  VerifySetButtonClickHandler(
      ProxyButton button,
      UnityEngine.Events.UnityAction clickHandler)
  {
    return ProxyButton.VerifySetButtonClickHandler(button, clickHandler);
  }

#endregion
}

/// <summary>
/// Email and password login screen. Start fills in the saved email and wires the handlers; Login is
/// enabled only while both fields have text; pressing it hides the panel and passes the credentials
/// to MainMenu2.loginWithPassword.
/// </summary>
[Serializable]
public class CLoginPanel
  : MainMenu2.CPanel
{
  public ProxyInputField EmailField;
  public ProxyInputField PasswordField;
  public ProxyToggle RememberMeToggle;
  public ProxyButton BackButton;
  public ProxyButton LoginButton;
  public XButton ResetPasswordButton;
  public XButton RegisterAccountButton;
  public ProxyButton LoginWithGoogleButton;
  public ProxyButton LoginWithFacebookButton;
  public ProxyButton QuitButton;
  public LerpToggleBase QuitButtonLerpToggle;

  /// <summary>
  /// Starts hidden. It reads ClientController's LoginInfo and IsStandAlone, so the controller must
  /// already be set up when this runs.
  /// </summary>
  public void Start()
  {
    Start(false);

    if (XDebug.Verify(QuitButtonLerpToggle != null)
        && XDebug.Verify(QuitButton != null)) {
      QuitButtonLerpToggle.gameObject.SetActive(true);
      // The quit button's lerp toggle is snapped to its off end at once; Show later turns it on so
      // the button animates in.
      QuitButtonLerpToggle.SnapTo(0f);
      VerifySetButtonClickHandler(QuitButton, onQuitButtonClicked);
    }

    if (XDebug.Verify(
            EmailField != null
            && this.PasswordField != null
            && RememberMeToggle != null)
    ) {
      if (XDebug.Verify(ClientController.Instance.LoginInfo != null)) {
        // Fills in the remembered email; the password field is not touched.
        EmailField.Instance.text = ClientController.Instance.LoginInfo.Email;
      }
      ProxyInputField.VerifySetValueChangedHandler(EmailField, onEmailValueChanged);
      ProxyInputField.VerifySetValueChangedHandler(this.PasswordField, onPasswordValueChanged);
      ProxyInputField.VerifySetEndEditHandler(this.PasswordField, onPasswordEndEdit);
      RememberMeToggle.SetValueChanged(onRememberMeValueChanged);
      // Runs the change handler once so Login's enabled state matches the prefilled email before
      // the player types.
      onEmailValueChanged(EmailField.Instance.text);
    }

    if (!ClientController.Instance.IsStandAlone) {
      // Requests the site configuration early, without a callback, when the client is online.
      ClientController.Instance.GetSiteConfigRetry(null, 10);
    }

    VerifySetButtonClickHandler(ResetPasswordButton,
                                delegate {
                                  MainMenu2.Instance.ShowPanel(EPanel.ResetPasswordPanel);
                                });
    VerifySetButtonClickHandler(RegisterAccountButton,
                                delegate {
                                  MainMenu2.Instance.ShowPanel(EPanel.RegisterInGamePanel);
                                });
    // The external sign-in buttons get a URL source rather than a click handler:
    // loginWithOAuthProvider returns the browser URL and at the same time starts polling for the
    // result of that sign-in.
    ProxyButton.VerifySetOpenUrl(LoginWithGoogleButton,
        () => MainMenu2.Instance.loginWithOAuthProvider(OAuthProvider.Google)
    );

    ProxyButton.VerifySetOpenUrl(LoginWithFacebookButton,
        () => MainMenu2.Instance.loginWithOAuthProvider(OAuthProvider.Facebook)
    );

    if (XDebug.Verify(BackButton != null && LoginButton != null)) {
      ProxyButton.VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
      ProxyButton.VerifySetButtonClickHandler(LoginButton, onLoginButtonClicked);
    }
  }

  public override void
  Show()
  {
    base.Show();
    // Back is offered only if a panel the player came from is still on the stack.
    BackButton.gameObject.SetActive(ClientController.Instance.PanelStack.Contains(EPanel.LoginOrContinueAsGuest)
        || ClientController.Instance.PanelStack.Contains(EPanel.LoginKnownUser));
    if (XDebug.Verify(
        EmailField != null
        && this.PasswordField != null
        && RememberMeToggle != null)
    ) {
      // Shows the stored Remember Me choice each time the panel opens.
      RememberMeToggle.isOn = ClientController.Instance.RememberMe;
      // Sets initial focus: no email leaves Login disabled, no password moves focus to the
      // password field, otherwise Login itself gets focus.
      if (string.IsNullOrEmpty(EmailField.Instance.text)) {
        LoginButton.Instance.interactable = false;
      } else if (string.IsNullOrEmpty(this.PasswordField.Instance.text)) {
        UiNavigation.SetCurrent(this.PasswordField.Instance);
        LoginButton.Instance.interactable = false;
      } else {
        UiNavigation.SetCurrent(LoginButton.Instance);
        LoginButton.Instance.interactable = true;
      }
    }
    // The login alert box is subscribed only while this panel is shown; Hide unsubscribes it
    // again.
    MainMenu2.Instance.LoginAlertPanel.Activate(true);

    if (XDebug.Verify(QuitButtonLerpToggle != null)) {
      QuitButtonLerpToggle.IsOn = true;
    }
  }

  /// <summary>
  /// Fades over PanelFadeInTime whatever duration is passed, then unsubscribes the alert box and
  /// turns the quit button's toggle off.
  /// </summary>
  public override void
  Hide(float duration = PanelFadeInTime)
  {
    base.Hide(PanelFadeInTime);
    MainMenu2.Instance.LoginAlertPanel.Activate(false);

    if (XDebug.Verify(QuitButtonLerpToggle != null)) {
      QuitButtonLerpToggle.IsOn = false;
    }
  }

  /// <summary>
  /// Writes straight through to ClientController; QuitMenuClick reads the same flag to decide
  /// whether to clear login info.
  /// </summary>
  void
  onRememberMeValueChanged(
      bool value)
  {
    ClientController.Instance.RememberMe = value;
  }

  /// <summary>
  /// The new value is not used; updateLoginInteractable reads both fields again.
  /// </summary>
  void
  onEmailValueChanged(
      string value)
  {
    updateLoginInteractable();
  }

  void
  onPasswordValueChanged(
      string value)
  {
    updateLoginInteractable();
  }

  void
  onPasswordEndEdit(
      string value)
  {
    updateLoginInteractable();
    // End-edit also fires when focus is lost, so a login is sent only when Return or Submit was
    // pressed this frame.
    if (Input.GetKeyDown(KeyCode.Return)
        || Input.GetButtonDown("Submit")) {
      onLoginButtonClicked();
    }
  }

  /// <summary>
  /// Enabled only when both fields have text. For example a filled email with an empty password
  /// gives false.
  /// </summary>
  void
  updateLoginInteractable()
  {
    LoginButton.Instance.interactable
      = !string.IsNullOrEmpty(EmailField.Text)
      && !string.IsNullOrEmpty(this.PasswordField.Text);
  }

  /// <summary>
  /// Pops Login and re-shows whatever is now on top of the stack, such as the login or guest
  /// choice.
  /// </summary>
  void
  onBackButtonClicked()
  {
    MainMenu2.Instance.PopPanel(EPanel.Login, true);
  }

  void
  onLoginButtonClicked()
  {
    // Fades the panel out; beginLogin, called from loginWithPassword, then clears the panel stack
    // and shows the connecting modal.
    Hide(MainMenu2.PanelFadeInTime);

    // The password is passed on as UTF-8 bytes instead of as a string.
    byte[] password = Encoding.UTF8.GetBytes(this.PasswordField.Instance.text);
    MainMenu2.Instance.loginWithPassword(EmailField.Instance.text, password);
  }

  /// <summary>
  /// Quits the application, clearing saved login details first unless Remember Me is on.
  /// </summary>
  void
  onQuitButtonClicked()
  {
    MainMenu2.Instance.QuitMenuClick();
  }
}

/// <summary>
/// Screen for a returning player: it shows the saved name and portrait and offers a one-click token
/// login or a switch to the full login form.
/// </summary>
[Serializable]
public class CLoginKnownUser
  : MainMenu2.CPanel
{
  public XRawImage Portrait;
  public Text PlayerName;
  public ProxyButton LoginButton;
  public ProxyButton SwitchUserButton;

  /// <summary>
  /// Does not call Start(bool), so its starting visibility is left as it is in the scene.
  /// </summary>
  public void
  Start()
  {
    ProxyButton.VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
    ProxyButton.VerifySetButtonClickHandler(SwitchUserButton, OnSwitchUserButtonClicked);
  }

  public override void
  Show(bool immediate)
  {
    base.Show(immediate);
    if (XDebug.Verify(ClientController.Instance.LoginInfo != null)) {
      PlayerName.text = ClientController.Instance.LoginInfo.PlayerName;
      // Name and portrait come from the persisted login info; an aspect ratio of 1 treats the
      // portrait as square.
      InitializePortrait(Portrait, ClientController.Instance.LoginInfo.Portrait, 1f);
    }
  }

  private void
  OnLoginButtonClicked()
  {
    // Token login; loginWithToken runs the failure path with InternalError when no usable token
    // exists.
    MainMenu2.Instance.loginWithToken();
  }

  private void
  OnSwitchUserButtonClicked()
  {
    // Goes through the panel stack, which hides this screen because Login lists only TopBar as its
    // companion.
    MainMenu2.Instance.ShowPanel(EPanel.Login);
  }
}

/// <summary>
/// Shows ClientController.LoginAlert while the login panel is up and hides when the alert is empty.
/// Activate(true) subscribes to LoginAlertChanged and shows the current alert; Activate(false),
/// which Dispose also calls, unsubscribes and hides.
/// </summary>
[Serializable]
public class CLoginAlertPanel
  : MainMenu2.CPanel,
    IDisposable
{
  public Text AlertText;

  public void Activate(
      bool activate)
  {
    // Subscribing and unsubscribing come in pairs here; Dispose calls the unsubscribing side.
    if (activate) {
      if (ClientController.IsInstantiated) {
        ClientController.Instance.LoginAlertChanged += this.OnLoginAlertChanged;
      }
      // Matches the panel to the current alert right away instead of waiting for the next change
      // event.
      UpdateFromText();
    } else {
      if (ClientController.IsInstantiated) {
        ClientController.Instance.LoginAlertChanged -= this.OnLoginAlertChanged;
      }
      // Hide does nothing if the box is already inactive.
      Hide();
    }
  }

  public void Dispose()
  {
    Activate(false);
  }

  private void OnLoginAlertChanged(
      object sender,
      EventArgs args)
  {
    UpdateFromText();
  }

  private void UpdateFromText()
  {
    // A non-empty alert shows the box with that text; an empty or null one hides it.
    if (!string.IsNullOrEmpty(ClientController.Instance.LoginAlert)) {
      Show();
    } else {
      Hide();
    }
  }

  public override void
  Show()
  {
    // The text is set before base.Show, so the box fades in with the current alert.
    AlertText.text = ClientController.Instance.LoginAlert;
    base.Show();
  }
}

/// <summary>
/// Shows the server's announcement title and text until the player closes it. Closed is static, so
/// after a dismissal it stays set for the rest of the process, across scene reloads, and TryShow
/// refuses to show again.
/// </summary>
[Serializable]
public class CServerAnnouncementPanel
  : MainMenu2.CPanel
{
  public RectTransform RectTransform;
  public Text Title;
  public Text Text;
  public ProxyButton CloseButton;

  /// <summary>
  /// Starts hidden and wires the close button.
  /// </summary>
  public void
  Start()
  {
    Start(false);

    VerifySetButtonClickHandler(CloseButton, OnCloseButtonClicked);
    if (Text != null) {
      if (string.IsNullOrEmpty(Text.text)) {
        Hide();
      }
    }
  }

  public override void
  Hide(
      float duration = PanelFadeInTime)
  {
    base.Hide(duration);
  }

  void OnCloseButtonClicked()
  {
    // The static flag is set before hiding, so later TryShow calls return false.
    MainMenu2.CServerAnnouncementPanel.Closed = true;
    Hide();
  }

  public static bool Closed;
  
  public override void
  Show()
  {
    Title.text = ClientController.Instance.ServerAnnouncement.Title;
    Text.text = ClientController.Instance.ServerAnnouncement.Text;
    base.Show();
  }

  /// <summary>
  /// Returns whether the panel was shown. onLogin and the Announcements stack behavior both show
  /// through here, so both respect the closed flag and an empty text.
  /// </summary>
  public bool TryShow()
  {
    if (!MainMenu2.CServerAnnouncementPanel.Closed
        && !string.IsNullOrEmpty(ClientController.Instance.ServerAnnouncement.Text)) {
      Show();
      return true;
    }
    return false;
  }
}

/// <summary>
/// Prompt to register a guest account. Show decides for itself whether to appear, so the panel
/// stack can call it freely; for example a guest with 0 wins stays hidden even when the stack shows
/// it.
/// </summary>
[Serializable]
public class CRegisterPanel
  : MainMenu2.CPanel
{
  public ProxyButton RegisterButton;

  public override void
  Show(bool immediate)
  {
    PlayerData pd = ClientController.Instance.PlayerData;
    // Shown only for a guest account that has won at least one match and is not waiting for email
    // verification.
    if (pd != null
        && pd.IsGuestAccount
        && !pd.IsAccountPendingVerification
        && pd.PlayStats.Wins > 0) {
      base.Show(immediate);
    } else {
      Hide(immediate);
    }
  }

  public void
  Start()
  {
    Start(false);

    // The click goes straight to RegisterWarningPanel.ShowPanel.
    VerifySetButtonClickHandler(RegisterButton, RegisterWarningPanel.ShowPanel);
  }
}

/// <summary>
/// Notice for a guest account whose email is awaiting verification; for any other account Show
/// hides it. Its button opens the change email flow, which sends a new verification mail.
/// </summary>
[Serializable]
public class CAccountUnverifiedPanel
  : MainMenu2.CPanel
{
  public ProxyButton ResendEmailButton;

  public void
  Start()
  {
    Start(false);

    VerifySetButtonClickHandler(ResendEmailButton, OnResendEmailButtonClicked);
  }

  public override void
  Show(bool immediate)
  {
    var pd = ClientController.Instance.PlayerData;
    if (pd != null
        && pd.IsGuestAccount
        && pd.IsAccountPendingVerification) {
      base.Show(immediate);
    } else {
      Hide(immediate);
    }
  }

  /// <summary>
  /// Opens ChangeEmailPanel, whose Show sets a modal state and goes through the panel stack.
  /// </summary>
  private void OnResendEmailButtonClicked()
  {
    MainMenu2.Instance.ChangeEmailPanel.Show();
  }
}

/// <summary>
/// Two-factor code entry, shown by onTFARequest. Submit sends the code to ClientController; Back
/// removes the connecting modal and returns to the login panel if it is still up.
/// </summary>
[Serializable]
public class CTFAPanel
  : MainMenu2.CPanel
{
  public InputField PasscodeField;
  public ProxyButton BackButton;
  public ProxyButton SubmitButton;

  public void
  Start()
  {
    Start(false);
    if (XDebug.Verify(PasscodeField != null)) {
      // Puts the localized placeholder into the first Text found under the input field.
      setChildText(PasscodeField, Localization.Get("MainMenu_Passcode"));
      // AddListener adds without removing, so Start must run only once per panel or the handler
      // fires more than once.
      PasscodeField.onValueChanged.AddListener(delegate(string value) {
            onPasscodeValueChanged(value);
          });
      // The field is cleared and the handler run so Submit starts disabled.
      PasscodeField.text = "";
      onPasscodeValueChanged(PasscodeField.text);
    }
    if (XDebug.Verify(
        BackButton != null
        && SubmitButton != null)
    ) {
      VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
      VerifySetButtonClickHandler(SubmitButton, onSubmitButtonClicked);
    }
  }

  void
  onBackButtonClicked()
  {
    // Hides this panel and pops the connecting modal; if the login panel is still active it is
    // shown again, which restores its input and focus.
    Hide(MainMenu2.PanelFadeInTime);
    MainMenu2.Instance.PopPanel(EPanel.CancelModalPanel);
    if (MainMenu2.Instance.LoginPanel.IsActive) {
      MainMenu2.Instance.LoginPanel.Show();
    }
  }

  void
  onSubmitButtonClicked()
  {
    // Convert.ToInt32 throws if the text is not an integer or does not fit in 32 bits.
    ClientController.Instance.SendTwoFactorCode(Convert.ToInt32(PasscodeField.text));
  }

  void
  onPasscodeValueChanged(
      string value)
  {
    // The value passed in and the field text are both checked; Submit is enabled only when neither
    // is empty.
    if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(PasscodeField.text)) {
      SubmitButton.Instance.interactable = false;
    } else {
      SubmitButton.Instance.interactable = true;
    }
  }
}

/// <summary>
/// Single-button message box. Show sets the text, the button label and an action that runs after
/// the box starts hiding; an optional delay hides it on its own and then runs onHideAction.
/// </summary>
[Serializable]
public class CMessageBox
  : MainMenu2.CPanel
{
  public Text TextField;
  public ProxyButton Button0;

  /// <summary>
  /// Only the latest action is kept; a second Show before the click replaces the first one.
  /// </summary>
  private Action button0action;

  /// <summary>
  /// Passes straight through to TextField.
  /// </summary>
  public string
  Text {
    get {
      return TextField.text;
    }
    set {
      TextField.text = value;
    }
  }

  public void
  Start()
  {
    Start(false);

    if (XDebug.Verify(Button0 != null)) {
      // Default label; every Show overwrites it with the given button text.
      Button0.Text = Localization.Get("OK");
      ProxyButton.VerifySetButtonClickHandler(Button0, onButton0Click);
    }
  }

  public override void
  Show()
  {
    // The plain Show has no text or action, so it is treated as a misuse; use an overload that
    // takes text.
    XDebug.Verify(false);
  }

  /// <summary>
  /// Same as the next overload with the localized OK label.
  /// </summary>
  public void
  Show(
      string text,
      Action action0,
      float hideAfterDelay = 0f,
      Action onHideAction = null)
  {
    show(text, Localization.Get("OK"), action0, hideAfterDelay, onHideAction);
  }

  public void
  Show(
      string text,
      string button0text,
      Action action0,
      float hideAfterDelay = 0f,
      Action onHideAction = null)
  {
    show(
        text, button0text, action0,
        hideAfterDelay, onHideAction);
  }

  private void
  show(
      string text,
      string button0text,
      Action action0,
      float hideAfterDelay = 0f,
      Action onHideAction = null)
  {
    // Skipped when the text field is no longer in the scene, for example while the scene is being
    // torn down.
    if (TextField.ExistsInScene()) {
      Text = text;
      Button0.Text = button0text;
      button0action = action0;
      // Calls CPanel's Show directly, so this class's parameterless override is not reached.
      base.Show();
      if (hideAfterDelay > 0) {
        // The auto-hide runs even if the box was closed or shown again in the meantime.
        MonoBehaviourUtil.DoAfterDelay(MainMenu2.Instance, hideAfterDelay,
                                   delegate() {
                                     Hide(MainMenu2.PanelFadeInTime);
                                     if (onHideAction != null) {
                                       onHideAction();
                                     }
                                   });
      }
    }
  }

  /// <summary>
  /// Hides before running the action. DisplayNextLoginErrorMessage delays its next box by the fade
  /// time, so the next message opens after this one has faded.
  /// </summary>
  private void
  onButton0Click()
  {
    Hide(PanelFadeInTime);
    if (button0action != null) {
      button0action();
    }
  }
}

/// <summary>
/// Connection status icon that can pulse while Blinking is on; MainMenu2.Update calls its Update
/// each frame. The button is made non-interactable in Start.
/// </summary>
[Serializable]
public class CStatusIcon
  : MainMenu2.CPanel
{
  public Button Button;
  public Image OnlineImage;
  public Image QueuingImage;

  /// <summary>
  /// Time.time at which the next pulse may start.
  /// </summary>
  private float nextUpdate;

  private bool blinking;
  public bool Blinking {
    get {
      return blinking;
    }
    set {
      // The next blink is scheduled only when blinking switches on, so setting the same value
      // again does not push it back.
      if (blinking && !value) {
        blinking = false;
      } else if (!blinking && value) {
        blinking = true;
        nextUpdate = UnityEngine.Time.time + 1f;
      }
    }
  }

  public void
  Start()
  {
    Start(false);
    if (XDebug.Verify(Button != null)) {
      Button.interactable = false;
    }
  }

  /// <summary>
  /// For example alpha 0.1 fades up to 1, one second later it fades back down to 0.1, and so on
  /// while the icon is active and blinking.
  /// </summary>
  public void
  Update()
  {
    if (IsActive && Blinking && UnityEngine.Time.time >= nextUpdate) {
      // Toggles between fading to 1 and to 0.1 over half a second, about once a second.
      if (CanvasGroup.alpha <= 0.5f) {
        fadePanel(CanvasGroup.alpha, 1f, 0.5f);
      } else {
        fadePanel(CanvasGroup.alpha, 0.1f, 0.5f);
      }
      nextUpdate = UnityEngine.Time.time + 1f;
    }
  }

  public void
  Show(
      int mode,
      bool blinking)
  {
  }
}

/// <summary>
/// Deck picker for a Crucible match. Show(decks) fills the dropdown and a parallel list of deck
/// ids; Enter starts the match with the id at the dropdown's selected index.
/// </summary>
[Serializable]
public class CCruciblePanel
  : MainMenu2.CPanel
{
  public Button EnterButton;
  public Button CancelButton;
  public Dropdown DecksDropDown;

  public void
  Start()
  {
    Start(false);
    VerifySetButtonClickHandler(EnterButton, OnEnterButton);
    VerifySetButtonClickHandler(CancelButton, OnCancelButton);
  }

  /// <summary>
  /// Kept in the same order as the dropdown options, so index i in one matches index i in the
  /// other.
  /// </summary>
  private readonly List<DBID> deckGuids = new List<DBID>();

  public void
  Show(
      IEnumerable<STuple<DBID, string>> decks)
  {
    var options = new List<Dropdown.OptionData>();

    // Both lists are cleared together so their indexes stay aligned.
    DecksDropDown.ClearOptions();
    deckGuids.Clear();

    foreach (var deck in decks) {
      deckGuids.Add(deck.Item1);
      options.AddOption(deck.Item2);
    }

    DecksDropDown.AddOptions(options);

    Show();
  }

  private void
  OnEnterButton()
  {
    // Needs at least one deck from the last Show call, because DecksDropDown.value indexes
    // deckGuids directly.
    ClientController.Instance.StartCrucible(
        deckGuids[DecksDropDown.value],
        (state, error) => {
          // A null or empty error means success and loads the Crucible scene; otherwise the error
          // is logged.
          if (string.IsNullOrEmpty(error)) {
            ClientController.Instance.LoadScene("Crucible");
          } else {
            XDebug.LogWarning("{0}", error);
            // This should always show an error to the user as they should never be able to start a match with invalid combos
            var shouldProvideUserNotification = !string.IsNullOrEmpty(Localization.Get(error));
            XDebug.Verify(shouldProvideUserNotification);
          }
        }
    );
  }

  private void
  OnCancelButton()
  {
    Hide();
  }
}

/// <summary>
/// First screen for a player who has never logged in: Login leads to the full login form, and the
/// guest button reuses a stored guest account or starts creating a new one.
/// </summary>
[Serializable]
public class CLoginOrContinueAsGuestPanel
  : MainMenu2.CPanel
{
  public ProxyButton LoginButton;
  public ProxyButton PlayAsGuestButton;

  public void
  Start()
  {
    Start(false);

    VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
    VerifySetButtonClickHandler(PlayAsGuestButton, OnPlayAsGuestButtonClicked);
  }

  public override void
  Show(
      bool immediate)
  {
    base.Show(immediate);

    if (XDebug.Verify(this.PlayAsGuestButton != null)) {
      if (ClientController.Instance.IsGuestModeAvailable) {
        // The button receives a localization key, chosen by whether guest mode is available.
        PlayAsGuestButton.Text = "MainMenu_ContinueAsGuest";
      } else {
        PlayAsGuestButton.Text = "MainMenu_PlayAsGuest";
      }
    }
  }

  public override void
  Hide(
      float duration = PanelFadeInTime)
  {
    base.Hide(duration);
  }

  void
  OnLoginButtonClicked()
  {
    // Fades this panel out; showing Login through the stack would hide it as well.
    Hide(MainMenu2.PanelFadeInTime);
    MainMenu2.Instance.showLoginPanel();
  }

  private void
  OnPlayAsGuestButtonClicked()
  {
    Hide(MainMenu2.PanelFadeInTime);
    MainMenu2.Instance.createOrLoginAsGuest();
  }
}

/// <summary>
/// Change or resend email panel. Show sets a ChangeEmail modal state whose end callback pops the
/// panel, then pushes it on the stack; the stack's show callback clears the field and fades in, and
/// its hide callback fades out.
/// </summary>
[Serializable]
public class CChangeEmailPanel
  : MainMenu2.CPanel
{
  public ProxyInputField EmailField;
  public ProxyButton SubmitButton;

  public void
  Start()
  {
    Start(false);

    VerifySetButtonClickHandler(SubmitButton, OnSubmitButtonClicked);
  }

  public override void
  Show()
  {
    // Showing goes through the modal state and the panel stack. The panel actually appears in
    // OnPanelPushed.
    ModalStates.Instance.Set(ModalState.ChangeEmail, null, OnModalEnd);
    MainMenu2.Instance.ShowPanel(EPanel.ChangeEmail);
  }

  private void
  OnModalEnd()
  {
    MainMenu2.Instance.PopPanel(EPanel.ChangeEmail, true);
  }

  public void
  OnPanelPushed()
  {
    EmailField.Text = String.Empty;
    base.Show();
  }

  public void
  OnPanelPopped(
      bool immediate)
  {
    base.Hide(immediate);
  }

  private void
  OnSubmitButtonClicked()
  {
    // Empty input is ignored. The button stays disabled until OnEmailChanged answers, so it cannot
    // be pressed again while a request is out.
    if (!string.IsNullOrEmpty(EmailField.Text)) {
      SubmitButton.Instance.interactable = false;
      ClientController.Instance.ChangeEmail(EmailField.Text,
          OnEmailChanged);
    }
  }

  private void
  OnEmailChanged(
      string error)
  {
    SubmitButton.Instance.interactable = true;
    // The modal is cleared on success and on failure, and its end callback pops this panel.
    ModalStates.Instance.Clear(ModalState.ChangeEmail);
    // A null error means success: the pending-register button refreshes and a message shows the
    // verification text with the new address; otherwise the localized error is shown.
    if (error == null) {
      if (MainMenu2.Instance.GuestAccountRegisterPendingButton != null) {
        MainMenu2.Instance.GuestAccountRegisterPendingButton.OnEmailUpdated();
      }
      MainMenu2.Instance.MessageBox.Show(Localization.GetFormatted("MainMenu_UnverifiedDesc", EmailField.Text),
                                    delegate {
                                      MainMenu2.Instance.MessageBox.Hide(MainMenu2.PanelFadeInTime);
                                    }
      );
    } else {
      MainMenu2.Instance.MessageBox.Show(Localization.Get(error),
                                    delegate {
                                      MainMenu2.Instance.MessageBox.Hide(MainMenu2.PanelFadeInTime);
                                    }
      );
    }
  }
}

/// <summary>
/// Login prompt whose button first fetches the site configuration and only then moves on to the
/// known-user or login panel; a failure shows the localized error in a dialog.
/// </summary>
[Serializable]
public class CWebGLLoginPanel
  : MainMenu2.CPanel
{
  public Button LoginButton;

  public void
  Start()
  {
    Start(false);

    VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
  }

  public override void
  Show(
      bool immediate)
  {
    base.Show(immediate);
  }

  public override void
  Hide(
      float duration = PanelFadeInTime)
  {
    base.Hide(duration);
  }

  void
  OnLoginButtonClicked()
  {
    ClientController.Instance.GetSiteConfigRetry(OnSiteConfigRetrieved, 10);
  }

  void
  OnSiteConfigRetrieved(
      SiteConfig siteConfig,
      string errorKey)
  {
    if (errorKey != null) {
      GameDialog.ShowOk(Localization.Get(errorKey));
    } else {
      // Any connecting modal is removed before switching to the login screens.
      MainMenu2.Instance.PopPanel(EPanel.CancelModalPanel);
      MainMenu2.Instance.showLoginKnownUserOrLoginPanel();
    }
  }
}

/// <summary>
/// One quick-launch suggestion: keys or names for title, name and button, a background art id and
/// the button's action. GetQuickLaunchToDisplay builds at most one per call.
/// </summary>
public class QuickLaunchInfo {
  public QuickLaunchInfo(string title, string name, string button, GUID background, Action action) {
    this.Title = title;
    this.Name = name;
    this.Button = button;
    this.Background = background;
    this.ButtonAction = action;
  }

  public string Title;
  public string Name;
  public string Button;
  public GUID Background;
  public Action ButtonAction;
};

#endregion


#region Fields

  public RectTransform SafeArea;
  public Text VersionText;
  public EscapeMenu EscapeMenu;
  public Text MainMenuTooltip;
  public Text MainMenuTooltip2;
  public LoginWithGoogleClientTrusted LoginWithGoogleClientTrusted;
  public PlayerProfilePanel PlayerProfile;
  public QuickLaunchPanel QuickLaunchPanel;
  public Transform LoadInPanelParent;
  public Transform WelcomeLoadInPanelParent;
  public Transform BandLoadInPanelParent;
  public LerpToggleCanvasGroup BandPanelContainer;
  public WelcomePanel WelcomePanelPrefab;
  public PlayBuffetPanel PlayBuffetPanelPrefab;
  public CollectionBuffetPanel CollectionBuffetPanelPrefab;
  public StoryPanel StoryPanelPrefab;
  public BrawlPanel BrawlPanelPrefab;
  public PuzzlePanel PuzzlePanelPrefab;
  public Casual1v1Panel Casual1v1PanelPrefab;
  public Casual2v2Panel Casual2v2PanelPrefab;
  public GauntletPanel GauntletPanelPrefab;
  public ArenaPanel ArenaPanelPrefab;
  public TournamentSchedulePanel TourneySchedulePanelPrefab;
  public PortraitSelectionUi PortraitSelectionUiPrefab;
  public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;
  public DeckManager DeckManagerPrefab;
  public DailyMissionsBandPanel DailyMissionsBandPanelPrefab;
  public AchievementBandPanel AchievementBandPanelPrefab;
  public StoreBandPanel StoreBandPanelPrefab;
  public RankedPanel RankedPanelPrefab;
  public CommunityBandPanel CommunityPanelPrefab;
  public PathsPowersBandPanel PathsPowersPanelPrefab;
  public Credits CreditsPanel;
  /// <summary>
  /// Prefab for the pending-registration button; the private instance field below is what the
  /// registration handlers refresh or destroy.
  /// </summary>
  public GuestAccountRegisterPendingButton GuestAccountRegisterPendingButtonPrefab;
  private GuestAccountRegisterPendingButton GuestAccountRegisterPendingButton;
  public TermsOfServicePrivacyPolicyDialog TermsOfServicePrivacyPolicyDialog;

  /// <summary>
  /// Colours for the second tooltip line: normal, a requirement not met, and a mode disabled by the
  /// server.
  /// </summary>
  public Color MainMenuTooltip2DefaultColor = new Color32(181, 185, 160, 255);
  public Color MainMenuTooltip2InvalidColor = Color.red;
  public Color MainMenuTooltip2DisabledColor = Color.gray;

  /// <summary>
  /// Built once by initPanelBehaviors. ShowPanel, PopPanel, ShowPanelSuppressed and IsBlocked all
  /// look panels up here, so none of them may run before Start has built it.
  /// </summary>
  Dictionary<EPanel, PanelBehavior> panelBehaviors;
  /// <summary>
  /// Maps enum names to values, so the panel named by the current scene's SubScene can be opened.
  /// </summary>
  Dictionary<string, EPanel> panelLookup;

  /// <summary>
  /// Shared by every CPanel helper; its last element has focus. Only Focus and Unfocus change it.
  /// </summary>
  readonly List<CPanel> focusedPanelStack = new List<CPanel>();

  /// <summary>
  /// Each helper is created by its field initializer, and Unity serialization then fills in its
  /// scene references.
  /// </summary>
  public CLoginPanel LoginPanel = new CLoginPanel();
  public CLoginKnownUser LoginKnownUser = new CLoginKnownUser();
  public CLoginAlertPanel LoginAlertPanel = new CLoginAlertPanel();
  public CServerAnnouncementPanel ServerAnnouncements = new CServerAnnouncementPanel();
  public CRegisterPanel RegisterPanel = new CRegisterPanel();
  public CAccountUnverifiedPanel AccountUnverifiedPanel = new CAccountUnverifiedPanel();
  public CTFAPanel TFAPanel = new CTFAPanel();
  public CMessageBox MessageBox = new CMessageBox();
  public CStatusIcon StatusIcon = new CStatusIcon();
  public CCruciblePanel CruciblePanel = new CCruciblePanel();
  public CLoginOrContinueAsGuestPanel LoginOrContinueAsGuestPanel = new CLoginOrContinueAsGuestPanel();
  public CChangeEmailPanel ChangeEmailPanel = new CChangeEmailPanel();
  public CWebGLLoginPanel WebGLLoginPanel = new CWebGLLoginPanel();

  /// This is used to work around a bug on the build machine where the wrong values were being stored
  /// in a build when using AfterSceneLoad.
  static bool firstLoad = true;

  /// <summary>
  /// Top bar and profile strip; most behaviors list this set as cohabitable, so these stay up under
  /// nearly every screen.
  /// </summary>
  static public HashSet<EPanel> basicPanels
    = Panels(EPanel.TopBar,
                     EPanel.PlayerProfile);

  /// <summary>
  /// Overlays on the home screen that may stay up while Main, TopBar or each other are current.
  /// </summary>
  static public HashSet<EPanel> floatingPanels
    = Panels(
        EPanel.QuickLaunch,
        EPanel.Announcements,

          // Currently these are floating on top of a band panel.
        EPanel.RegisterPanel,
        EPanel.AccountUnverifiedPanel);

  /// <summary>
  /// Full-size content panels; TopBar and PlayerProfile list them as cohabitable, so both stay up
  /// over any of them.
  /// </summary>
  static public HashSet<EPanel> centerPanels
    = Panels(
          EPanel.PlayMenu,
          EPanel.CollectionMenu,
          EPanel.Story,
          EPanel.Brawl,
          EPanel.Trials,
          EPanel.Puzzle,
          EPanel.Gauntlet,
          EPanel.Arena,
          EPanel.Casual1v1,
          EPanel.Casual2v2,
          EPanel.Ranked,
          EPanel.Store,
          EPanel.PlayerProfileMenu,
          EPanel.DailyMissions,
          EPanel.Achievements,
          EPanel.DeckSelect,
          EPanel.PathsPowers);

  /// <summary>
  /// Small dialogs in the center that TopBar and PlayerProfile may stay up beside.
  /// </summary>
  static public HashSet<EPanel> smallCenterPanels
    = Panels(
        EPanel.LoginNotification,
        EPanel.ChangeEmail
    );

  /// <summary>
  /// Sub-views of the profile that TopBar and PlayerProfile may stay up beside.
  /// </summary>
  static public HashSet<EPanel> childPanels
    = Panels(EPanel.PortraitSelect,
                     EPanel.PlayerProfileDetails);

  /// <summary>
  /// Modes reached from the Play menu.
  /// </summary>
  static public HashSet<EPanel> PlayMenuSubPanels
    = Panels(EPanel.Story,
                     EPanel.Brawl,
                     EPanel.Trials,
                     EPanel.Puzzle,
                     EPanel.Gauntlet,
                     EPanel.Arena,
                     EPanel.Casual1v1,
                     EPanel.Casual2v2,
                     EPanel.Ranked,
                     EPanel.TourneySchedule);

  /// <summary>
  /// Built from PlayMenuSubPanels plus three more, so adding a mode there also makes it a band
  /// panel.
  /// </summary>
  static public HashSet<EPanel> BandSubPanels
    = Panels(PlayMenuSubPanels,
                     EPanel.PathsPowers,
                     EPanel.PortraitSelect,
                     EPanel.PlayerProfileDetails);

  /// <summary>
  /// A current panel from this set turns the band container on in refreshBandPanelContainer, and
  /// popAllBandPanels and TryPopBandPanel remove only panels from this set.
  /// </summary>
  static public HashSet<EPanel> BandPanels
    = Panels(EPanel.PlayerProfileMenu,
                     EPanel.DeckSelect,
                     EPanel.CollectionMenu,
                     EPanel.PlayMenu,
                     EPanel.Store,
                     EPanel.DailyMissions,
                     EPanel.Achievements,
                     EPanel.Community,
                     BandSubPanels);

  /// <summary>
  /// Looked up under PlayerProfile during Start.
  /// </summary>
  public SocialNotification SocialNotification { get; private set; }
  
  private class Test
  {
    public int value;
    public int order;

    public Test(int v, int o) {
      value = v;
      order = o;
    }
  }

  private class TestCompare : Comparer<Test>
  {
    public override int Compare(Test a, Test b) {
      return Comparer<int>.Default.Compare(a.value, b.value);
    }
  }

  /// <summary>
  /// Each argument is either one EPanel or a whole set of them, which is merged in. Any other type
  /// throws an invalid cast.
  /// </summary>
  static HashSet<EPanel> Panels(params object[] args) {
    // For example Panels(basicPanels, EPanel.Credits) gives {TopBar, PlayerProfile, Credits};
    // duplicates collapse because the result is a set.
    HashSet<EPanel> hs = new HashSet<EPanel>();
    foreach (object arg in args) {
      var enumerable = arg as IEnumerable<EPanel>;
      if (enumerable != null) {
        foreach (var panel in enumerable) {
          hs.Add(panel);
        }
      } else {
        var panel = (EPanel)arg;
        hs.Add(panel);
      }
    }
    return hs;
  }

  /*
  // panelBehaviors order doesn't matter because ShowPanel()
  // hides all Panels not managed by a particular PanelBehavior
  // before showing the referenced panel.
  */
  void initPanelBehaviors() {
    // Both tables are built lazily and only once, so calling this again changes nothing.
    if (panelLookup == null) {
      panelLookup = new Dictionary<string, EPanel>();
      // Maps each enum name to its value so a subscene name can choose a panel.
      foreach (object val in Enum.GetValues(typeof(EPanel))) {
        panelLookup.Add(Enum.GetName(typeof(EPanel), val), (EPanel)val);
      }
    }
    if (panelBehaviors == null) {
      panelBehaviors = new Dictionary<EPanel, PanelBehavior>();

      // Arguments are show, hide, companions, cohabitable and priors. Welcome brings TopBar with
      // it as a companion and allows nothing else beside it.
      addPanelBehavior(EPanel.Welcome,
                       showWelcomePanel,
                       hideWelcomePanel,
                       Panels(EPanel.TopBar));

      // The login screens list TopBar as companion and nothing as cohabitable, so while one of
      // them is current ShowPanel hides every other panel, including the home screen pieces.
      addPanelBehavior(EPanel.LoginOrContinueAsGuest,
                       (pushed, immediate, param) => { LoginOrContinueAsGuestPanel.Show(); },
                       (popped, immediate) => { LoginOrContinueAsGuestPanel.Hide(PanelFadeInTime); },
                       Panels(EPanel.TopBar));

      addPanelBehavior(EPanel.TermsOfServicePrivacyPolicy,
                       (pushed, immediate, param) => {
                         this.TermsOfServicePrivacyPolicyDialog.Show(immediate);
                       },
                       (popped, immediate) => {
                         this.TermsOfServicePrivacyPolicyDialog.Hide(immediate);
                       },
                       Panels(EPanel.TopBar));

      addPanelBehavior(EPanel.Login,
                       (pushed, immediate, param) => { LoginPanel.Show(); },
                       (popped, immediate) => { LoginPanel.Hide(immediate); },
                       Panels(EPanel.TopBar));

      addPanelBehavior(EPanel.LoginKnownUser,
                       (pushed, immediate, param) => { LoginKnownUser.Show(immediate); },
                       (popped, immediate) => { LoginKnownUser.Hide(immediate); },
                       Panels(EPanel.TopBar));

      // TopBar may stay up beside any panel in these groups; when it is itself the shown panel,
      // every panel outside them is hidden.
      addPanelBehavior(EPanel.TopBar,
                       (pushed, immediate, param) => { showTopBar(); },
                       (popped, immediate) => { hideTopBar(); },
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels));

      addPanelBehavior(EPanel.PlayerProfile,
                       showPlayerProfile,
                       hidePlayerProfile,
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels));

      // Credits may stay up beside the basic, floating and small center panels, but not beside
      // center or band panels.
      addPanelBehavior(EPanel.Credits,
                       (pushed, immediate, param) => { CreditsPanel.Show(immediate); },
                       (popped, immediate) => { CreditsPanel.Hide(immediate); },
                       null,
                       Panels(basicPanels, floatingPanels, smallCenterPanels));

      // Showing Main pushes these five as companions, which is how the home screen is put
      // together; Main's own show and hide callbacks do nothing.
      var mainMenuCohabPanels = new List<EPanel>() { EPanel.TopBar,
                                                     EPanel.PlayerProfile,
                                                     EPanel.Credits,
                                                     EPanel.QuickLaunch,
                                                     EPanel.Announcements
                                                   };
      addPanelBehavior(EPanel.Main,
                       (pushed, immediate, param) => { ; },
                       (popped, immediate) => { ; },
                       mainMenuCohabPanels,
                       Panels(basicPanels, EPanel.Credits, floatingPanels));

      // The lambdas adapt methods that lack the object param to the three-argument show signature;
      // methods that already match are passed directly.
      addPanelBehavior(EPanel.QuickLaunch,
                       (pushed, immediate, param) => { showQuickLaunchPanel(pushed, immediate); },
                       hideQuickLaunchPanel,
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels));

      addPanelBehavior(EPanel.Announcements,
                       (pushed, immediate, param) => { showAnnouncementsPanel(immediate); },
                       (popped, immediate) => { hideAnnouncementsPanel(immediate); },
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels));

      addPanelBehavior(EPanel.RegisterPanel,
                       (pushed, immediate, param) => { RegisterPanel.Show(immediate); },
                       (popped, immediate) => { RegisterPanel.Hide(immediate); },
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels));

      addPanelBehavior(EPanel.AccountUnverifiedPanel,
                       (pushed, immediate, param) => { AccountUnverifiedPanel.Show(immediate); },
                       (popped, immediate) => { AccountUnverifiedPanel.Hide(immediate); },
                       null,
                       Panels(basicPanels, EPanel.Credits, floatingPanels));

      // Show and hide go to OnPanelPushed and OnPanelPopped; CChangeEmailPanel.Show is the entry
      // point that pushes this entry.
      addPanelBehavior(EPanel.ChangeEmail,
                       (pushed, immediate, param) => { ChangeEmailPanel.OnPanelPushed(); },
                       (popped, immediate) => { ChangeEmailPanel.OnPanelPopped(immediate); },
                       null,
                       Panels(basicPanels, EPanel.Credits));

      addPanelBehavior(EPanel.ResetPasswordPanel,
                       (pushed, immediate, param) => { showResetPasswordPanel(pushed, immediate); },
                       hideResetPasswordPanel,
                       null,
                       Panels(basicPanels, EPanel.Credits));

      // The connecting modal is created under LoadInPanelParent when first shown; hiding checks
      // IsInstantiated first because it may never have been created.
      addPanelBehavior(EPanel.CancelModalPanel,
                       (pushed, immediate, param) => {
                         CancelModalPanel.InstantiateAndShow(
                           LoadInPanelParent, pushed, immediate
                         );
                       },
                       (popped, immediate) => {
                         if (CancelModalPanel.IsInstantiated) {
                           CancelModalPanel.Instance.HideIfVisible(popped, immediate);
                         }
                       },
                       null,
                       Panels(basicPanels, EPanel.Credits));

      addPanelBehavior(EPanel.LinkRegisterRhinoAccountPanel,
                       (pushed, immediate, param) => {
                         LinkRegisterRhinoAccount.InstantiateAndShow(
                           LoadInPanelParent, pushed, immediate
                         );
                       },
                       (popped, immediate) => {
                         if (LinkRegisterRhinoAccount.IsInstantiated) {
                           LinkRegisterRhinoAccount.Instance.HideIfVisible(popped, immediate);
                         }
                       },
                       null,
                       Panels(basicPanels, EPanel.Credits));

      // Band panels list only basicPanels as cohabitable, so opening one hides quick launch,
      // announcements and any other band panel.
      addPanelBehavior(EPanel.PlayerProfileMenu,
                       showPlayerProfileMenu,
                       hidePlayerProfileMenu,
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.DailyMissions,
                       (pushed, immediate, param) => { showDailyMissionsPanel(pushed, immediate); },
                       (popped, immediate) => { hideDailyMissionsPanel(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.Achievements,
                       (pushed, immediate, param) => { showAchievementsPanel(pushed, immediate); },
                       (popped, immediate) => { hideAchievementsPanel(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.DeckSelect,
                       (pushed, immediate, param) => { showDeckSelect(pushed, immediate); },
                       (popped, immediate) => { hideDeckSelect(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.RegisterInGamePanel,
                       (pushed, immediate, param) => { showRegisterInGamePanel(pushed, immediate); },
                       (popped, immediate) => { hideRegisterInGamePanel(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.Community,
                       showCommunity,
                       hideCommunity,
                       null,
                       Panels(basicPanels));

      // CollectionMenu is a prior, so ShowPanel moves it to the top just before PathsPowers, and
      // popping PathsPowers with showCurrent returns to the collection menu.
      addPanelBehavior(EPanel.PathsPowers,
                       (pushed, immediate, param) => { showPathsPowers(pushed, immediate); },
                       (popped, immediate) => { hidePathsPowers(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.CollectionMenu));

      // The panel classes' static handlers already match the show and hide signatures and are
      // passed directly.
      addPanelBehavior(EPanel.LoginNotification,
                       LoginNotificationPanel.PanelStackShow,
                       LoginNotificationPanel.PanelStackHide,
                       null,
                       Panels(basicPanels, EPanel.Credits));

      addPanelBehavior(EPanel.ClosedBetaAccessRequiredPanel,
                       ClosedBetaAccessRequiredPanel.PanelStackShow,
                       ClosedBetaAccessRequiredPanel.PanelStackHide,
                       null,
                       Panels(basicPanels, EPanel.Credits));

      addPanelBehavior(EPanel.PlayMenu,
                       (pushed, immediate, param) => { showPlayMenu(pushed, immediate); },
                       (popped, immediate) => { hidePlayMenu(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.CollectionMenu,
                       (pushed, immediate, param) => { showCollectionMenu(pushed, immediate); },
                       (popped, immediate) => { hideCollectionMenu(popped, immediate); },
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.Store,
                       (pushed, immediate, param) => { showStorePanel(pushed, immediate, param); },
                       (popped, immediate) => { hideStorePanel(popped, immediate); },
                       null,
                       Panels(basicPanels));

      // PlayMenu is a prior, so popping Story with showCurrent makes the Play menu current again.
      addPanelBehavior(EPanel.Story,
                       (pushed, immediate, param) => { showStoryPanel(pushed, immediate); },
                       (popped, immediate) => { hideStoryPanel(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Casual1v1,
                       showCasual1v1Panel,
                       hideCasual1v1Panel,
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));
      addPanelBehavior(EPanel.Casual2v2,
                       showCasual2v2Panel,
                       hideCasual2v2Panel,
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Brawl,
                       (pushed, immediate, param) => { showBrawlPanel(pushed, immediate); },
                       (popped, immediate) => { hideBrawlPanel(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Trials,
                       (pushed, immediate, param) => { showTrialsPanel(pushed, immediate); },
                       (popped, immediate) => { hideTrialsPanel(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.TourneySchedule,
                       (pushed, immediate, param) => { showTourneySchedulePanel(pushed, immediate); },
                       (popped, immediate) => { hideTourneySchedulePanel(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Puzzle,
                       showPuzzlePanel,
                       hidePuzzlePanel,
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Gauntlet,
                       (pushed, immediate, param) => { showGauntletPanel(pushed, immediate); },
                       hideGauntletPanel,
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Arena,
                       (pushed, immediate, param) => { showArenaPanel(pushed, immediate); },
                       hideArenaPanel,
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.Ranked,
                       (pushed, immediate, param) => { showRankedPanel(pushed, immediate, param); },
                       (popped, immediate) => { hideRankedPanel(popped, immediate); },
                       null,
                       Panels(basicPanels),
                       Panels(EPanel.PlayMenu));

      addPanelBehavior(EPanel.PlayerProfileDetails,
                       showPlayerProfileDetails,
                       hidePlayerProfileDetails,
                       null,
                       Panels(basicPanels));

      addPanelBehavior(EPanel.PortraitSelect,
                       (pushed, immediate, param) => { showPortraitSelect(pushed, immediate); },
                       (popped, immediate) => { hidePortraitSelect(immediate); },
                       null,
                       Panels(basicPanels));
    }
  }

  void
  addPanelBehavior(
      EPanel panel,
      Action<bool, bool, object> showFn,
      Action<bool, bool> hideFn,
      IEnumerable<EPanel> companionPanels = null,
      IEnumerable<EPanel> cohabitablePanels = null,
      IEnumerable<EPanel> priorPanels = null)
  {
    // Each panel may be registered only once; a duplicate is ignored and fails the Verify.
    if (XDebug.Verify(!panelBehaviors.ContainsKey(panel))) {
      var panelBehavior = new PanelBehavior(panel);
      panelBehavior.Show = showFn;
      panelBehavior.Hide = hideFn;
      // Each collection is copied into the behavior's own sets; null leaves that set empty.
      if (companionPanels != null) {
        foreach (var i in companionPanels) {
          panelBehavior.Companions.Add(i);
        }
      }
      if (cohabitablePanels != null) {
        foreach (var i in cohabitablePanels) {
          panelBehavior.Cohabitable.Add(i);
        }
      }
      if (priorPanels != null) {
        foreach (var i in priorPanels) {
          panelBehavior.Priors.Add(i);
        }
      }
      panelBehaviors.Add(panel, panelBehavior);
    }
  }

  public void
  PopPanel(
    EPanel panel,
    bool showCurrent = false,
    bool immediate = false)
  {
    // Hide is called only if the panel was really on the stack, so popping an absent panel just
    // moves on to the optional showCurrent.
    if (ClientController.Instance.PanelStack.Remove(panel)) {
      PanelBehavior panelBehavior;
      if (XDebug.Verify(panelBehaviors.TryGetValue(panel, out panelBehavior))) {
        if (panelBehavior.Hide != null) {
          // The true flag tells the hide callback that the panel has left the stack; ShowPanel's
          // hides pass false because those panels stay on it.
          panelBehavior.Hide(true, immediate);
        }
      }
      // The band container follows whatever panel is now on top.
      refreshBandPanelContainer();
    }
    if (showCurrent) {
      // showCurrentMenu re-shows the new top, or starts over from Main or the login flow when the
      // stack is empty.
      showCurrentMenu();
    }
  }

  /*
  // This function allows the display of a panel that is suppressed by its placebo
  // without full intentionality. (Full intentionality includes both space and time.)
  // This prevents showing a Panel above certain Panels that should display on top of it
  // that happen to have a lower position in the Panel Stack.
  // For example, a Companion panel should probably not be shown above a Placebo panel.
  */
  public void
  ShowPanelSuppressed(
      EPanel panel,
      bool immediate = false,
      object param = null) {
    // Finds the lowest stack entry that is neither a companion nor cohabitable with itself, and
    // slips the new panel in just below it without showing it. The panel only shows now if no such
    // entry exists.
    EPanel bottommostPanel
      = ClientController.Instance.PanelStack.GetBottommost(
          pp => {
            PanelBehavior panelBehavior;
            if (!XDebug.Verify(panelBehaviors.TryGetValue(pp, out panelBehavior))) {
              return false;
            }
            // The lookup and the membership test use the same entry, so this asks whether a panel
            // lists itself as companion or cohabitable.
            return !(panelBehavior.Companions.Contains(pp)
                     || panelBehavior.Cohabitable.Contains(pp));
          });
    if (bottommostPanel != EPanel.None) {
      // The panel enters the stack with its param below that entry, so it appears later, when the
      // entries above it are popped and the current menu is shown again.
      ClientController.Instance.PanelStack.InsertBefore(bottommostPanel, panel, param);
      return;
    }
    // With no such entry this behaves as a plain ShowPanel.
    ShowPanel(panel, immediate, param);
  }

  public void
  ShowPanel(
      EPanel panel,
      bool immediate = false,
      object param = null)
  {
    PanelBehavior panelBehavior;
    // An unregistered panel logs a failure with its name and changes nothing.
    if (!XDebug.Verify(panelBehaviors.TryGetValue(panel, out panelBehavior),
        "Failed get panel behavior for: {0}", panel)) {
      return;
    }
    // Walks every panel id between TopBar and Max, so each id in that range needs a registered
    // behavior or the Verify fails. Companions are pushed if absent, cohabitable panels already on
    // the stack are re-shown with their stored param, and every other panel is hidden.
    for (EPanel panelKey = EPanel.TopBar; panelKey < EPanel.Last; ++panelKey) {
      // For example showing Main pushes or re-shows TopBar, PlayerProfile, Credits, QuickLaunch
      // and Announcements, re-shows RegisterPanel only if it is already stacked, and hides every
      // band panel while leaving them on the stack.
      if (panelKey != panel) {
        PanelBehavior hidePanelBehavior;
        if (XDebug.Verify(panelBehaviors.TryGetValue(panelKey, out hidePanelBehavior))) {
          if (panelBehavior.Companions.Contains(panelKey)) {
            if (!ClientController.Instance.PanelStack.Contains(panelKey)) {
              ClientController.Instance.PanelStack.Add(panelKey, null);
              // A companion pushed here is told pushed is true; one already on the stack gets
              // false, so it can skip setup meant only for a fresh push.
              hidePanelBehavior.Show(true, false, null);
            } else {
              // Need to called Show() in case of push
              hidePanelBehavior.Show(false, false, null);
            }
          } else if (panelBehavior.Cohabitable.Contains(panelKey)
              && ClientController.Instance.PanelStack.Contains(panelKey)) {
            // Need to called Show() in case of push
            hidePanelBehavior.Show(false, false, ClientController.Instance.PanelStack.GetValue(panelKey));
          } else {
            // Hidden panels stay on the stack, which is why the popped flag is false here.
            hidePanelBehavior.Hide(false, false);
          }
        }
      }
    }

    // Re-adding each prior moves it to the top while keeping its param, so a sub-panel such as
    // Story always sits directly above PlayMenu.
    foreach (EPanel prior in panelBehavior.Priors) {
      object priorParam = ClientController.Instance.PanelStack.GetValue(prior);
      ClientController.Instance.PanelStack.Remove(prior);
      ClientController.Instance.PanelStack.Add(prior, priorParam);
    }

    // The "pushed" flag is true only when the panel was not already on the stack; the panel is
    // then moved to the top either way.
    bool contains = ClientController.Instance.PanelStack.Contains(panel);
    panelBehavior.Show(!contains, immediate, param);
    // Remove then Add moves the entry to the top and replaces its stored param with the new one.
    ClientController.Instance.PanelStack.Remove(panel);
    ClientController.Instance.PanelStack.Add(panel, param);
    refreshBandPanelContainer();
  }

  void
  popAllBandPanels()
  {
    // Caps the loop at 100 pops. If band panels are still left, the stack is assumed stuck, so it
    // is cleared and rebuilt from scratch.
    var safety = 100;
    while (safety-- > 0) {
      EPanel panel
        = ClientController.Instance.PanelStack.GetTopmost(ii => BandPanels.Contains(ii));
      if (panel == EPanel.None) {
        break;
      }
      // Pops without showCurrent, so nothing is re-shown between pops. For example with [Main,
      // PlayMenu, Story], Story goes first, then PlayMenu, and Main is left.
      PopPanel(panel, false);
    }
    // The loop stops with safety at 99 or lower after a normal break, but at -1 once all 100 tries
    // are used up.
    if (!XDebug.Verify(safety > 0)) {
      ClearPanelStack();
      showCurrentMenu();
    }
  }

  void
  refreshBandPanelContainer()
  {
    // Skipped when this menu object is no longer in the scene, since the container and the profile
    // belong to it.
    if (this.ExistsInScene()) {
      bool show = BandPanels.Contains(ClientController.Instance.CurrentPanel);
      if (XDebug.Verify(BandPanelContainer != null)) {
        // On exactly when the current panel is a band panel; for example Store turns it on and
        // Main turns it off.
        BandPanelContainer.IsOn = show;
      }
      if (PlayerProfile != null) {
        PlayerProfile.RefreshMenuButtons();
      }
    }
  }

  void
  showCurrentMenu()
  {
    // An empty stack becomes Main when stand-alone or logged in. Otherwise a login panel is shown,
    // which pushes itself.
    if (ClientController.Instance.PanelStack.Empty) {
      if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn) {
        ClientController.Instance.PanelStack.Add(EPanel.Main, null);
      } else {
        showPressToStartOrLoginPanel();
      }
    }
    if (this.ExistsInScene()) {
      EPanel panel = ClientController.Instance.CurrentPanel;
      // The stored param is passed back, so a re-shown panel gets the same argument it was shown
      // with before.
      object param = ClientController.Instance.PanelStack.GetValue(panel);
      ShowPanel(panel, false, param);
    }
  }

  void
  refreshQuickLaunchPanel()
  {
    // Only refreshes a quick-launch panel that is already showing; it never opens one. It runs
    // whenever the match queue activity flags change.
    if (QuickLaunchPanel.IsActive()) {
      showQuickLaunchPanel(false);
    }
  }

  void
  setCurrentMenuFromSubscene()
  {
    // The current or default panel is shown first. Then, if the current scene names a subscene
    // whose text matches an EPanel name, that panel opens with the scene's value as param; an
    // unknown name is ignored.
    showCurrentMenu();
    var sceneNode = ClientController.Instance.CurrentScene;
    if (sceneNode != null
        && !string.IsNullOrEmpty(sceneNode.SubScene)) {
      EPanel panel;
      if (panelLookup.TryGetValue(sceneNode.SubScene, out panel)) {
        ShowPanel(panel, false, sceneNode.Value);
      }
    }
  }

  void
  Start()
  {
    // The controller is set up and this scene recorded before anything reads them, and the
    // behavior table is built before the panel helpers start and before onLogin or startLogin show
    // any panel.
    ClientController.ApplicationInitialize();
    ClientController.UpdateTimeScale();
    ClientController.Instance.PushScene("MainMenu2", null);

    // Removing before adding keeps one subscription even if Start runs again on a reused
    // controller.
    ClientController.Instance.OnMatchQueueActvityFlagsChanged -= refreshQuickLaunchPanel;
    ClientController.Instance.OnMatchQueueActvityFlagsChanged += refreshQuickLaunchPanel;

    var messageHandler = ClientController.Instance.MessageHandler;
    // All three messages go to onGetPlayerData, which waits until player data and inventory are
    // both present.
    messageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
    messageHandler.Register(EMessage.GetInventory, onGetPlayerData);
    messageHandler.Register(EMessage.GetDeck, onGetPlayerData);

    // The top bar's back button toggles the escape menu, and the Escape key goes through
    // EscapeKeyHandler.
    TopBar.Init(null, false, NavButtonType.Settings, OnBackButtonPressed, EscapeKeyHandler);

    // The true argument includes inactive children, so dropdowns and scroll views in hidden panels
    // are set up too.
    foreach (var dropdown in GetComponentsInChildren<Dropdown>(true)) {
      InputNormalizer.Normalize(dropdown);
    }

    foreach (var scrollRect in GetComponentsInChildren<ScrollRect>(true)) {
      InputNormalizer.Normalize(scrollRect, 1f /* directionalMultiplier*/);
    }

    FullScreenOverlay.Instance.FadeInScene();

    initPanelBehaviors();

    // Each helper's Start sets its starting visibility and wires its buttons; the login alert
    // helper has none and is switched on by the login panel's Show.
    LoginPanel.Start();
    LoginKnownUser.Start();
    ServerAnnouncements.Start();
    TFAPanel.Start();
    MessageBox.Start();
    StatusIcon.Start();
    CruciblePanel.Start();
    LoginOrContinueAsGuestPanel.Start();
    RegisterPanel.Start();
    AccountUnverifiedPanel.Start();
    ChangeEmailPanel.Start();
    WebGLLoginPanel.Start();

    // The remaining views start hidden without a fade.
    TermsOfServicePrivacyPolicyDialog.Hide(true);

    if (XDebug.Verify(TopBar.IsInstantiated)) {
      TopBar.Instance.Hide(true);
    }
    if (XDebug.Verify(PlayerProfile != null)) {
      PlayerProfile.Hide(true);
      SocialNotification = PlayerProfile.gameObject.GetComponentInChildrenCreateProxies<SocialNotification>();
    }
    if (XDebug.Verify(QuickLaunchPanel != null)) {
      QuickLaunchPanel.Hide(true);
    }
    // Hidden at once and then faded back in, so the credits always start from a hidden state.
    if (XDebug.Verify(CreditsPanel != null)) {
      CreditsPanel.Hide(true);
      CreditsPanel.Show(false);
    }
    if (XDebug.Verify(VersionText != null)) {
      VersionText.text = string.Format("v.{0}", "0.15.3.18");
    }

    AudioData.Instance.MusicController.PlayMenu();
    AudioData.Instance.UiHomeScreenAmbient.Play2D();
    // On first load the login flag is true; on later loads it is false.
    if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn) {
      onLogin(MainMenu2.firstLoad);
    } else {
      startLogin();
    }

    // The flag is cleared only after onLogin has read it, and the load sound plays only on the
    // first menu load of the process.
    if (MainMenu2.firstLoad) {
      MainMenu2.firstLoad = false;
      AudioData.Instance.UiHomeScreenLoad?.Play2D();
    }
  }

  void
  Update()
  {
    // Drives menu navigation and the status icon's pulse; the icon is not a MonoBehaviour, so it
    // needs this call.
    UiNavigation.StaticUpdate();
    StatusIcon.Update();
  }

  void
  startLogin()
  {
    // Only for an online client that is not logged in; any other state fails the check and
    // returns.
    if (!XDebug.Verify(!ClientController.Instance.IsStandAlone
        && !ClientController.Instance.IsLoggedIn)) {
      return;
    }

    // Order: a player who logged in before uses the token, if present, automatically or after a
    // prompt. Otherwise the external sign-in is logged out first, and then the matching login
    // panel is shown.
    if (ClientController.Instance.HasRegisteredLoggedIn) {
      if (ClientController.Instance.CanLoginWithToken) {
        if (ClientController.Instance.AllowAutoConnect) {
          loginWithToken();
        } else {
          ShowPanel(EPanel.LoginKnownUser);
        }
      } else {
        LoginWithGoogleClientTrusted.Logout(showPressToStartOrLoginPanel);
      }
    } else {
      LoginWithGoogleClientTrusted.Logout(
          () => {
            ShowPanel(EPanel.LoginOrContinueAsGuest);
          }
      );
    }
  }

  void
  cancelConnectAndLogin()
  {
    // Cancels the attempt and resets to the right login screen at once, because
    // ResetConnectionDialogs with no token always runs.
    ClientController.Instance.CancelConnectAndLogin();
    ResetConnectionDialogs();
  }

  void
  showLoginPanel()
  {
    Instance.ShowPanel(EPanel.Login);
  }

  void
  loginWithPassword(
      string email,
      byte[] password)
  {
    // beginLogin must come first: it clears the stack and shows the connecting modal whose text
    // phaseUpdate then changes.
    beginLogin();
    // The callbacks report progress, success, failure and a two-factor request; the two-factor
    // callback is passed only for password logins.
    ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginWithPassword(
        email,
        password,
        phaseUpdate,
        onConnectSucces,
        onConnectFail,
        onTFARequest));
  }

  public void
  loginWithToken()
  {
    beginLogin();
    PersistedLoginInfo loginInfo = ClientController.Instance.LoginInfo;
    // Both checks must pass; otherwise the failure path runs with InternalError, which removes the
    // connecting modal, shows a dialog and schedules no reset.
    if (XDebug.Verify(loginInfo != null)
        && XDebug.Verify(ClientController.Instance.CanLoginWithToken)) {
      ClientController.LoginParameters loginParams
          = ClientController.LoginParameters.LoginWithToken(
              loginInfo.AccountId,
              loginInfo.Token,
              phaseUpdate,
              onConnectSucces,
              onConnectFail);
      ClientController.Instance.ConnectAndLogin(loginParams);
    } else {
      onConnectFail(null, "InternalError");
    }
  }

  void
  createOrLoginAsGuest()
  {
    DBID guestAccountId;
    // A stored guest id is reused. Only when there is none is a new guest flow started, and that
    // flow requires the terms panel first.
    if (DBID.TryParse(PlayerPrefs.GetString("GuestAccountId"), out guestAccountId)
        && guestAccountId != DBID.Invalid) {
      String guestAccountPassword = PlayerPrefs.GetString("GuestAccountPassword");
      loginAsGuest(guestAccountId, guestAccountPassword);
      return;
    }

    // A cancellable connecting modal covers the site config fetch; its callback removes the modal
    // and shows either the terms panel or an error.
    ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
    ClientController.Instance.GetSiteConfigRetry(showTermsOfServicePrivacyPolicyAfterSiteConfig,
                                                 10);
  }

  void
  UpdateCancelModalText(
      string text,
      bool appendDots)
  {
    // Does nothing until the modal exists. The text set here is the base the dot coroutine adds
    // to, and dots are added only while the modal is on the panel stack.
    if (CancelModalPanel.IsInstantiated) {
      CancelModalPanel.Instance.Text = text;
      if (appendDots) {
        MonoBehaviourUtil.SafeStartSingleCoroutine(
            this, ref DoShowCancelModalPanelAppendDotsCoroutine, DoShowCancelModalPanelAppendDots());
      }
    }
  }

  public void
  ShowCancelModalPanel(
      string text,
      bool appendDots)
  {
    // Pushing the modal hides every other panel except the basic ones and Credits, which it lists
    // as cohabitable.
    ShowPanel(EPanel.CancelModalPanel);
    UpdateCancelModalText(text, appendDots);
  }

  public void
  ShowCancelModalPanelAndCancelConnectFailed(
      string text,
      bool appendDots)
  {
    ShowCancelModalPanel(text, appendDots);
    // Declared as null first so the lambda can refer to itself when it unsubscribes.
    EventHandler<CancelModalPanelClosedEventArgs> onCanceled
      = null;
    // The handler removes itself on the first close, so a later close cannot cancel a new
    // connection.
    onCanceled = (object sender, CancelModalPanelClosedEventArgs args) => {
      CancelModalPanel.Instance.Closed -= onCanceled;
      // Closing without cancelling only unsubscribes; cancelling also aborts the connection and
      // resets to the login screens.
      if (args.Canceled) {
        cancelConnectAndLogin();
      }
    };
    CancelModalPanel.Instance.Closed += onCanceled;
  }

  Coroutine DoShowCancelModalPanelAppendDotsCoroutine = null;

  IEnumerator
  DoShowCancelModalPanelAppendDots()
  {
    if (CancelModalPanel.IsInstantiated) {
      var baseString = CancelModalPanel.Instance.Text;
      while (ClientController.Instance.PanelStack.Contains(EPanel.CancelModalPanel)) {
        if (CancelModalPanel.IsInstantiated) {
          // For example a base of 10 characters grows to 11, 12 and 13, then goes back to 10.
          var newString = CancelModalPanel.Instance.Text;
          // Adds up to three dots to the base text and then starts again, every quarter second
          // while the modal is on the stack.
          if (newString.Length - baseString.Length < 3) {
            newString += ".";
          } else {
            newString = baseString;
          }
          CancelModalPanel.Instance.Text = newString;
        }
        yield return new WaitForSeconds(TextUpdateInterval);
      }
    }
    // Clearing the handle once the modal leaves the stack lets a later connection start the dots
    // again.
    DoShowCancelModalPanelAppendDotsCoroutine = null;  
  }

  void
  showTermsOfServicePrivacyPolicyAfterSiteConfig(
      SiteConfig siteConfig,
      string error)
  {
    // The connecting modal goes away in both cases; the terms panel opens only when the config
    // arrived.
    PopPanel(EPanel.CancelModalPanel);
    if (error != null) {
      GameDialog.ShowOk("MainMenu_ConnectFailed");
    } else {
      ShowPanel(EPanel.TermsOfServicePrivacyPolicy);
    }
  }

  public void
  CreateAndLoginToGuestAccount()
  {
    // Starts a login that creates a new guest account, using the same progress, success and
    // failure callbacks as every other login.
    XDebug.Log("Attempting to create guest account");
    beginLogin();
    ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(
        phaseUpdate, onConnectSucces, onConnectFail));
  }

  void
  loginAsGuest(
      DBID accountId,
      string password)
  {
    XDebug.Log("Attempting to login as guest account id {0}", accountId);

    beginLogin();
    // Logs in to the stored guest account with the same shared callbacks.
    ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginAsGuest(
        accountId, password,
        phaseUpdate,
        onConnectSucces, onConnectFail));
  }

  void
  loginWithGoogle()
  {
    beginLogin();
    loginWithOAuthProvider(OAuthProvider.Google);
  }

  void
  loginWithFacebook()
  {
    beginLogin();
    loginWithOAuthProvider(OAuthProvider.Facebook);
  }

  string
  loginWithOAuthProvider(OAuthProvider oauthProvider) {
    // Any connecting modal is removed, and a dialog with only a Cancel button waits while the
    // browser sign-in takes place.
    PopPanel(EPanel.CancelModalPanel);

    // dialogToken is set after GameDialog.Show returns; the cancel lambda captures the variable,
    // so it hides the right dialog when pressed later.
    int dialogToken = 0;
    dialogToken = GameDialog.Show(
      Localization.Get("OAuthLoginWithBrowser"),
      Localization.Get("Cancel"),
      (_dialogToken) => {
      // Cancel stops polling, closes the dialog, cancels any connection and resets to the login
      // screens.
      MonoBehaviourUtil.SafeStopCoroutine(this, ref this.loginWithOAuthPollCoroutine);
      GameDialog.Hide(dialogToken);
      ClientController.Instance.CancelConnectAndLogin();
      ResetConnectionDialogs();
    });

    var alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    var tokenBytes = new byte[48];
    // Filled from a cryptographic random generator, which is disposed right after use.
    using (var cryptoRng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
      cryptoRng.GetBytes(tokenBytes);
    }
    var tokenChars = new char[tokenBytes.Length];
    for (int i = 0; i < tokenChars.Length; ++i) {
      // Maps each random byte into the 64-character alphabet. Because 256 is a multiple of 64,
      // every character is equally likely, and 48 bytes give a 48-character token.
      tokenChars[i] = alphabet[tokenBytes[i] % alphabet.Length];
    }
    var oauthToken = new string(tokenChars);
    // Polling starts before the browser URL is returned. The same token is sent in the URL and
    // polled for, so the server can link the browser sign-in to this client.
    MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.loginWithOAuthPollCoroutine, loginWithOAuthProvider(oauthToken, dialogToken));

    var siteConfig = SiteConfig.Instance;
    if (siteConfig == null) {
      // Web page references main menu before site config is set, so just use whatever the URL is.
      siteConfig = new SiteConfig();
    }

    var oauthUrl = new StringBuilder();
    HttpUtil.AppendUrlKeyValue(oauthUrl, "OAuthProvider", EnumUtil.GetName(oauthProvider));
    HttpUtil.AppendUrlKeyValue(oauthUrl, "RhinoAuthToken", oauthToken);
    // The returned URL carries the provider name and the same token as query values; the caller
    // opens it in the browser.
    return HttpUtil.PrefixWithHttpOrHttpsIfMissing(siteConfig.GetWebsiteUrl("/Account/ExternalLogin?")) + oauthUrl.ToString();
  }

  /// <summary>
  /// Shape the JSON reply is parsed into; only AccountId is read.
  /// </summary>
  private class ExternalLoginAccountIdResponse {
    public DBID AccountId;
  }

  /// <summary>
  /// Handle of the polling coroutine, so Cancel can stop it.
  /// </summary>
  Coroutine loginWithOAuthPollCoroutine;

  IEnumerator
  loginWithOAuthProvider(string rhinoAuthToken, int dialogToken) {
    DateTime startTime = System.DateTime.UtcNow;
    TimeSpan timeout = TimeSpan.FromHours(1);

    bool hasAccountId = false;
    // Polls for at most one hour from the start. A failed request or an OK body that cannot be
    // parsed loops again without waiting.
    while (!hasAccountId && System.DateTime.UtcNow < startTime + timeout) {
      var getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
      // The yield instruction is released whatever the outcome, so the loop goes on even when the
      // site config fetch fails.
      ClientController.Instance.GetSiteConfigRetry((SiteConfig siteConfig, string error) => {
          getSiteConfigYieldInstruction.keepWaiting = false;
        }, 10);
      yield return getSiteConfigYieldInstruction;

      // Without a site config the request is skipped and the loop tries to fetch the config again.
      if (SiteConfig.Instance != null) {
        var postParams = new StringBuilder();
        HttpUtil.AppendUrlKeyValue(postParams, "rhinoAuthToken", rhinoAuthToken);

        var url = SiteConfig.Instance.GetWebsiteUrl("/Account/ExternalLoginAccountId?");
        url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(url);
        // The using block disposes each request before the next poll starts.
        using (var webRequest = UnityWebRequest.Get(url + postParams.ToString())) {
          yield return webRequest.SendWebRequest();

          if (!webRequest.isNetworkError) {
            switch ((HttpStatusCode)webRequest.responseCode) {

            case HttpStatusCode.OK:
              ExternalLoginAccountIdResponse accountIdResponse;
              string error;
              // On a reply that parses, the dialog closes and the client logs in with the account
              // id plus the same token; setting hasAccountId ends the loop.
              if (Json.Parse(webRequest.downloadHandler.text, out accountIdResponse, out error)) {
                GameDialog.Hide(dialogToken);
                var loginParams = ClientController.LoginParameters.LoginWithAccountIdAndToken(
                    accountIdResponse.AccountId,
                    rhinoAuthToken,
                    phaseUpdate,
                    onConnectSucces,
                    onConnectFail);
                ClientController.Instance.ConnectAndLogin(loginParams);
                hasAccountId = true;
              }
              break;

            // Not ready yet, poll again in 3 seconds
            case HttpStatusCode.NotFound:
              yield return new WaitForSeconds(3f);
              break;

            default: {
              var headers = webRequest.GetResponseHeaders();
              var headerString = new StringBuilder();
              if (headers != null) {
                foreach (var kvp in headers) {
                  headerString.AppendFormat("{0}: {1}\n", kvp.Key, kvp.Value);
                }
              }
              var downloadHandler = webRequest.downloadHandler;
              var bodyString = string.Empty;
              if (downloadHandler != null) {
                bodyString = downloadHandler.text;
              }
              XDebug.LogWarning("Unhandled http status code: {0}, headers: {1}, body:\n{2}",
                  webRequest.responseCode, headerString, bodyString
              );
              // Something unexpected, wait 3 seconds before polling again.
              yield return new WaitForSeconds(3f);
              break;
            }
            }
          }
        }
      }
    }

    // Reached on success or once the hour has passed.
    loginWithOAuthPollCoroutine = null;
  }

  void
  beginLogin()
  {
    // Clears the stack before showing the connecting modal, so the modal is the only panel during
    // login.
    ClearPanelStack();
    ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
    StatusIcon.Show(1, !ClientController.Instance.IsConnected);
  }

  void
  phaseUpdate(
      ClientController.LoginParameters.ELoginPhase phase)
  {
    // Login callbacks can arrive after the menu scene has unloaded, so each one returns early in
    // that case.
    if (!MainMenu2.ExistsInScene)
    {
      return;
    }
    // Each phase sets the modal text; Connected is the only one that does not ask for dots.
    switch(phase)
    {
    case ClientController.LoginParameters.ELoginPhase.FetchingSiteConfig:
      UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
      break;
    case ClientController.LoginParameters.ELoginPhase.Connecting:
      UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
      break;
    case ClientController.LoginParameters.ELoginPhase.Connected:
      UpdateCancelModalText(Localization.Get("MainMenu_Connected"), false);
      break;
    case ClientController.LoginParameters.ELoginPhase.Authenticating:
      UpdateCancelModalText(Localization.Get("MainMenu_Authenticating"), true);
      break;
    case ClientController.LoginParameters.ELoginPhase.AwaitingTFA:
      UpdateCancelModalText(Localization.Get("MainMenu_SendingTFA"), true);
      break;
    default:
      break;
    }
  }

  void
  onConnectSucces()
  {
    if (!MainMenu2.ExistsInScene)
    {
      return;
    }
    // Hands over to onLogin, which rebuilds the menu.
    this.onLogin(true);
  }

  void
  onConnectFail(
      ClientController.LoginParameters loginParams,
      string error)
  {
    if (!MainMenu2.ExistsInScene)
    {
      return;
    }
    // The modal is popped first, without re-showing another panel.
    PopPanel(EPanel.CancelModalPanel);
    string localerror = error;

    // Only errors not listed below schedule the delayed reset of the connection dialogs; version,
    // login, internal and beta-access errors leave the current panels in place.
    bool doTeardown = true;
    bool showRecourseDialog = true;
    // Each error is matched both as its raw key and as its localized text, because either form may
    // arrive.
    if (error == "InvalidClientVersion"
        || error == Localization.TryLocalize("InvalidClientVersion"))
    {
      doTeardown = false;
    }
    else if (error == "InvalidLogin"
        || error == Localization.TryLocalize("InvalidLogin"))
    {
      // For security reasons we should avoid holding onto passwords for longer than they are needed.
      // So if we fail to login, clear the password.
      LoginPanel.PasswordField.Instance.text = string.Empty;
      // Clearing the saved token makes CanLoginWithToken report false, so the next attempt must
      // use a password.
      ClientController.Instance.LoginInfo.Token = null;

      doTeardown = false;
    }
    else if (error == "InternalError"
        || error == Localization.TryLocalize("InternalError"))
    {
      doTeardown = false;
    }
    else if (error == "ErrorClosedBetaAccessRequired")
    {
      doTeardown = false;
      showRecourseDialog = false;
      // A beta access error gets its own panel instead of a dialog.
      ShowPanel(EPanel.ClosedBetaAccessRequiredPanel);
    }
    if (showRecourseDialog)
    {
      GameDialog.ShowOk(
          Localization.TryLocalize(localerror));
    }
    if (doTeardown)
    {
      // The token is the clock in milliseconds modulo 100000, plus one, so it is never zero. For
      // example 123456789 ms gives 56789 + 1 = 56790.
      var tok = resetConnectionDialogToken = (int)XTime.Milliseconds%(100*1000) + 1;
      // Resets the login screens one second later, unless a newer failure has replaced the token
      // by then.
      MonoBehaviourUtil.DoAfterDelay(this, 1f, () => ResetConnectionDialogs(tok));
    }
  }

  void
  onTFARequest()
  {
    if (!MainMenu2.ExistsInScene)
    {
      return;
    }
    // The two-factor panel appears after one second; until then the modal shows the sending text
    // set by phaseUpdate.
    MonoBehaviourUtil.DoAfterDelay(Instance, 1f, () => TFAPanel.Show());
  }

  /// <summary>
  /// 0 means no delayed reset is pending; onConnectFail stores a value from 1 to 100000.
  /// </summary>
  int resetConnectionDialogToken = 0;

  void
  ResetConnectionDialogs(int tok = 0)
  {
    // A token of zero always resets. Otherwise only the latest scheduled reset runs, so a delayed
    // reset from an earlier failure cannot clear dialogs opened since.
    if (tok == 0 || this.resetConnectionDialogToken == tok) {
      // The token is cleared first so the same reset cannot run twice.
      this.resetConnectionDialogToken = 0;
      PopPanel(EPanel.CancelModalPanel);
      ClearPanelStack();
      // Players who have logged in before go to the known-user or login panel; others go to the
      // login or guest choice.
      if (ClientController.Instance.HasRegisteredLoggedIn)
      {
        showPressToStartOrLoginPanel();
      }
      else
      {
        ShowPanel(EPanel.LoginOrContinueAsGuest);
      }
    }
  }

  void
  ClearPanelStack()
  {
    // Pops from the top one entry at a time, calling each hide callback without re-showing
    // anything in between.
    while (!ClientController.Instance.PanelStack.Empty)
    {
      Instance.PopPanel(ClientController.Instance.PanelStack.Top);
    }
  }

  void
  showPressToStartOrLoginPanel()
  {
    showLoginKnownUserOrLoginPanel();
  }

  void
  showLoginKnownUserOrLoginPanel()
  {
    // A saved token decides between the one-click screen and the full login form.
    if (ClientController.Instance.CanLoginWithToken) {
      ShowPanel(EPanel.LoginKnownUser);
    } else {
      showLoginPanel();
    }
  }

  public override void
  OnDestroy()
  {
    // Removes the handlers added in Start, RegisterLoggedInMessageHandlers and
    // ShowPlayerProfileAndMainMenu, so the controller no longer calls into a destroyed menu.
    UnregisterLoggedInMessageHandlers();
    if (ClientController.IsInstantiated) {
      ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onGetPlayerData);
      ClientController.Instance.MessageHandler.Unregister(EMessage.GetInventory, onGetPlayerData);
      ClientController.Instance.MessageHandler.Unregister(EMessage.GetDeck, onGetPlayerData);
      ClientController.Instance.GuestAccountRegistrationStatusChanged -= OnGuestAccountRegistrationStatusChanged;
      ClientController.Instance.OnMatchQueueActvityFlagsChanged -= refreshQuickLaunchPanel;
    }
    // Unsubscribes the login alert box from the controller's event.
    LoginAlertPanel.Dispose();
    base.OnDestroy();
  }

  public bool
  IsBlocked(
      EPanel panel)
  {
    // True when the current panel does not allow the given panel beside it. For example with Store
    // current, QuickLaunch is blocked because Store allows only the basic panels; a missing
    // behavior fails the check and gives false.
    EPanel currentPanel = ClientController.Instance.CurrentPanel;
    PanelBehavior panelBehavior;
    return XDebug.Verify(panelBehaviors.TryGetValue(currentPanel, out panelBehavior)
        && (panelBehavior.Cohabitable != null))
        && !panelBehavior.Cohabitable.Contains(panel);
  }

  void
  LogOut()
  {
    // Order: show the logging-out modal, forget saved credentials except the email, turn off
    // Remember Me, sign out of the external sign-in, then disconnect and reload the menu.
    ShowCancelModalPanel(Localization.Get("Menu_LoggingOut"), true);
    ClientController.Instance.ClearLoginInfoExceptEmail();
    ClientController.Instance.RememberMe = false;
    LoginWithGoogleClientTrusted.Logout(() => {
      Disconnect();
    });
  }

  void
  Disconnect()
  {
    ClientController.Instance.Disconnect();
    // Auto connect is turned off so the reloaded menu's startLogin does not log in with a token on
    // its own.
    ClientController.Instance.AllowAutoConnect = false;
    UnregisterLoggedInMessageHandlers();
    ClientController.Instance.LoadMainMenu();
  }

  void
  RegisterLoggedInMessageHandlers()
  {
    ClientController.Instance.DefaultMessageHandler.Register(EMessage.Error, onErrorMessage);
    // These are set by assignment, so a new value replaces any earlier one, and
    // UnregisterLoggedInMessageHandlers sets them back to null.
    ClientController.Instance.OnDisconnect = this.onLoggedInDisconnect;
    ClientController.Instance.OnReconnectSuccess = this.onReconnectSuccess;
    ClientController.Instance.OnReconnectFailed = this.onReconnectFailed;
  }

  void
  UnregisterLoggedInMessageHandlers()
  {
    if (ClientController.IsInstantiated) {
      ClientController.Instance.OnDisconnect = null;
      ClientController.Instance.OnReconnectSuccess = null;
      ClientController.Instance.OnReconnectFailed = null;
      ClientController.Instance.DefaultMessageHandler.Unregister(EMessage.Error, onErrorMessage);
    }
  }

  internal void
  onLogin(
      bool isLogin)
  {
    // Order: drop the connecting and two-factor dialogs, rebuild the stack from the subscene, and
    // then ask for fresh player data.
    PopPanel(EPanel.CancelModalPanel, false);
    TFAPanel.Hide(PanelFadeInTime);
    ClearPanelStack();
    setCurrentMenuFromSubscene();
    if (ClientController.Instance.IsLoggedIn) {
      RegisterLoggedInMessageHandlers();
    }
    // The local save is cleared and player data and inventory are requested; their replies reach
    // onGetPlayerData, which decides what to show.
    ClientController.Instance.ClearLocalPlayerSave();
    ClientController.Instance.RetrievePlayerData(true);
    ClientController.Instance.GetInventory(false);
    updateStatusIcon();
    ServerAnnouncements.TryShow();
    // A login that finishes while still reconnecting goes through the disconnect path, so the
    // reconnect dialog still appears.
    if (ClientController.Instance.IsReconnecting) {
      onLoggedInDisconnect();
    }
  }

  void
  updateStatusIcon()
  {
    if (XDebug.Verify(StatusIcon != null)) {
      int mode = ClientController.Instance.IsStandAlone ? 0 : 1;
      bool blinking = ClientController.Instance.IsReconnecting;
      StatusIcon.Show(mode, blinking);
    }
  }

  /// <summary>
  /// Queue of error texts, shown first in, first out; displayingLogingErrors stays true from the
  /// first enqueue until the queue is empty.
  /// </summary>
  readonly Queue<string> loginErrorMessages = new Queue<string>();
  bool displayingLogingErrors = false;

  void
  EnqueueLoginError(
      string message)
  {
    this.loginErrorMessages.Enqueue(message);
    // Only one error box is shown at a time. Closing it shows the next after the fade; once the
    // queue is empty the two-factor panel is shown again, or the dialogs are reset.
    if (!this.displayingLogingErrors) {
      this.displayingLogingErrors = true;
      DisplayNextLoginErrorMessage();
    }
  }

  void
  DisplayNextLoginErrorMessage()
  {
    if (loginErrorMessages.Count > 0) {
      var message = loginErrorMessages.Dequeue();
      MessageBox.Show(
          message,
          () => {
            // The next box waits PanelFadeInTime after the click, so this one has faded before the
            // next appears.
            MonoBehaviourUtil.DoAfterDelay(Instance, MainMenu2.PanelFadeInTime, () => DisplayNextLoginErrorMessage());
          });
    } else {
      if (TFAPanel.IsActive) {
        TFAPanel.Show();
      } else {
        ResetConnectionDialogs();
      }
      // The flag is cleared last, after the follow-up panel has been shown.
      this.displayingLogingErrors = false;
    }
  }

  void
  showReconnectStatus()
  {
    // Marks a menu dialog as modal so hideDisconnectDialog can tell the reconnect box is up; its
    // Cancel button gives up and disconnects.
    ModalStates.Instance.Set(ModalState.MenuDialog);
    MessageBox.Show(Localization.Get("MainMenu_ConnectionLost"),
                    Localization.Get("Cancel"),
                    () => {
                      ModalStates.Instance.Clear(ModalState.MenuDialog);
                      Disconnect();
                    });
  }

  void
  hideDisconnectDialog()
  {
    // The box is hidden only while the MenuDialog modal state is set, so a message box shown for
    // another reason is left alone.
    if (ModalStates.Instance.IsActive(ModalState.MenuDialog)) {
      ModalStates.Instance.Clear(ModalState.MenuDialog);
      MessageBox.Hide(PanelFadeInTime);
    }

    // Also cancels a delayed show that has not run yet.
    MonoBehaviourUtil.SafeStopCoroutine(this, ref disconnectDialogCoroutine);
  }

  Coroutine disconnectDialogCoroutine;
  const float reconnectDialogDelay = 3f;

  void
  onLoggedInDisconnect()
  {
    hideDisconnectDialog();
    // The reconnect dialog appears only if the reconnect has not finished within 3 seconds;
    // success or failure cancels it.
    disconnectDialogCoroutine = MonoBehaviourUtil.DoAfterDelay(this, reconnectDialogDelay, showReconnectStatus);
  }

  void
  onReconnectSuccess(
      ReconnectResponseMessage message)
  {
    hideDisconnectDialog();
  }

  void
  onReconnectFailed(
      string error)
  {
    hideDisconnectDialog();
    // All panels are cleared, then a blocking failure box is shown whose button disconnects and
    // reloads the menu.
    ClearPanelStack();
    ModalStates.Instance.Set(ModalState.MenuDialog);
    MessageBox.Show(Localization.Get("MainMenu_FailedToReconnect"),
                    () => {
                             ModalStates.Instance.Clear(ModalState.MenuDialog);
                             Disconnect();
                           });
  }

  public void
  showTopBar()
  {
    if (TopBar.IsInstantiated) {
      TopBar.Instance.Show(false);
    }
  }

  public void
  hideTopBar()
  {
    if (TopBar.IsInstantiated) {
      TopBar.Instance.Hide(false);
    }
  }

  public void
  ShowPlayerProfileAndMainMenu() {
    // Chooses which floating account prompt to place: unverified, register, or neither for a full
    // account. ShowPanelSuppressed keeps the prompt below a panel already on the stack.
    if (XDebug.Verify(ClientController.Instance.HasPlayerData)) {
      var playerData = ClientController.Instance.PlayerData;
      if (playerData.IsAccountPendingVerification) {
        ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
      } else if (playerData.IsGuestAccount) {
        ShowPanelSuppressed(EPanel.RegisterPanel);
      } else {
        PopPanel(EPanel.RegisterPanel);
        PopPanel(EPanel.AccountUnverifiedPanel);
      }
    }
    // Reads PlayerData without the check above, so this line needs player data to be present.
    if (ClientController.Instance.PlayerData.IsGuestAccount) {
      ClientController.Instance.GuestAccountRegistrationStatusChanged += OnGuestAccountRegistrationStatusChanged;
    } else {
      // This should be a no-op if we didn't previously add it
      ClientController.Instance.GuestAccountRegistrationStatusChanged -= OnGuestAccountRegistrationStatusChanged;
    }
    if (GuestAccountRegisterPendingButton != null) {
      GuestAccountRegisterPendingButton.OnEmailUpdated();
    }
    refreshQuickLaunchPanel();
    // Finally re-shows the top of the stack, or Main when it is empty.
    showCurrentMenu();
  }

  void
  onGetPlayerData(
      NetMessage untypedMessage)
  {
    // Ignored when the menu is gone or disabled, since the handlers stay registered on the
    // controller until OnDestroy.
    if (!this.ExistsInScene() || !this.isActiveAndEnabled) {
      return;
    }
    // Player data and inventory arrive in separate messages; nothing happens until both are held.
    if (!ClientController.Instance.HasPlayerData || !ClientController.Instance.HasInventory)
    {
      // Once we get both player data and inventory we will handle the message.
      return;
    }
    TopBar.Instance.ShowCurrencyPanel(true);
    // Mob clients skip the tutorial; others need it when no difficulty has been set.
    bool needsTutorial = !ClientController.Instance.IsMob
      && ClientController.Instance.Difficulty == GameDifficulty.None;
    if (needsTutorial) {
      // If the game difficulty variable has no state, but we've already finished Story001,
      // set the game difficulty in a fixed way, rather than skip showing the welcome screen.
      if (ClientController.Instance.HasMissionState
          && !ClientController.Instance.MissionState.HasCombatMission) {
        needsTutorial = false;
        ClientController.Instance.SetDifficulty(GameDifficulty.Hard);
      }
    }
    Challenge challenge;
    Challenger challenger;

    // Order of priority: an active 2v2 challenge, then a pending queued match, then the tutorial
    // welcome, then Story001 or the main menu.
    if (ClientController.GetActiveChallengeState(out challenge, out challenger, MatchType.TwoHG))
    {
      ShowPanel(EPanel.Casual2v2);
    }
    else if (ClientController.Instance.IsMatchOnDeck) {
      // We rely on the server to correctly match us up but match requests can potentially time out.
      // If for any reason we are still on deck, return to the matchqueue panel.
      ShowMatchQueuePanel();
    } else if (needsTutorial) {
      ShowPanel(EPanel.Welcome);
    } else {
      if (   ShouldStartStory001Immediately
          && (!WelcomePanel.IsInstantiated || !WelcomePanel.Instance.IsActive()))
      {
        BeginStory001();
      }
      else
      {
        ShowPlayerProfileAndMainMenu();
        // A login notification is tried after the home screen is up.
        LoginNotificationPanel.TryShow();
      }
    }
  }

  /// <summary>
  /// Every condition must hold. For example a player who finished Story001, or has a story, brawl
  /// or puzzle game in progress, does not start it here.
  /// </summary>
  public bool ShouldStartStory001Immediately {
    get {
      PlayerData playerData = ClientController.Instance.PlayerData;
      return playerData != null
          && !ClientController.Instance.IsMob
          // The normal login path can't handle this situation since it requires us to use an item
          // that we don't have.
          && !playerData.Missions.IsComplete(MissionDatabase.Story001Guid)
          // Don't want to accidentally begin Story001 again.
          && !ClientController.Instance.HasStartedStory001ImmediatelyOnLogin
          // These include a call to GetMissionStateRequest (usually within a Load message).
          && !ClientController.Instance.StoryGameInProgress
          && !ClientController.Instance.BrawlGameInProgress
          && !ClientController.Instance.PuzzleGameInProgress;
    }
  }

  public void
  ShowMatchQueuePanel()
  {
    // Requires the client to be in a match queue. Band panels are popped first so the queue panel
    // opens on an empty band; an unknown match type only logs a warning.
    if (!XDebug.Verify(ClientController.Instance.InMatchQueue))
    {
      return;
    }
    popAllBandPanels();
    switch(ClientController.Instance.MatchQueueMatchType)
    {
    case MatchType.Arena:
      ShowPanel(EPanel.Arena);
      break;
    case MatchType.TwoHG:
      ShowPanel(EPanel.Casual2v2);
      break;
    case MatchType.Ranked:
      ShowPanel(EPanel.Ranked);
      break;
    case MatchType.Versus:
      ShowPanel(EPanel.Casual1v1);
        break;
    default:
        XDebug.LogWarning(string.Format("Unhandled match type {0}.", ClientController.Instance.MatchQueueMatchType));
        break;
    }
  }

  public void
  BeginStory001()
  {
    // The flag is set before starting, so ShouldStartStory001Immediately returns false on the next
    // login.
    ClientController.Instance.HasStartedStory001ImmediatelyOnLogin = true;
    ClientController.Instance.BeginStoryMission(MTSingleton<WorldDatabase>.Instance.missiondb.Story001);
  }

  void
  OnGuestAccountRegistrationStatusChanged(
      object sender,
      EventArgs args)
  {
    // Swaps the floating account prompt to match the new status, popping the old one with
    // showCurrent before placing the new one.
    var pd = ClientController.Instance.PlayerData;
    if (pd != null) {
      if (pd.IsAccountPendingVerification) {
        PopPanel(EPanel.RegisterPanel, showCurrent: true);
        ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
      } else if (pd.IsGuestAccount) {
        PopPanel(EPanel.AccountUnverifiedPanel, showCurrent: true);
        ShowPanelSuppressed(EPanel.RegisterPanel);
      } else {
        PopPanel(EPanel.RegisterPanel);
        PopPanel(EPanel.AccountUnverifiedPanel, showCurrent: true);
      }
    }
    if (ClientController.Instance.PlayerData.IsGuestAccount) {
      if (GuestAccountRegisterPendingButton != null) {
        GuestAccountRegisterPendingButton.OnEmailUpdated();
      }
    } else {
      // Once the account is no longer a guest, the pending-register button is destroyed and the
      // field cleared through the reference.
      GameObjectUtil.SafeDestroy(ref GuestAccountRegisterPendingButton);
    }
  }

  public void
  OnBackButtonPressed()
  {
    EscapeMenu.ToggleEscapeMenu();
  }

  public bool
  TryPopBandPanel()
  {
    // Returns true when the Escape press was used up: a 2v2 panel may handle it itself, otherwise
    // the current band panel is popped and the panel below is shown.
    if (BandPanels.Contains(ClientController.Instance.CurrentPanel)) {
      if (   ClientController.Instance.CurrentPanel == EPanel.Casual2v2
          && Casual2v2Panel.IsInstantiated
          && Casual2v2Panel.Instance.TryEscape()) {
        return true;
      }
      PopPanel(ClientController.Instance.CurrentPanel, true);
      return true;
    }
    return false;
  }

  public void
  EscapeKeyHandler()
  {
    // Priority: an open modal first, then the top band panel, then the escape menu; ignored while
    // the window is not focused.
    if (UnityEngine.Application.isFocused) {
      if (ModalStates.TryEscape()) {
        return;
      }
      if (TryPopBandPanel()) {
        return;
      }
      EscapeMenu.ToggleEscapeMenu();
    }
  }

  void
  onErrorMessage(
      NetMessage untypedMessage)
  {
    var msg = untypedMessage as ErrorMessage;
    if (!XDebug.Verify(msg != null)) {
      return;
    }
    string error = msg.Error;
    // Known keys are localized and other text passes through as it is; closing the dialog re-shows
    // the current panel.
    if (Localization.ContainsKey(error)) {
      error = Localization.Get(error);
    }
    GameDialog.Show(error,
                    Localization.Get("OK"),
                    (tok) => {
                      GameDialog.Hide(tok);
                      showCurrentMenu();
                    });
  }

  public void
  OnClickLogoutButton()
  {
    // Confirm runs LogoutConfirmClicked; Cancel only hides the dialog.
    GameDialog.Show(Localization.Get("MainMenu_LogoutConfirmation"),
                    Localization.Get("MainMenu_Logout"),
                    LogoutConfirmClicked,
                    Localization.Get("Cancel"),
                    GameDialog.Hide);
  }

  private void
  LogoutConfirmClicked(
      int dialogToken)
  {
    GameDialog.Hide(dialogToken);
    LogOut();
  }

  void
  setTooltip(
      string tooltip,
      string tooltip2,
      Color color)
  {
    if (XDebug.Verify(MainMenuTooltip != null)) {
      // Null texts become empty strings.
      MainMenuTooltip.text = tooltip == null ? "" : tooltip;
    }
    if (XDebug.Verify(MainMenuTooltip2 != null)) {
      MainMenuTooltip2.text = tooltip2 == null ? "" : tooltip2;
      MainMenuTooltip2.color = color;
    }
  }

// Band Panels

  void
  showWelcomePanel(
      bool pushed,
      bool immediate,
      object param = null)
  {
    // Welcome loads under its own parent instead of the band parent.
    WelcomePanel.InstantiateAndShow(WelcomePanelPrefab,
                                    WelcomeLoadInPanelParent,
                                    pushed,
                                    immediate);
  }

  void
  hideWelcomePanel(
      bool removed,
      bool immediate)
  {
    if (WelcomePanel.IsInstantiated
        && WelcomePanel.Instance.IsActive()) {
      WelcomePanel.Instance.Hide(removed, immediate);
    }
  }

  // Menu Cues

  public bool
  ProfileHasCue()
  {
    // Cue methods tell whether a menu button shows its attention marker; the profile cue follows
    // level-up rewards waiting to be collected.
    return ClientController.Instance.HasLevelUpRewardsToCollect();
  }

  public bool
  DecksHasCue()
  {
    return false;
  }

  public bool
  CollectionsHasCue()
  {
    // The collection cue is on when either cards or packs has one.
    return CardsHasCue() || PacksHasCue();
  }

  public bool
  CardsHasCue()
  {
    return ClientController.Instance.HasNewCards();
  }

  public bool
  PacksHasCue()
  {
    if (!ClientController.Instance.HasInventory) {
      return false;
    }
    // For example stored 3 with 1 pack left lowers the stored value to 1 and gives no cue; stored
    // 0 with 2 packs gives a cue.
    int packCount = GetPackCount();
    // The stored pack count is lowered if packs were used up. The cue appears only once packs
    // exist and the player has not opened the pack view since the count was zero.
    if (ClientController.Instance.DisplayCueValuePacks > packCount)
    {
        ClientController.Instance.DisplayCueValuePacks = packCount;
    }
    return ClientController.Instance.DisplayCueValuePacks == 0 && packCount > 0;
  }

  public bool
  PortraitsHasCue()
  {
    return false;
  }

  public bool
  PathsPowersHasCue()
  {
    return false;
  }

  public bool
  GalleryHasCue()
  {
    return false;
  }

  public bool
  PlayHasCue()
  {
    // The Play cue is on when story, gauntlet or arena has one.
    return StoryHasCue() || GauntletHasCue() || ArenaHasCue();
  }

  public bool
  StoryHasCue()
  {
    // The story cue needs the story entry to be enabled and a combat mission to be pending.
    return MenuValidate(EPanel.Story)
      && ClientController.Instance.HasMissionState
      && ClientController.Instance.MissionState.HasCombatMission;
  }

  public bool
  GauntletHasCue()
  {
    return ClientController.Instance.GauntletInProgress;
  }

  public bool
  ArenaHasCue()
  {
    return ClientController.Instance.ArenaInProgress;
  }

  public bool
  BrawlHasCue()
  {
    return ClientController.Instance.BrawlGameInProgress;
  }

  public bool
  PuzzleHasCue()
  {
    return Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress,
                               ClientController.Instance.PlayerLevel);
  }

  public bool
  TrialsHasCue()
  {
    return false;
  }

  public bool
  TourneyHasCue()
  {
    return false;
  }

  public bool
  Casual1v1HasCue()
  {
    return false;
  }

  public bool
  Casual2v2HasCue()
  {
    return false;
  }

  public bool
  RankedHasCue()
  {
    return false;
  }

  public bool
  StoreHasCue()
  {
    // Mob clients and clients without player data never get the store cue.
    if (ClientController.Instance.IsMob
        || !ClientController.Instance.HasPlayerData)
    {
      return false;
    }
    int price = getCorePackPrice();
    // The cue shows when gold has reached the core pack price since the store was last opened. For
    // example, with a price of 100, stored 80 and gold 120, the cue is on.
    if (ClientController.Instance.DisplayCueValueGold > ClientController.Instance.Gold)
    {
        ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;
    }
    return ClientController.Instance.DisplayCueValueGold < price && !(ClientController.Instance.Gold < price);
  }

  public bool
  QuestsHasCue()
  {
    // The quests cue is on when the weekly chest's CanOpen returns null, which is treated as
    // openable, or when daily missions or achievements have a cue.
    return (!ClientController.Instance.IsMob && ClientController.Instance.SStoreWeeklyChest.CanOpen() == null)
      || DailyMissionsHasCue()
      || AchievementsHasCue();
  }

  public bool
  DailyMissionsHasCue()
  {
    return ClientController.IsInstantiated && ClientController.Instance.CueDailyMissions;
  }

  public bool
  AchievementsHasCue()
  {
    return HasAchievementsToCollect();
  }

  public bool
  SocialHasCue()
  {
    return false;
  }

  public bool
  SocialHasChallengeCue()
  {
    // True as soon as one challenger has not accepted yet.
    if (ClientController.IsInstantiated)
    {
      ClientSocial social = ClientController.Instance.Social;
      if (social != null && social.Challengers != null && social.Challengers.Count > 0)
      {
        foreach (var challenger in social.Challengers.Values)
        {
          if (!challenger.Accepted)
          {
             return true;
          }
        }
      }
    }
    return false;
  }

  void
  showPlayerProfile(
      bool pushed,
      bool immediate,
      object param = null)
  {
    if (XDebug.Verify(PlayerProfile != null)) {
      // In stand-alone mode any profile override is cleared before the refresh.
      if (ClientController.Instance.IsStandAlone) {
        PlayerProfile.SetOverride(null, GUID.Invalid);
      }
      PlayerProfile.Refresh();
      PlayerProfile.Show(immediate);
    }
  }

  void
  hidePlayerProfile(
      bool popped,
      bool immediate)
  {
    PlayerProfile.Hide(immediate);
  }

  int
  getCorePackPrice()
  {
    StoreDisplayData display = MTSingleton<StoreDisplayDatabase>.Instance.GetByName("CardPackCore");
    if (!XDebug.Verify(display != null && display.ItemLink != null)) {
      // A missing store entry gives a price of zero.
      return 0;
    }
    return display.ItemLink.GetPrice(Currency.Gold);
  }

  private bool
  hasBrawlGameInProgress()
  {
    // Online, the flag is taken as it is; only stand-alone play checks it against the local save.
    if (!ClientController.Instance.BrawlGameInProgress) {
      return false;
    }
    // A stand-alone flag with no valid brawl save is cleared here, so the resume offer goes away.
    if (ClientController.Instance.IsStandAlone) {
      var savedGameState = ClientController.Instance.SavedGameState;
      if (savedGameState == null) {
        ClientController.Instance.BrawlGameInProgress = false;
        return false;
      }
      var gameSetup = savedGameState.GameSetup;
      if (!XDebug.Verify(gameSetup != null)) {
        ClientController.Instance.BrawlGameInProgress = false;
        return false;
      }
      if (!XDebug.Verify(gameSetup.MatchType == MatchType.Brawl)) {
        ClientController.Instance.BrawlGameInProgress = false;
        return false;
      }
      return true;
    } else {
      return true;
    }
  }

  private bool
  hasPuzzleGameInProgress()
  {
    // Same checks as hasBrawlGameInProgress, made against the saved puzzle state.
    if (!ClientController.Instance.PuzzleGameInProgress) {
      return false;
    }
    if (ClientController.Instance.IsStandAlone) {
      var savedPuzzleState = ClientController.Instance.SavedPuzzleState;
      if (savedPuzzleState == null) {
        ClientController.Instance.PuzzleGameInProgress = false;
        return false;
      }
      var gameSetup = savedPuzzleState.GameSetup;
      if (!XDebug.Verify(gameSetup != null)) {
        ClientController.Instance.PuzzleGameInProgress = false;
        return false;
      }
      if (!XDebug.Verify(gameSetup.MatchType == MatchType.Puzzle)) {
        ClientController.Instance.PuzzleGameInProgress = false;
        return false;
      }
      return true;
    } else {
      return true;
    }
  }

  void
  quicklaunchContinueGame()
  {
    // The quick-launch suggestion is refreshed when the continue call completes.
    ClientController.Instance.ContinueSavedGame(() => { refreshQuickLaunchPanel(); });
  }

  void
  quicklaunchContinuePuzzle()
  {
    ClientController.Instance.ContinueSavedPuzzle(() => { refreshQuickLaunchPanel(); });
  }

  public QuickLaunchInfo GetQuickLaunchToDisplay()
  {

    // Checks run in a fixed order and the first match wins: story in progress, rewards, missions,
    // chest, live queues, saved games, then next activities.
    if (ClientController.Instance.IsMob)
    {
        return null;
    }

    if (!ClientController.Instance.HasPlayerData)
    {
      return null;
    }

    MissionData missionInProgress = ClientController.Instance.GetStoryGameInProgress();
    if (missionInProgress != null)
    {
        // Player is engaged in a (Story) Mission and should click to continue it.
        return new QuickLaunchInfo("ResumeStory",
            missionInProgress.Name,
            "Continue",
            missionInProgress.QuicklaunchFraming,
            quicklaunchContinueGame);
    }

    if (ClientController.Instance.HasLevelUpRewardsToCollect()) {
      return new QuickLaunchInfo("QuickLaunch_LevelRewardsTitle",
        "QuickLaunch_LevelRewards",
        "QuickLaunch_LevelRewardsButton",
        ArtDatabase.Instance.LevelRewardsBackgroundFraming,
        () => {
          // Opens the profile details for the player's own account at the level panel page.
          ShowPanel(EPanel.PlayerProfileDetails, param:
              new ShowPlayerProfileParams(
                  ClientController.Instance.AccountId,
                  true, "PlayerLevelPanel", -1f, null
               )
          );
        });
    }

    if (ClientController.Instance.HasMaatRewardsToCollect()) {
      return new QuickLaunchInfo("QuickLaunch_MaatRewardsTitle",
        "QuickLaunch_MaatRewards",
        "QuickLaunch_LevelRewardsButton",
        ArtDatabase.Instance.LevelRewardsBackgroundFraming,
        () => {
          ShowPanel(EPanel.PlayerProfileDetails, param:
              new ShowPlayerProfileParams(
                  ClientController.Instance.AccountId,
                  true, "MaatPanel", -1f, null
               )
          );
        });
    }

    if (ClientController.Instance.HasDailyMissionsToCollect()) {
      return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle",
        "QuickLaunch_DailyMissions2",
        "QuickLaunch_DailyMissionsButton",
        ArtDatabase.Instance.DailyMissionsBackgroundFraming,
        () => {
          ShowPanel(EPanel.DailyMissions);
        });
    }

    if (HasAchievementsToCollect()) {
        return new QuickLaunchInfo("QuickLaunch_AchievementsTitle",
          "QuickLaunch_Achievements",
          "QuickLaunch_AchievementsButton",
          ArtDatabase.Instance.AchievementsBackgroundFraming,
          () => {
              ShowPanel(EPanel.Achievements);
          });
    }

    // The chest suggestion opens the daily missions panel.
    if(ClientController.Instance.SStoreWeeklyChest.CanOpen() == null) {
      return new QuickLaunchInfo("QuickLaunch_ChestTitle",
        "QuickLaunch_Chest",
        "QuickLaunch_ChestButton",
        ArtDatabase.Instance.ChestBackgroundFraming,
          () => {
              ShowPanel(EPanel.DailyMissions);
          });
    }

    // The live queue suggestion needs no current story mission, some queue activity, and more than
    // two seconds since LookingForMatchTime; 2v2 is checked before 1v1 and arena.
    if (ClientController.Instance.HasMissionState
        && ClientController.Instance.GetCurrentStoryMission() == null
        && ClientController.Instance.MatchQueueActivityFlags != 0
        && UnityEngine.Time.time - ClientController.Instance.LookingForMatchTime > 2.0f)
    {
      string labelKey = null;
      Action buttonAction = null;
      if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG)) {
        labelKey = "QuickLaunch_PvpTitle2v2";
        buttonAction = () => ShowPanel(EPanel.Casual2v2);
      } else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1)) {
        labelKey = "QuickLaunch_PvpTitleVersus";
        buttonAction = () => ShowPanel(EPanel.Casual1v1);
      } else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.Arena)) {
        labelKey = "QuickLaunch_PvpTitleArena";
        buttonAction = () => ShowPanel(EPanel.Arena);
      }
      if (labelKey != null) {
        return new QuickLaunchInfo(labelKey,
          "QuickLaunch_Pvp",
          "QuickLaunch_PvpButton",
          ArtDatabase.Instance.PvpBackgroundFraming,
          buttonAction);
      }
    }

    if (hasBrawlGameInProgress()) {
        return new QuickLaunchInfo("ResumeBrawl",
          "ResumeBrawl",
          "Continue",
          ArtDatabase.Instance.BrawlBackgroundFraming,
          () => {
              quicklaunchContinueGame();
          });
    }

    if (hasPuzzleGameInProgress()) {
        return new QuickLaunchInfo("ResumePuzzle",
          "ResumePuzzle",
          "Continue",
          ArtDatabase.Instance.PuzzleBackgroundFraming,
          () => {
              quicklaunchContinuePuzzle();
          });
    }

    // Shown only when the missions have changed since they were last viewed and the player has won
    // at least once.
    if(ClientController.Instance.HasDailyMissionsInProgress()
      && ClientController.Instance.CurrentDailyMissionsChecksum != ClientController.Instance.LastViewedDailyMissions
      && ClientController.Instance.PlayerData.PlayStats.Wins > 0) {
        return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle",
          "QuickLaunch_DailyMissions1",
          "QuickLaunch_DailyMissionsButton",
          ArtDatabase.Instance.DailyMissionsBackgroundFraming,
        () => {
          ShowPanel(EPanel.DailyMissions);
        });
    }

    if (ClientController.Instance.GauntletInProgress) {
      return new QuickLaunchInfo("NextActivity",
        "Activity_Gauntlet",
        "NextMissionButton", ArtDatabase.Instance.GauntletBackgroundFraming,
        () => {
            MenuClick(EPanel.Gauntlet);
        });
    }

    if (ClientController.Instance.TrialsInProgress) {
      return new QuickLaunchInfo("NextActivity",
        "Activity_Trials",
        "NextMissionButton",
        ArtDatabase.Instance.TrialsBackgroundFraming,
        () => {
            MenuClick(EPanel.Trials);
        });
    }

    if (ClientController.Instance.HasMissionState)
    {
      MissionData story = ClientController.Instance.GetCurrentStoryMission();
      if (story != null)
      {
          // Index 0 is the first story episode and gets the begin wording; later episodes get
          // next-episode wording.
          string headerKey = story.Index == 0 ? "BeginStory" : "NextEpisode";
          string buttonKey = story.Index == 0 ? "BeginStoryButton" : "NextMissionButton";
          return new QuickLaunchInfo(headerKey,
                  story.Name,
                  buttonKey,
                  story.QuicklaunchFraming,
                  quicklaunchNextMission);
      }
    }

    if (PuzzleHasCue())
    {
      return new QuickLaunchInfo("QuickLaunch_PuzzleTitle",
          "QuickLaunch_Puzzle",
          "NextMissionButton",
          ArtDatabase.Instance.PuzzleBackgroundFraming,
          ()=>{ MenuClick(EPanel.Puzzle); });
    }

    // An equipped deck that cannot be used suggests the deck manager.
    if (!ClientController.Instance.IsEquippedDeckUsable)
    {
        return new QuickLaunchInfo("QuickLaunchDeckManager",
        "Activity_DeckManager", "DeckManagerButton", ArtDatabase.Instance.DeckManagerBackgroundFraming, DeckClick);
    }

    if (StoreHasCue())
    {
      return new QuickLaunchInfo("Quicklaunch_Store",
        "Quicklaunch_BuyPacks",
        "DeckManagerButton",
        ArtDatabase.Instance.StoreBackgroundFraming, StoreMenuClick
        );
    }

    if (PacksHasCue())
    {
      return new QuickLaunchInfo("QuickLaunch_OpenPacksTitle",
        "QuickLaunch_OpenPacks",
        "QuickLaunch_OpenPacksButton",
        ArtDatabase.Instance.PacksBackgroundFraming,
              PacksMenuClick);
    }

    return null;
  }

  void
  showQuickLaunchPanel(
      bool pushed,
      bool immediate = false)
  {
    var info = this.GetQuickLaunchToDisplay();
    // With no suggestion the panel is left as it is rather than hidden.
    if (info == null) {
      return;
    }
    this.QuickLaunchPanel.Show(
        info.Title, info.Name, info.Button, info.Background, info.ButtonAction, immediate
    );
  }

  void
  quicklaunchNextMission()
  {
    ClientController.Instance.BeginStoryMission(0);
  }


  void
  hideQuickLaunchPanel(
      bool popped,
      bool immediate = false)
  {
    this.QuickLaunchPanel.Hide(immediate);
  }

  void
  showAnnouncementsPanel(
      bool immediate = false)
  {
    // The immediate flag is not used; TryShow decides whether anything appears.
    ServerAnnouncements.TryShow();
  }

  void
  hideAnnouncementsPanel(
    bool immediate)
  {
    ServerAnnouncements.Hide(immediate);
  }

  public int GetPackCount()
  {
    var inventory = ClientController.Instance.Inventory;
    // Adds up the quantity of every booster item; a missing inventory or a mob client gives 0. For
    // example boosters with 2 and 3 give 5.
    if (inventory == null || ClientController.Instance.IsMob) {
      return 0;
    }
    var count = 0;
    foreach (var item in inventory.Items) {
      if (Item.IsBooster(item.ItemTypeGuid)) {
        count += item.Quantity;
      }
    }
    return count;
  }

  public bool
  StoryMenuValidate(
    out string tooltip,
    out string tooltip2,
    out Color tooltip2Color)
  {
    // The second tooltip line is always empty for Story; it is enabled for non-mob clients with
    // mission state.
    tooltip = Localization.Get("MenuTooltip_Story");
    tooltip2 = string.Empty;
    tooltip2Color = Color.white;
    return !ClientController.Instance.IsMob && ClientController.Instance.HasMissionState;
  }

  void
  showPlayMenu(
      bool pushed,
      bool immediate)
  {
    PlayBuffetPanel.InstantiateAndShow(
            EPanel.PlayMenu,
            PlayBuffetPanelPrefab,
            BandLoadInPanelParent,
            pushed,
            immediate
        );
  }

  void
  hidePlayMenu(
          bool popped,
          bool immediate)
  {
    // Closes the Play menu; the immediate flag is not passed on.
    PlayBuffetPanel.HideIfVisible(popped);
  }

  public void
  PlayMenuClick()
  {
    // Clicking Play while it is current does nothing; otherwise every band panel is closed and
    // Play opens fresh. The other menu click methods below follow the same pattern.
    if (ClientController.Instance.CurrentPanel != EPanel.PlayMenu) {
      this.popAllBandPanels();
      this.ShowPanel(EPanel.PlayMenu);
    }
  }

  void
  showCollectionMenu(
          bool pushed,
          bool immediate)
  {
      CollectionBuffetPanel.InstantiateAndShow(
          EPanel.CollectionMenu,
          CollectionBuffetPanelPrefab,
          BandLoadInPanelParent,
          pushed,
          immediate
      );
  }

  void
  hideCollectionMenu(
          bool popped,
          bool immediate)
  {
      CollectionBuffetPanel.HideIfVisible(popped);
  }

  public void
  CollectionMenuClick()
  {
      if (ClientController.Instance.CurrentPanel != EPanel.CollectionMenu)
      {
          popAllBandPanels();
          ShowPanel(EPanel.CollectionMenu);
      }
  }

  void
  showStoryPanel(
      bool pushed,
      bool immediate)
  {
    // Already visible: nothing to do, so a re-show from ShowPanel does not rebuild it.
    if (StoryPanel.IsInstantiated
        && StoryPanel.Instance.IsActive()) {
      return;
    }
    if (!XDebug.Verify(ClientController.Instance.HasMissionState)) {
      return;
    }
    StoryPanel.InstantiateAndShow(
        EPanel.Story,
        StoryPanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hideStoryPanel(
      bool popped,
      bool immediate)
  {
    if (StoryPanel.IsInstantiated
        && StoryPanel.Instance.IsActive())
    {
      StoryPanel.Instance.Hide(popped, immediate);
    }
  }

  bool
  BrawlMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    // Checks run in order and the first failure sets the second line: level, then the server's
    // disabled list, then the deck. For example a player below BrawlUnlockLevel sees the unlock
    // level even if brawl is also disabled.
    bool enable = true;
    tooltip = Localization.Get("MenuTooltip_Brawl");
    if (ClientController.Instance.PlayerLevel < Globals.BrawlUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.BrawlUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Brawl)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else if (!ClientController.Instance.IsEquippedDeckUsable) {
      tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
      tooltip2Color = this.MainMenuTooltip2InvalidColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showBrawlPanel(
      bool pushed,
      bool immediate)
  {
    BrawlPanel.InstantiateAndShow(
        EPanel.Brawl,
        BrawlPanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hideBrawlPanel(
      bool popped,
      bool immediate)
  {
    if (BrawlPanel.IsInstantiated
        && BrawlPanel.Instance.IsActive())
    {
      BrawlPanel.Instance.Hide(immediate);
    }
  }

  bool
  TrialsMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    bool enable = true;
    tooltip = Localization.Get("MenuTooltip_Trials");
    // Same order of checks as brawl, using the trials unlock level and match type.
    if (ClientController.Instance.PlayerLevel < Globals.TrialsUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.TrialsUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Trials)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else if (!ClientController.Instance.IsEquippedDeckUsable) {
      tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
      tooltip2Color = this.MainMenuTooltip2InvalidColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showTrialsPanel(
      bool pushed,
      bool immediate)
  {
    // Trials reuse the brawl panel prefab under the Trials id.
    BrawlPanel.InstantiateAndShow(
        EPanel.Trials,
        BrawlPanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hideTrialsPanel(
      bool popped,
      bool immediate)
  {
    if (BrawlPanel.IsInstantiated
        && BrawlPanel.Instance.IsActive()) {
      BrawlPanel.Instance.Hide(immediate);
    }
  }

  bool
  TourneyScheduleMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    // Starts from the mob check, so a mob client stays disabled with an empty second line when the
    // level and disabled checks pass.
    bool enable = !ClientController.Instance.IsMob;
    tooltip = Localization.Get("MenuTooltip_Tourney");
    if (ClientController.Instance.PlayerLevel < Globals.TourneyUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.TourneyUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
               && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Tourney))
    {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    }
    else
    {
      tooltip2 = "";
      tooltip2Color = MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showTourneySchedulePanel(
      bool pushed,
      bool immediate)
  {
    TournamentSchedulePanel.InstantiateAndShow(
        EPanel.TourneySchedule,
        TourneySchedulePanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hideTourneySchedulePanel(
      bool popped,
      bool immediate)
  {
    if (TournamentSchedulePanel.IsInstantiated
        && TournamentSchedulePanel.Instance.IsActive()) {
      TournamentSchedulePanel.Instance.Hide(immediate);
    }
  }

  bool
  PuzzleMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    bool enable = true;
    tooltip = Localization.Get("MenuTooltip_Puzzle");
    // Puzzles have no deck check.
    if (ClientController.Instance.PlayerLevel < Globals.PuzzleUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.PuzzleUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Puzzle)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showPuzzlePanel(
      bool pushed,
      bool immediate,
      object param)
  {
    PuzzlePanel.InstantiateAndShow(
        EPanel.Puzzle,
        PuzzlePanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate,
        param
    );
  }

  void
  hidePuzzlePanel(
      bool popped,
      bool immediate)
  {
    if (PuzzlePanel.IsInstantiated
        && PuzzlePanel.Instance.IsActive()) {
      PuzzlePanel.Instance.Hide(immediate);
    }
  }

  public void
  CrucibleMenuValidate(
      XMenuItem menuItem)
  {
    menuItem.Tooltip = Localization.GetFormatted("MenuTooltip_Crucible",
                                                 Globals.CrucibleUnlockLevel);
    menuItem.Tooltip2 = Localization.GetFormatted("MenuTooltip_NYI",
                                                  Globals.CrucibleUnlockLevel);
    menuItem.Tooltip2Color = MainMenuTooltip2InvalidColor;

    menuItem.Enable(false);
    menuItem.EnableIcon(false);
  }

  public void
  CrucibleMenuClick()
  {
  }

  bool
  GauntletMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    // Same pattern as the tourney check: mob clients start disabled, then level and the disabled
    // list are checked.
    bool enable = !ClientController.Instance.IsMob;
    tooltip = Localization.Get("MenuTooltip_Gauntlet");
    if (ClientController.Instance.PlayerLevel < Globals.GauntletUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.GauntletUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Gauntlet)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showGauntletPanel(
      bool pushed,
      bool immediate)
  {
    GauntletPanel.InstantiateAndShow(
          EPanel.Gauntlet,
          GauntletPanelPrefab,
          BandLoadInPanelParent,
          pushed,
          immediate
      );
  }

  void
  hideGauntletPanel(
      bool popped,
      bool immediate)
  {
    GauntletPanel.HideIfVisible(popped);
  }

  bool
  ArenaMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    // Arena follows the gauntlet pattern with its own unlock level and match type.
    bool enable = !ClientController.Instance.IsMob;
    tooltip = Localization.Get("MenuTooltip_Arena");
    if (ClientController.Instance.PlayerLevel < Globals.ArenaUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.ArenaUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Arena)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showArenaPanel(
      bool pushed,
      bool immediate)
  {
    ArenaPanel.InstantiateAndShow(
          EPanel.Arena,
          ArenaPanelPrefab,
          BandLoadInPanelParent,
          pushed,
          immediate
      );
  }

  void
  hideArenaPanel(
      bool popped,
      bool immediate)
  {
    ArenaPanel.HideIfVisible(popped);
  }

  public void
  ProfileClick()
  {
    if (ClientController.Instance.CurrentPanel != EPanel.PlayerProfileMenu) {
      popAllBandPanels();
      ShowPanel(EPanel.PlayerProfileMenu);
    }
  }

  void
  showPlayerProfileMenu(bool pushed, bool immediate, object param)
  {
    // No param opens the player's own profile with history cleared; a ShowPlayerProfileParams
    // param opens the given account and page; any other param type is ignored.
    if (param == null) {
      this.showPlayerProfile(
          EPanel.PlayerProfileMenu, ClientController.Instance.AccountId,
          clearHistory: true, pushed: pushed, immediate: immediate);
    } else {
      var spp = param as ShowPlayerProfileParams;
      if (spp != null) {
        this.showPlayerProfile(
            EPanel.PlayerProfileMenu, spp.AccountId, spp.ClearHistory,
            pushed, immediate, spp.Page, spp.ScrollPos, spp.Profile);
      }
    }
  }

  void
  hidePlayerProfileMenu(
      bool popped,
      bool immediate = false)
  {
    // The details panel serves two stack entries, so it is hidden only when it is showing for this
    // one.
    if (PlayerProfileDetailsPanel.IsInstantiated
        && PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileMenu) {
      PlayerProfileDetailsPanel.HideIfVisible(popped);
    }
  }

  void
  showPlayerProfileDetails(bool pushed, bool immediate, object param)
  {
    if (param == null) {
      this.showPlayerProfile(
          EPanel.PlayerProfileDetails, ClientController.Instance.AccountId,
          clearHistory: true, pushed: pushed, immediate: immediate);
    } else {
      var spp = param as ShowPlayerProfileParams;
      if (spp != null) {
        this.showPlayerProfile(
            EPanel.PlayerProfileDetails, spp.AccountId, spp.ClearHistory,
            pushed, immediate, spp.Page, spp.ScrollPos, spp.Profile);
      }
    }
  }

  void
  showPlayerProfile(
      EPanel panel,
      DBID accountId,
      bool clearHistory,
      bool pushed,
      bool immediate,
      string page = null,
      float scrollPos = 1,
      PlayerProfileData profileData = null)
  {
      // Both profile entries end here; the controller loads the details panel under the band
      // parent with the main-menu modal state.
      ClientController.Instance.ShowPlayerProfile(
          PlayerProfileDetailsPanelPrefab, this, BandLoadInPanelParent, accountId, panel, ModalState.MainMenuLoadInPanel,
          clearHistory, pushed, immediate, page, scrollPos, profileData);
  }

  void
  hidePlayerProfileDetails(
      bool popped,
      bool immediate = false)
  {
    if (PlayerProfileDetailsPanel.IsInstantiated
        && PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileDetails) {
      PlayerProfileDetailsPanel.HideIfVisible(popped);
    }
  }

  void
  showPortraitSelect(
    bool pushed,
    bool immediate = false)
  {
    PortraitSelectionUi.InstantiateAndShow(
        EPanel.PortraitSelect,
        PortraitSelectionUiPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hidePortraitSelect(
    bool immediate = false)
  {
    // Always passes true as the popped flag and does not use immediate.
    PortraitSelectionUi.HideIfVisible(true);
  }

  public static void
  InitializePortrait(
      RawImage portraitImage,
      GUID portraitGuid,
      float portraitAspectRatio)
  {
    if (XDebug.Verify(portraitImage != null)) {
      // If the texture does not load, the image keeps its previous texture.
      Texture2D tex = CardUtil.LoadTexture(portraitGuid, ArtTextureQuality.Default);
      if (tex != null)
      {
        portraitImage.texture = tex;
        portraitImage.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, tex, portraitAspectRatio, false);
      }
   }
  }

  public void
  DeckClick()
  {
    // Needs a decklist; opens deck select unless it is already current.
    if (XDebug.Verify(ClientController.Instance.HasDecklist)
        && (ClientController.Instance.CurrentPanel != EPanel.DeckSelect)) {
      popAllBandPanels();
      ShowPanel(EPanel.DeckSelect);
    }
  }

  void
  showDeckSelect(
      bool pushed,
      bool immediate = false)
  {
    DeckManager.InstantiateAndShow(
        EPanel.DeckSelect,
        DeckManagerPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate);
  }

  void
  hideDeckSelect(
      bool popped,
      bool immediate = false)
  {
    DeckManager.HideIfVisible(popped);
  }

  public void
  CommunityMenuClick()
  {
    if (ClientController.Instance.CurrentPanel != EPanel.Community) {
      popAllBandPanels();
      ShowPanel(EPanel.Community);
    }
  }

  void
  showCommunity(
      bool pushed,
      bool immediate,
      object panelParams)
  {
    // The stored panel params are handed to the community panel as they are.
    CommunityBandPanel.InstantiateAndShow(
        CommunityPanelPrefab,
        BandLoadInPanelParent,
        panelParams,
        pushed,
        immediate);
  }

  void
  hideCommunity(
      bool popped,
      bool immediate = false)
  {
    CommunityBandPanel.HideIfVisible(popped);
  }

  void
  showRegisterInGamePanel(
      bool pushed,
      bool immediate = false)
  {
    // Loads under LoadInPanelParent rather than the band parent.
    RegisterInGamePanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
  }

  void
  hideRegisterInGamePanel(
      bool popped,
      bool immediate = false)
  {
    if (RegisterInGamePanel.IsInstantiated)
    {
      RegisterInGamePanel.Instance.HideIfVisible(popped);
    }
  }

  void
  showResetPasswordPanel(
      bool pushed,
      bool immediate = false)
  {
    ResetPasswordPanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
  }

  void
  hideResetPasswordPanel(
      bool popped,
      bool immediate = false)
  {
    if (ResetPasswordPanel.IsInstantiated) {
      ResetPasswordPanel.Instance.HideIfVisible(popped);
    }
  }

  public bool
  MenuValidate(
      EPanel panel,
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    // Dispatches to the validator for each mode; each one fills both tooltip lines and the colour.
    switch(panel)
    {
    case EPanel.Story:
      return StoryMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Gauntlet:
      return GauntletMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Arena:
      return ArenaMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Brawl:
      return BrawlMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Trials:
      return TrialsMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Puzzle:
      return PuzzleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Casual1v1:
      return Casual1v1MenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Casual2v2:
      return Casual2v2MenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.Ranked:
      return RankedMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    case EPanel.TourneySchedule:
      return TourneyScheduleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
    // Panels without a validator are reported as disabled, so MenuClick on them only plays the
    // error sound.
    default:
      tooltip = "";
      tooltip2 = "";
      tooltip2Color = Color.white;
      return false;
    }
  }

  public bool
  MenuValidate(
      EPanel panel)
  {
    string tooltip;
    string tooltip2;
    Color tooltip2Color;
    // Same check with the tooltips thrown away.
    return this.MenuValidate(panel, out tooltip, out tooltip2, out tooltip2Color);
  }

  public void
  MenuClick(
      EPanel panel,
      bool immediate = false,
      object param = null)
  {
    // A disabled entry plays the error sound, if one is assigned, instead of opening.
    if (this.MenuValidate(panel)) {
      this.ShowPanel(panel, immediate, param);
    } else {
      AudioData.Instance.GameplayError?.Play2D();
    }
  }

  public bool
  Casual1v1MenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    tooltip = Localization.Get("MenuTooltip_Casual");
    bool enable = true;

    if (!ClientController.Instance.IsStandAlone
         && !ClientController.Instance.IsLoggedIn) {
      // The login check comes before the level check, so a player who is not logged in sees that
      // reason first.
      tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.PlayerLevel < Globals.CasualUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.CasualUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Versus)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else if (!ClientController.Instance.IsEquippedDeckUsable) {
      tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showCasual1v1Panel(
      bool pushed,
      bool immediate,
      object param)
  {
    Casual1v1Panel.InstantiateAndShow(
        EPanel.Casual1v1,
        Casual1v1PanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate,
        param
    );
  }

  void
  hideCasual1v1Panel(
      bool popped,
      bool immediate)
  {
    Casual1v1Panel.HideIfVisible(popped);
  }

  public bool
  Casual2v2MenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    tooltip = Localization.Get("MenuTooltip_Casual2v2");
    bool enable = true;

    if (!ClientController.Instance.IsStandAlone
         && !ClientController.Instance.IsLoggedIn) {
      tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.PlayerLevel < Globals.TwoHGUnlockLevel) {
      tooltip2 = Localization.GetFormatted("EnabledAt", Globals.TwoHGUnlockLevel);
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.TwoHG)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else if (!ClientController.Instance.IsEquippedDeckUsable) {
      tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
      tooltip2Color = MainMenuTooltip2InvalidColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  void
  showCasual2v2Panel(
      bool pushed,
      bool immediate,
      object param)
  {
    Casual2v2Panel.InstantiateAndShow(
        EPanel.Casual2v2,
        Casual2v2PanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate,
        param
    );
  }

  void
  hideCasual2v2Panel(
      bool popped,
      bool immediate)
  {
    Casual2v2Panel.HideIfVisible(popped);
  }

  void
  showRankedPanel(
      bool pushed,
      bool immediate,
      object rankedParams)
  {
    RankedPanel.InstantiateAndShow(RankedPanelPrefab, BandLoadInPanelParent, rankedParams, pushed, immediate);
  }

  void
  hideRankedPanel(
      bool popped,
      bool immediate)
  {
    RankedPanel.HideIfVisible(popped);
  }

  public bool
  RankedMenuValidate(
      out string tooltip,
      out string tooltip2,
      out Color tooltip2Color)
  {
    tooltip = Localization.Get("MenuTooltip_Ranked");
    bool enable = true;
    // Ranked has no level requirement and only checks the server's disabled list.
    if (ClientController.Instance.DisabledMatchTypes != null
        && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Ranked)) {
      tooltip2 = Localization.Get("ErrorDisabled");
      tooltip2Color = MainMenuTooltip2DisabledColor;
      enable = false;
    } else {
      tooltip2 = "";
      tooltip2Color = this.MainMenuTooltip2DefaultColor;
    }

    return enable;
  }

  public void
  TourneyMenuValidate(
      XMenuItem menuItem)
  {
    menuItem.Tooltip = Localization.GetFormatted("MenuTooltip_Tourney", Globals.TourneyUnlockLevel);
    menuItem.Tooltip2 = Localization.GetFormatted("MenuTooltip_NYI", Globals.TourneyUnlockLevel);
    menuItem.Tooltip2Color = MainMenuTooltip2InvalidColor;
    menuItem.Enable(false);
    menuItem.EnableIcon(false);
  }

  public bool
  CollectionMenuValidateEnabled()
  {
    // Enabled when stand-alone or logged in, and never for a mob client; the static checks below
    // use the same rule.
    return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
        && !ClientController.Instance.IsMob;
  }

  public static bool
  CardsMenuValidateEnabled()
  {
    return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
        && !ClientController.Instance.IsMob;
  }

  public void
  CardsMenuClick()
  {
    ClientController.Instance.ShowCardCollection();
  }

  public void
  PacksMenuClick()
  {
    // Records the current pack count, so PacksHasCue stays off until the count has dropped to zero
    // and risen again.
    ClientController.Instance.DisplayCueValuePacks = GetPackCount();
    ClientController.Instance.LoadScene("PackOpening");
  }

  public static bool
  PacksMenuValidateEnabled()
  {
    return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
        && !ClientController.Instance.IsMob;
  }

  public void
  PathsPowersClick()
  {
    if (ClientController.Instance.CurrentPanel != EPanel.PathsPowers) {
      popAllBandPanels();
      ShowPanel(EPanel.PathsPowers);
    }
  }

  void
  showPathsPowers(
      bool pushed,
      bool immediate = false)
  {
    PathsPowersBandPanel.InstantiateAndShow(
        EPanel.PathsPowers,
        PathsPowersPanelPrefab,
        BandLoadInPanelParent,
        pushed,
        immediate
    );
  }

  void
  hidePathsPowers(
      bool popped,
      bool immediate = false)
  {
    PathsPowersBandPanel.HideIfVisible(popped);
  }

  public void
  GalleryMenuClick()
  {
    ArtCollectionUi.ShowArtCollection();
  }

  public static bool
  StoreMenuValidateEnabled()
  {
    return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
        && !ClientController.Instance.IsMob;
  }

  void
  showStorePanel(
      bool pushed,
      bool immediate,
      object param)
  {
    StoreBandPanel.InstantiateAndShow(
        EPanel.Store,
        StoreBandPanelPrefab,
        BandLoadInPanelParent.transform,
        pushed,
        immediate,
        param
    );
  }

  void
  hideStorePanel(
      bool popped,
      bool immediate)
  {
    StoreBandPanel.HideIfVisible(popped);
  }

  public void
  StoreMenuClick()
  {
    // Opening the store records the current gold, which clears the store cue until gold crosses
    // the pack price again.
    ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;
    if (ClientController.Instance.CurrentPanel != EPanel.Store) {
      popAllBandPanels();
      ShowPanel(EPanel.Store);
    } else {
      // Clicking Store while it is current forwards a background click to the store panel.
      if (StorePanel.IsInstantiated) {
        StorePanel.Instance.OnPointerClickBackground();
      }
    }
  }

  public bool
  QuestsMenuValidateEnabled()
  {
    // Stand-alone needs a non-mob account; online needs only a login.
    return (ClientController.Instance.IsStandAlone && !ClientController.Instance.IsMob)
        || (!ClientController.Instance.IsStandAlone && ClientController.Instance.IsLoggedIn);
  }

  public void
  QuestsMenuClick()
  {
    if (ClientController.Instance.CurrentPanel != EPanel.DailyMissions) {
      popAllBandPanels();
      ShowPanel(EPanel.DailyMissions);
    }
  }

  void
  hideQuickLaunchUnlessDocked()
  {
    // Only a centered quick-launch panel is hidden; a docked one stays beside the missions or
    // achievements.
    if (XDebug.Verify(QuickLaunchPanel != null) && QuickLaunchPanel.IsCentered) {
        hideQuickLaunchPanel(false, false);
    }
  }

  void
  showDailyMissionsPanel(
      bool pushed,
      bool immediate = false)
  {
    // Marks the current missions as seen, so the in-progress missions suggestion stops until they
    // change.
    ClientController.Instance.LastViewedDailyMissions = ClientController.Instance.CurrentDailyMissionsChecksum;
    DailyMissionsBandPanel.InstantiateAndShow(EPanel.DailyMissions, DailyMissionsBandPanelPrefab,
            BandLoadInPanelParent, pushed, immediate);
    hideQuickLaunchUnlessDocked();
  }

  void
  hideDailyMissionsPanel(
      bool popped,
      bool immediate = false)
  {
    DailyMissionsBandPanel.HideIfVisible(popped);
  }

  public bool
  HasAchievementsToCollect()
  {
    // True at the first unclaimed achievement whose spec exists and is enabled; a logged-out
    // client or a missing collection gives false.
    if (ClientController.Instance.IsLoggedIn
        && ClientController.Instance.AchievementCollection != null) {
      foreach (var achievement in ClientController.Instance.AchievementCollection.Achievements) {
        if (!achievement.Claimed) {
          var achievementSpec = AchievementDatabase.Instance.Get(achievement.Guid);
          if (achievementSpec != null && achievementSpec.Enabled) {
            return true;
          }
        }
      }
    }

    return false;
  }

  void
  showAchievementsPanel(bool pushed, bool immediate = false)
  {
    AchievementBandPanel.InstantiateAndShow(EPanel.Achievements, AchievementBandPanelPrefab,
            BandLoadInPanelParent, pushed, immediate);
    hideQuickLaunchUnlessDocked();
  }

  void
  hideAchievementsPanel(
      bool popped,
      bool immediate = false)
  {
    AchievementBandPanel.HideIfVisible(popped);
  }

  public void
  QuitMenuClick()
  {
    // Login details other than the email are cleared on quit unless Remember Me is set.
    if (!ClientController.Instance.RememberMe) {
      ClientController.Instance.ClearLoginInfoExceptEmail();
    }
    // Disconnects before quitting.
    ClientController.Instance.Disconnect();
    UnityEngine.Application.Quit();
  }

#endregion
}








}
