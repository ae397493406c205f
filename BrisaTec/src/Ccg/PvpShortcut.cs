/*
 * Shows a quick-launch button while the player is queued for PvP during a game that is neither
 * multiplayer nor story, and titles it after the queue type. updateButtonVisibility runs at Start
 * and on every change to the match queue flags, and it picks the title and the onClick action.
 * Clicking opens a confirm dialog; confirming returns to the MainMenu2 scene and runs onClick once
 * that scene has started. Cancelling the dialog, with its button or with Escape, freezes
 * visibility updates for 300 seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class PvpShortcut : MonoBehaviour
    {
        public XButton Button = null;
        public Text Title = null;
        /// <summary>
        /// Id of the open confirm dialog; 0 means none is open.
        /// </summary>
        private int pvpDialog;
        private Action onClick = null;
        /// <summary>
        /// Time.time of the last cancel; 0 means it was never cancelled.
        /// </summary>
        private float lastCancel;


        public void Cancel()
        {
            // Acts only while a dialog is open, so repeated Escape presses do not restart the
            // cooldown.
            if (pvpDialog != 0)
            {
                GameDialog.Hide(pvpDialog);
                pvpDialog = 0;
                lastCancel = Time.time;
            }
        }

        public void Start()
        {
            updateButtonVisibility();
            // Unsubscribing first keeps this handler registered at most once.
            ClientController.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
            ClientController.Instance.OnMatchQueueActvityFlagsChanged += updateButtonVisibility;
        }

        public void OnDestroy()
        {
            // Skips the unsubscribe when no ClientController exists any more.
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
            }
        }

        public void Update()
        {
            if (Application.isFocused && Input.GetKeyUp(KeyCode.Escape))
            {
                Cancel();
            }
        }

        public void OnPvpButtonClick()
        {
            // Ignores clicks while a dialog is already open or before a queue type has chosen an
            // action.
            if (pvpDialog != 0 || onClick == null)
            {
                return;
            }

            Action<int> onConfirm = (int dialog) =>
            {
                pvpDialog = 0;
                ClientController.Instance.ClearSceneStack();
                // The handler reads the onClick field when the scene starts, so it runs whatever
                // action is current at that time.
                ClientController.Instance.AfterSceneStarted += (object x, EventArgs y) => { onClick(); };
                ClientController.Instance.LoadScene("MainMenu2");
            };

            Action<int> onCancel = (int dialog) =>
            {
                Cancel();
            };

            // The returned dialog id is kept so that Cancel and updateButtonVisibility can hide
            // the dialog later.
            pvpDialog = GameDialog.Show(Title.text, Localization.Get("QuickLaunch_PvpButton"), onConfirm, Localization.Get("Cancel"), onCancel);
        }

        private void updateButtonVisibility()
        {

            // check for race conditions
            if (GameController.Instance.SGame == null) return;


            // show shortcut only while queued and not in a multiplayer match
            bool active = ClientController.Instance.MatchQueueActivityFlags != 0 && !BaseGameMode.IsMultiplayerMatchType(GameController.Instance.SGame.GameSetup.MatchType);

            // don't show shortcut for story mode and AI opponent missions
            active &= GameController.Instance.SGame.GameSetup.MatchType != MatchType.Story && ClientController.Instance.HasMissionState && ClientController.Instance.GetCurrentStoryMission() == null;
            

            // don't update if user canceled recently
            if (lastCancel > 0f && Time.time - lastCancel < 300f)
            {
                // Example: a cancel at 100 s and a flag change at 250 s give 150, which is under
                // 300, so the button and title stay as they were even if queueing has ended.
                return;
            }

            // remove dialog
            if (!active && pvpDialog != 0)
            {
                GameDialog.Hide(pvpDialog);
                pvpDialog = 0;
            }

            // update title and click behavior
            if (active)
            {
                // Queue types are checked in priority order 2v2, then 1v1, then Arena, and with
                // several flags set the first match wins. If none matches, title stays null and
                // onClick keeps its previous value.
                string title = null;

                if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG))
                {
                    title = "PvpShortcut_2v2";
                    onClick = () =>
                    {
                        if (MainMenu2.IsInstantiated)
                            MainMenu2.Instance.ShowPanel(EPanel.Casual2v2, false, null);
                    };
                }
                else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1))
                {
                    title = "PvpShortcut_Versus";
                    onClick = () =>
                    {
                        if (MainMenu2.IsInstantiated)
                            MainMenu2.Instance.ShowPanel(EPanel.Casual1v1, false, null);
                    };
                }
                else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.Arena))
                {
                    title = "PvpShortcut_Arena";
                    onClick = () =>
                    {
                        if (MainMenu2.IsInstantiated)
                            MainMenu2.Instance.ShowPanel(EPanel.Arena, false, null);
                    };
                }

                if (XDebug.Verify(Title != null) && title != null)
                {
                    Title.text = Localization.Get(title);
                }
            }

            if (XDebug.Verify(Button != null))
            {
               // Visibility follows active even when no title was chosen.
               Button.gameObject.SetActive(active);
            }
        }
    }
}
