/*
 * Sets up the in-game or main-menu escape menu and fades it in and out through a toggling canvas
 * group. Each time the object is enabled, the buttons are rewired for the current context: a live
 * single-player game, a live multiplayer game, a finished or non-live game, or the main menu.
 * ToggleEscapeMenu shows the menu and registers it as the SettingsMenu modal state, passing
 * closeMenu as that state's callback. closeMenu fades the menu out, and OnHideAndDisable
 * deactivates the object once the fade ends off. Opening the options, missions or guide submenu
 * fades the menu with the Hide style but leaves it active; the options and guide panels call
 * showMenu(Show) again when they close.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Escape menu. Automatically activates/deactivates itself.
    /// </summary>
    public class EscapeMenu : MonoBehaviour
    {
        #region Public Fields
        /// <summary>
        /// Turned on when the missions submenu opens, and snapped to 0 on enable and on an
        /// immediate hide.
        /// </summary>
        public LerpToggleCanvasGroup SubmenuParentBoxedCanvas;   // The canvas maintaining the boxed submenu
        public Transform SubmenuParentBoxed;   // The parent of the boxed submenu
        public TextMeshProUGUI SubmenuBoxedTitle;          // The title of the boxed submenu
        public ProxyButton SubmenuButton;          // Switch the boxed submenu between missions and achievements
        public Transform SubmenuParent;                 // The highlighted submenu parent
        /// <summary>
        /// Activated as soon as the menu shows, but deactivated only after the canvas group
        /// finishes fading off.
        /// </summary>
        public Transform Glows;                  // All of the glows together
        public LerpToggleCanvasGroup LerpToggleCanvasGroup;          // Show or hide the entire escape menu
        /// <summary>
        /// May be null. Each system plays while the menu is shown and is stopped and cleared when
        /// it is hidden.
        /// </summary>
        public ParticleSystem[] ParticleSystems;          // Only show effects when menu is shown
        public ProxyButton Options;                 // Select options submenu
        public ProxyButton Missions;                // Select missions submenu
        public ProxyButton Concede;                 // Concede
        public ProxyButton Resume;                  // Close escape menu
        public ProxyButton Suspend;                 // Suspend single player game
        public ProxyButton Guide;  // Guide
        public Text MatchId;   // Match ID
        public GuidePanel GuidePrefab;
        #endregion Public Fields

        #region Private Types
        /// <summary>
        /// Show fades in. Hide fades out but keeps the object active so a submenu can replace the
        /// menu. HideAndDisable also deactivates the object once the fade completes.
        /// </summary>
        enum ShowMenuStyle { Show, Hide, HideAndDisable };
        #endregion Private Types

        #region Private Fields
        /// <summary>
        /// Created on the first ClickGuide and reused on later clicks.
        /// </summary>
        GuidePanel guidePanel;
        #endregion Private Fields

        #region Unity Functions
        void OnEnable()
        {
            // Without the canvas group the menu cannot be shown or hidden, so the object turns
            // itself off.
            if (!XDebug.Verify(LerpToggleCanvasGroup != null)) { gameObject.SetActive(false); return; }
            // The boxed missions/achievements area starts fully closed each time the menu is
            // enabled.
            if (XDebug.Verify(SubmenuParentBoxedCanvas != null))
            { SubmenuParentBoxedCanvas.SnapTo(0); }

            if (GameController.IsGameValid)
            {
                ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
                ProxyButton.VerifySetButtonInteractable(Options, true);

                // Concede is offered only while a live game is still running. Otherwise the same
                // button is relabelled and wired to ClickQuit.
                if (SceneSingleton<GameController>.Instance.IsLive
                    && !SceneSingleton<GameController>.Instance.SGame.IsGameOver)
                {
                    // Suspend exists only in single player; in multiplayer it is hidden.
                    if (SceneSingleton<GameController>.Instance.IsSinglePlayer)
                    {
                        ProxyButton.VerifySetButtonActive(Suspend, true);
                        ProxyButton.VerifySetButtonClickHandler(Suspend, ClickSuspend);
                        ProxyButton.VerifySetButtonInteractable(Suspend, true);
                    }
                    else
                    {
                        ProxyButton.VerifySetButtonActive(Suspend, false);
                    }
                    Concede.Text = "Concede";
                    ProxyButton.VerifySetButtonClickHandler(Concede, ClickConcede);
                    ProxyButton.VerifySetButtonInteractable(Concede, true);
                }
                else
                {
                    ProxyButton.VerifySetButtonInteractable(Suspend, false);
                    ProxyButton.VerifySetButtonActive(Suspend, false);
                    Concede.Text = "ExitGame";
                    ProxyButton.VerifySetButtonClickHandler(Concede, ClickQuit);
                    ProxyButton.VerifySetButtonInteractable(Concede, true);
                }

                // Missions depends only on IsLive, not on game over, so a live game that has ended
                // still offers missions.
                if (SceneSingleton<GameController>.Instance.IsLive)
                {
                    ProxyButton.VerifySetButtonClickHandler(Missions, ToggleMissionsPanel);
                    ProxyButton.VerifySetButtonInteractable(Missions, true);
                }
                else
                {
                    ProxyButton.VerifySetButtonClickHandler(Missions, null);
                    ProxyButton.VerifySetButtonInteractable(Missions, false);
                }
            }
            else if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
            {
                ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
                ProxyButton.VerifySetButtonInteractable(Options, true);
                ProxyButton.VerifySetButtonActive(Missions, false);
                Suspend.Text = "Menu_Quit";
                ProxyButton.VerifySetButtonActive(Suspend, true);
                ProxyButton.VerifySetButtonClickHandler(Suspend, SceneSingleton<MainMenu2>.Instance.QuitMenuClick);
                ProxyButton.VerifySetButtonInteractable(Suspend, true);
                Concede.Text = "Menu_Logout";
                // Logout is interactable only while the client reports a logged-in session.
                bool canLogOut = SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn;
                ProxyButton.VerifySetButtonClickHandler(Concede, () =>
                {
                    // The SettingsMenu modal state is cleared before logout starts.
                    ClickClose();
                    SceneSingleton<MainMenu2>.Instance.OnClickLogoutButton();
                });
                ProxyButton.VerifySetButtonInteractable(Concede, canLogOut);
            }
            // Resume, Guide and their handlers are set the same way in every context.
            ProxyButton.VerifySetButtonClickHandler(Resume, ToggleEscapeMenu);
            ProxyButton.VerifySetButtonInteractable(Resume, true);
            ProxyButton.VerifySetButtonActive(Guide, true);
            ProxyButton.VerifySetButtonClickHandler(Guide, ClickGuide);
            ProxyButton.VerifySetButtonInteractable(Guide, true);
        }

        private void OnDestroy()
        {
            // Both handlers may still be subscribed if the object is destroyed mid-fade, so the
            // canvas group's event is unhooked here.
            LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
            LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
        }
        #endregion Unity Functions

        #region Public Functions

        /// <summary>
        /// Closing happens through the modal state; closeMenu is the callback that ToggleEscapeMenu
        /// registered with it.
        /// </summary>
        public void ClickClose()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
        }

        /// <summary>
        /// Called from the button in the escape menu.
        /// </summary>
        public void ToggleEscapeMenu()
        {
            // A second toggle while the menu's modal state is active clears that state instead of
            // reopening.
            if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))
            {
                ModalStates.Instance.Clear(ModalState.SettingsMenu);
                return;
            }
            // A zoomed card is dismissed before the menu opens.
            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                ModalStates.Instance.Clear(ModalState.CardZoom);
            }
            // Activation comes first because OnHideAndDisable may have deactivated the object
            // after an earlier close.
            gameObject.SetActive(true);
            showMenu(ShowMenuStyle.Show);
            ModalStates.Instance.Set(ModalState.SettingsMenu, null, closeMenu);
        }

        /// <summary>
        /// Submenus fade out alongside the menu; once the fade ends, OnHideAndDisable snaps them
        /// shut with immediate set to true.
        /// </summary>
        void closeMenu()
        {
            hideSubMenus(false);
            showMenu(ShowMenuStyle.HideAndDisable);
        }

        /// <summary>
        /// Hide any sub menus.
        /// </summary>
        /// <param name="immediate">True to override any in progress animations and make the change instantaneously.</param>
        void hideSubMenus(bool immediate)
        {
            // The missions and achievements panels are told to hide only when the boxed area is
            // on. Both are hidden because either one may be the panel on display.
            if (SubmenuParentBoxedCanvas.IsOn)
            {
                // We're showing the boxed submenu.
                // Notify whichever boxed submenu that we're closing it.
                if (DailyMissionsPanel.Instance != null)
                { DailyMissionsPanel.Instance.Hide(immediate); }
                if (AchievementPanel.Instance != null)
                { AchievementPanel.Instance.Hide(immediate); }
            }

            // A non-immediate hide lets the boxed canvas fade; an immediate one jumps straight to
            // 0.
            if (!immediate)
            { SubmenuParentBoxedCanvas.IsOn = false; }
            else
            { SubmenuParentBoxedCanvas.SnapTo(0); }
            if (OptionsPanel.Instance != null)
            { OptionsPanel.Instance.Hide(immediate); }
            if (guidePanel != null)
            {
                guidePanel.Hide(immediate);
            }
        }

        /// <summary>
        /// Show the escape menu with complete opacity.
        /// Or fade out completely depending on style.
        /// </summary>
        /// <param name="style">Style.</param>
        void showMenu(ShowMenuStyle style)
        {
            // Hide and HideAndDisable both count as not shown.
            bool show = (style == ShowMenuStyle.Show);

            if (ParticleSystems != null)
            {
                foreach (ParticleSystem system in ParticleSystems)
                {
                    if (show)
                    {
                        system.Play();
                    }
                    else
                    {
                        // StopEmittingAndClear removes live particles at once instead of letting
                        // them finish.
                        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }

            if (show)
            {
                Glows.gameObject.SetActive(true);
                // Reopening before a HideAndDisable fade finishes drops the pending handler, so it
                // does not act on this show.
                LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
            }
            else
            {
                // Subscribed before IsOn changes. OnGlowsFaded ignores completions that end on, so
                // only a finished fade-out turns the glows off.
                LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnGlowsFaded);
            }
            LerpToggleCanvasGroup.IsOn = show;
            // Subscribed after IsOn is set false, so the handler belongs to this fade-out.
            if (style == ShowMenuStyle.HideAndDisable)
            {
                LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnHideAndDisable);
            }
            // The match ID label is refreshed on every show and hide. In a game it is also copied
            // to the controller's match ID panel, which is shown. Closing the menu later schedules
            // that panel to hide after 10 seconds in OnHideAndDisable.
            if (XDebug.Verify(MatchId != null, new ParamGuard()))
            {
                if (GameController.IsGameValid)
                {
                    MatchId.text = Localization.GetFormatted("MatchId", SceneSingleton<GameController>.Instance.SGame.GameId.GetHostAndIncrementor());
                    if (XDebug.Verify(SceneSingleton<GameController>.Instance.MatchIdText != null && SceneSingleton<GameController>.Instance.MatchIdPanel != null, new ParamGuard()))
                    {
                        SceneSingleton<GameController>.Instance.MatchIdText.text = MatchId.text;
                        SceneSingleton<GameController>.Instance.MatchIdPanel.Show(false);
                    }
                }
                else
                {
                    // Outside a game the label is cleared.
                    MatchId.text = "";
                }
            }
        }

        /// <summary>
        /// Stays subscribed across on-completions and unsubscribes itself on the first completion
        /// that ends off.
        /// </summary>
        void OnGlowsFaded(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
                Glows.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The handler unsubscribes, snaps every submenu shut and deactivates the object only when
        /// the group ended off. The match ID panel delay runs on every completion it receives.
        /// </summary>
        void OnHideAndDisable(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
                hideSubMenus(true);
                gameObject.SetActive(false);
            }
            if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.MatchIdPanel != null)
            {
                SceneSingleton<GameController>.Instance.MatchIdPanel.HideAfterDelay(10.0f);
            }
        }

        /// <summary>
        /// Toggle the options submenu. Called from the button in the escape menu.
        /// </summary>
        public void ToggleOptionsPanel()
        {
            // Although named toggle, this always opens the options panel. The menu fades but stays
            // active, and the Closing subscription brings it back.
            showMenu(ShowMenuStyle.Hide);
            OptionsPanel.InstantiateAndShow(GlobalSingleton<GameDatabase>.Instance.prefabs.OptionsPanel, SubmenuParent, false);
            OptionsPanel.Instance.Closing += OnOptionsPanelClosing;
        }

        void OnOptionsPanelClosing(object sender, System.EventArgs args)
        {
            // The subscription is one-shot so the next opening does not add a second handler.
            OptionsPanel.Instance.Closing -= OnOptionsPanelClosing;
            showMenu(ShowMenuStyle.Show);
        }

        /// <summary>
        /// Toggle the missions submenu. Called from the button in the escape menu.
        /// </summary>
        public void ToggleMissionsPanel()
        {
            // Opens the boxed area with missions first. The switch button is wired to flip between
            // missions and achievements.
            showMenu(ShowMenuStyle.Hide);
            SubmenuParentBoxedCanvas.IsOn = true;
            ProxyButton.VerifySetButtonActive(SubmenuButton, true);
            ProxyButton.VerifySetButtonClickHandler(SubmenuButton, toggleDailyMissionAchievements);
            // An instantiated achievements panel is snapped hidden so that missions is the only
            // boxed panel showing.
            if (AchievementPanel.IsInstantiated)
            { AchievementPanel.Instance.Hide(true); }
            DailyMissionsPanel.Show(SubmenuParentBoxed);
            // The weekly chest tile is made non-interactable inside the escape menu.
            DailyMissionsPanel.Instance.WeeklyChestMission.TileInteractable = false;
            SubmenuBoxedTitle.text = Localization.Get("DailyMissionsTitle");
            ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowAchievements");
        }

        void toggleDailyMissionAchievements()
        {
            // Whichever boxed panel is active is swapped for the other, along with the title and
            // button label. If neither is active, nothing changes.
            if (DailyMissionsPanel.IsInstantiated && DailyMissionsPanel.Instance.IsActive())
            {
                // We're in missions. Switch to achievements.
                DailyMissionsPanel.Instance.Hide(false);
                AchievementPanel.Show(SubmenuParentBoxed);
                SubmenuBoxedTitle.text = Localization.Get("AchievementPanelTitle");
                ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowMissions");
            }
            else if (AchievementPanel.IsInstantiated && AchievementPanel.Instance.IsActive())
            {
                // We're in achievements. Switch to missions.
                AchievementPanel.Instance.Hide(false);
                DailyMissionsPanel.Show(SubmenuParentBoxed);
                SubmenuBoxedTitle.text = Localization.Get("DailyMissionsTitle");
                ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowAchievements");
            }
        }

        /// <summary>
        /// Called from the quit button in the escape menu.
        /// </summary>
        public void ClickQuit()
        {
            // While the SettingsMenu state is active, ToggleEscapeMenu only clears it, closing the
            // menu before the game exits after its fade.
            ToggleEscapeMenu();
            if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            {
                SceneSingleton<GameController>.Instance.ExitGameAfterFade();
            }
        }

        /// <summary>
        /// Called from the concede button in the escape menu.
        /// </summary>
        public void ClickConcede()
        {
            ToggleEscapeMenu();
            // The concede is performed for the front player, with a weighted index taken from the
            // ConcedeEmote localization entry.
            Player player = SceneSingleton<GameController>.Instance.FrontPlayer;
            GameAction action = GameAction.BuildConcede(player, Localization.GetWeightedIndex("ConcedeEmote"));
            GamePerformer.Instance.Perform(player, action);
        }

        /// <summary>
        /// Called from the suspend button in the escape menu.
        /// </summary>
        public void ClickSuspend()
        {
            // Suspend first clears the SettingsMenu modal state via ToggleEscapeMenu, then exits
            // the game after its fade.
            ToggleEscapeMenu();
            if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            {
                SceneSingleton<GameController>.Instance.ExitGameAfterFade();
            }
        }

        /// <summary>
        /// Called from the guide button in the escape menu.
        /// </summary>
        public void ClickGuide()
        {
            // Without a prefab nothing happens and the menu stays as it is.
            if (!XDebug.Verify(GuidePrefab != null))
            {
                return;
            }

            if (guidePanel == null)
            {
                // The panel is created under the highlighted submenu parent and snapped hidden so
                // that the Show below animates it in. Its OnClosed handler brings the escape menu
                // back.
                guidePanel = Instantiate(GuidePrefab, SubmenuParent);
                guidePanel.Hide(true);
                guidePanel.OnClosed += () => 
                {
                    showMenu(ShowMenuStyle.Show);
                };
            }

            guidePanel.Show(false);
            // The guide is shown before the menu fades, keeping the menu object active under it.
            showMenu(ShowMenuStyle.Hide);
        }
        #endregion Public Functions

        #region Private Functions

        /// <summary>
        /// GetComponentsInChildren without arguments skips inactive children, so only active
        /// buttons are reset.
        /// </summary>
        void ResetButtons()
        {
            foreach (Button button in GetComponentsInChildren<Button>())
            {
                ResetButton(button);
            }
        }

        /// <summary>
        /// Clears all four transition triggers, then sets either the given state or a default. For
        /// example, with state null and the button not interactable, the disabled trigger is set.
        /// Buttons without an Animator are left untouched.
        /// </summary>
        static void ResetButton(Button button, string state = null)
        {
            Animator animator = button.GetComponent<Animator>();
            if (animator != null)
            {
                animator.ResetTrigger(button.animationTriggers.disabledTrigger);
                animator.ResetTrigger(button.animationTriggers.highlightedTrigger);
                animator.ResetTrigger(button.animationTriggers.normalTrigger);
                animator.ResetTrigger(button.animationTriggers.pressedTrigger);
                if (state == null)
                {
                    if (button.interactable)
                    {
                        state = button.animationTriggers.normalTrigger;
                    }
                    else
                    {
                        state = button.animationTriggers.disabledTrigger;
                    }
                }
                animator.SetTrigger(state);
            }
        }

        #endregion Private Functions
        /// <summary>
        /// Runs only while the menu object is active, so Ctrl+C copies the ID only while the menu
        /// is present.
        /// </summary>
        void Update()
        {
            // Copy the match ID on Ctrl+C.
            if (InputController.IsControlC && XDebug.Verify(MatchId != null))
            {
                // The ID is logged, copied to the system clipboard, and followed by the
                // options-close sound when one is configured.
                XDebug.Log(MatchId.text);
                GUIUtility.systemCopyBuffer = MatchId.text;
                MSound sound = GlobalSingleton<AudioData>.Instance.UiOptionsClose;
                if (sound != null)
                {
                    sound.Play2D();
                }
            }
        }
    }
}
