/*
 * Runs the replay control panel. Show wires the slow, pause, fast and jump buttons to their click
 * handlers, writes JumpInterval into both jump labels, refreshes the speed controls and starts
 * with both jump buttons disabled. Speed and pause clicks change GameRecorder, then call
 * updateControls, which dims the speed buttons at the ends of the speed range and rebuilds the
 * label through updateText. Each frame, Update pauses a replay while the settings menu is open.
 * When the game's turn changes, it refreshes the label and sets the jump buttons from
 * GameController's CanJumpBack and CanJumpForward.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ReplayUi : XPanel
    {
        public ProxyButton SlowButton;
        public ProxyButton PauseButton;
        public ProxyButton FastButton;
        public ProxyButton JumpBackButton;
        public ProxyButton JumpForwardButton;
        public Text JumpBackText;
        public Text JumpForwardText;
        /// <summary>
        /// This number is shown on both jump button labels when the panel is shown.
        /// </summary>
        public int JumpInterval = 15;

        public Image SlowButtonIcon;
        public Image PauseButtonIcon;
        public Image FastButtonIcon;
        public Sprite PauseIcon;
        public Sprite PlayIcon;

        public Text SpeedText;

        /// <summary>
        /// This holds the turn last handled by Update. Starting at -1 means any turn of 0 or more
        /// differs from it and triggers the first refresh.
        /// </summary>
        private int lastTurnUpdate = -1;

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);

            ProxyButton.VerifySetButtonClickHandler(PauseButton, clickPause);
            ProxyButton.VerifySetButtonClickHandler(SlowButton, clickSlow);
            ProxyButton.VerifySetButtonClickHandler(FastButton, clickFast);
            ProxyButton.VerifySetButtonClickHandler(JumpBackButton, clickJumpBack);
            ProxyButton.VerifySetButtonClickHandler(JumpForwardButton, clickJumpForward);

            UITextUtility.VerifySetText(JumpBackText, JumpInterval.ToString());
            UITextUtility.VerifySetText(JumpForwardText, JumpInterval.ToString());

            updateControls();

            // The jump buttons stay disabled until Update sees a turn change and sets them from
            // GameController.
            ProxyButton.VerifySetButtonInteractable(JumpBackButton, false);
            ProxyButton.VerifySetButtonInteractable(JumpForwardButton, false);
        }

        private void Update()
        {
            // Opening the settings menu during a running replay pauses it. The IsPaused check
            // stops SetPause from running again every frame, and closing the menu does not resume
            // play.
            if (GameRecorder.IsReplay && ModalStates.Instance.IsActive(ModalState.SettingsMenu) && !GameRecorder.IsPaused)
            {
                SetPause(true);
            }

            // The label and jump buttons are rebuilt only when the turn changes, not every frame.
            if (GameController.IsGameValid && lastTurnUpdate != GameController.Instance.SGame.Turn)
            {
                lastTurnUpdate = GameController.Instance.SGame.Turn;
                updateText();

                ProxyButton.VerifySetButtonInteractable(JumpBackButton, GameController.Instance.CanJumpBack);
                ProxyButton.VerifySetButtonInteractable(JumpForwardButton, GameController.Instance.CanJumpForward);
            }
        }

        private void SetPause(bool value)
        {
            GameRecorder.SetPause(value);
            if (XDebug.Verify(PauseButtonIcon != null, new ParamGuard()))
            {
                // The sprite is chosen from the recorder's state after the set: paused shows
                // PlayIcon and playing shows PauseIcon.
                Sprite icon = (GameRecorder.IsPaused ? PlayIcon : PauseIcon);
                if (XDebug.Verify(icon != null, new ParamGuard()))
                {
                    PauseButtonIcon.sprite = icon;
                }
            }

            // This also refreshes the label, so the paused suffix is added or removed.
            updateControls();
        }

        private void clickPause()
        {
            if (XDebug.Verify(GameRecorder.IsInstantiated, new ParamGuard()))
            {
                SetPause(!GameRecorder.IsPaused);
            }
        }

        private void clickSlow()
        {
            if (XDebug.Verify(GameRecorder.IsInstantiated, new ParamGuard()))
            {
                // There is no bound check here. updateControls disables SlowButton once
                // SpeedSetting reaches MinSpeedSetting.
                GameRecorder.SpeedSetting--;
                updateControls();
            }
        }

        private void clickFast()
        {
            if (XDebug.Verify(GameRecorder.IsInstantiated, new ParamGuard()))
            {
                GameRecorder.SpeedSetting++;
                updateControls();
            }
        }

        private void clickJumpBack()
        {
            if (XDebug.Verify(GameRecorder.IsInstantiated && GameRecorder.IsReplay, new ParamGuard()))
            {
                // The sign of the argument sets the direction: -15 here and 15 in
                // clickJumpForward.
                GameController.Instance.JumpTimeline(-15.0f);
            }
        }

        private void clickJumpForward()
        {
            if (XDebug.Verify(GameRecorder.IsInstantiated, new ParamGuard()))
            {
                GameController.Instance.JumpTimeline(15.0f);
            }
        }

        private void updateText()
        {
            if (XDebug.Verify(SpeedText != null, new ParamGuard()))
            {
                // SpeedSetting indexes ReplaySpeedText to pick the localized format, so it must be
                // a valid index. The format is filled with GameSpeed in "G2", two significant
                // digits, such as 1.5 or 0.25.
                string speedLabel = string.Format(Localization.Get(GameRecorder.ReplaySpeedText[GameRecorder.SpeedSetting]), GameRecorder.GameSpeed.ToString("G2"));
                if (GameRecorder.IsPaused)
                {
                    speedLabel += " " + Localization.Get("ReplaySpeed_Paused");
                }

                if (GameController.IsGameValid)
                {
                    // The turn is shown plus one, so Turn 0 displays as turn 1.
                    speedLabel += " " + string.Format(Localization.Get("Replay_TurnIndicator"), GameController.Instance.SGame.Turn + 1);
                }

                SpeedText.text = speedLabel;
            }
        }

        private void updateControls()
        {
            // Slow is enabled only above MinSpeedSetting and fast only below MaxSpeedSetting. At
            // the minimum, the slow button is disabled and its icon drops to alpha 0.75.
            setInteractable(SlowButton, SlowButtonIcon, (GameRecorder.SpeedSetting > GameRecorder.MinSpeedSetting));
            setInteractable(FastButton, FastButtonIcon, (GameRecorder.SpeedSetting < GameRecorder.MaxSpeedSetting));

            updateText();
        }

        private void setInteractable(ProxyButton button, Image icon, bool value)
        {
            ProxyButton.VerifySetButtonInteractable(button, value);
            if (XDebug.Verify(icon != null, new ParamGuard()))
            {
                // The colour stays white and only the alpha changes: 1 when enabled, 0.75 when
                // dimmed.
                icon.color = new Color(1, 1, 1, (value ? 1.0f : 0.75f));
            }
        }
    }
}
