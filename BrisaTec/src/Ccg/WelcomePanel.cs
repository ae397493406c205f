/*
 * Keeps a single WelcomePanel in a static field, creating it from the prefab on first show and
 * wiring its play button at that point. Every show also registers the panel's modal state with
 * ClientController, and the callback registered with it hides the panel as removed. Pressing play
 * pops the panel from the main menu and then starts the first story mission.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Greets a player who still needs the tutorial; its button starts the first story mission.
    /// </summary>
    public class WelcomePanel : XPanel
    {
        public ProxyButton PlayButton;

        private static WelcomePanel instance;
        public static WelcomePanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public static bool InstantiateAndShow(WelcomePanel prefab, Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = Instantiate(prefab, parent, false);
                // The click handler is set only when the instance is created, so later shows reuse
                // the existing wiring.
                ProxyButton.VerifySetButtonClickHandler(instance.PlayButton, instance.onPlayClicked);
            }
            instance.Show(immediate);
            ClientController.SetModalStateForPanel(EPanel.Welcome, ModalState.WelcomePanel, instance, pushed,
                () => instance.Hide(true, false));
            return true;
        }

        public void Hide(bool removed, bool immediate)
        {
            // The removed flag decides whether the modal state is cleared or suppressed before the
            // panel is hidden.
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.WelcomePanel, this, removed);
            base.Hide(immediate);
        }

        private void onPlayClicked()
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.Welcome);
            SceneSingleton<MainMenu2>.Instance.BeginStory001();
        }
    }
}
