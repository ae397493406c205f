/*
 * Shows one reusable wait panel with a Cancel button and reports through Closed how it went away.
 * InstantiateAndShow builds the instance from the game database prefab on first use and wires the
 * button there, then shows it and registers its modal state, whose clear action hides it as
 * popped. The cancel click and HideIfVisible both end in close, which clears or suppresses the
 * modal state, hides the panel and then raises Closed. Canceled is true only on the button path.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CancelModalPanelClosedEventArgs : EventArgs
    {
        public bool Canceled { get; private set; }
        public CancelModalPanelClosedEventArgs(bool canceled) { Canceled = canceled; }
    }

    /// <summary>
    /// Wait message with a Cancel button; Closed tells whether the player canceled or the panel was
    /// taken away. One instance is created lazily and reused.
    /// </summary>
    public class CancelModalPanel : XPanel
    {
        public Text MessageText;
        public ProxyButton CancelButton;

        public event EventHandler<CancelModalPanelClosedEventArgs> Closed;

        /// <summary>
        /// Static, so the panel created by the first InstantiateAndShow call is reused by every
        /// later call. The click handler is attached only at that creation.
        /// </summary>
        private static CancelModalPanel instance;
        public static CancelModalPanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public string Text
        {
            get { return MessageText != null ? MessageText.text : null; }
            set { UITextUtility.VerifySetText(MessageText, value); }
        }

        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CancelModalPanel, parent, false);
                ProxyButton.VerifySetButtonClickHandler(instance.CancelButton, instance.onCancelClicked);
            }
            instance.Show(immediate);
            ClientController.SetModalStateForPanel(EPanel.CancelModalPanel, ModalState.CancelModalPanel, instance, pushed,
                () => instance.HideIfVisible(true, false));
            return true;
        }

        public void HideIfVisible(bool popped, bool immediate)
        {
            // close runs only while IsActive reports true, so a repeated call does not raise
            // Closed a second time for a panel already closed this way.
            if (IsActive()) close(popped, immediate, false);
        }

        private void onCancelClicked()
        {
            // The panel closes as popped and canceled before the main menu pops its entry.
            close(true, false, true);
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel);
        }

        private void close(bool popped, bool immediate, bool canceled)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.CancelModalPanel, this, popped);
            Hide(immediate);
            Closed?.Invoke(this, new CancelModalPanelClosedEventArgs(canceled));
        }
    }
}
