/*
 * Runs the main menu panel telling the player that closed beta access is required. It offers one
 * button to the access page on the website and one back button. The panel stack drives it through
 * the static show and hide hooks. These share one lazily created instance and keep the GameDialog
 * modal state in step with the panel.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using UnityEngine;
    using Caldavo;
    using UnityEngine.Events;

    public class ClosedBetaAccessRequiredPanel : XPanel
    {
        private static XPanel instance;

        public ProxyButton GetAccessButton;
        public ProxyButton BackButton;

        protected override void Start()
        {
            base.Start();

            ProxyButton.VerifySetOpenUrl(this.GetAccessButton, delegate ()
            {
                // Both buttons pop this panel first; the access button then returns the SiteConfig
                // website URL for ProxyButton to open.
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel, true, false);

                return SiteConfig.Instance.GetWebsiteUrl("/ClosedBeta");
            });

            ProxyButton.VerifySetButtonClickHandler(this.BackButton, delegate ()
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel, true, false);
            });
        }

        public static void PanelStackShow(bool pushed, bool immediate, object unusedParam)
        {
            if (instance == null)
            {
                // Created on the first show under the main menu's load-in parent and kept for
                // later shows.
                instance = Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.ClosedBetaAccessRequiredPanel, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent);
            }
            if (XDebug.Verify(instance != null))
            {
                ClientController.SetModalStateForPanel(EPanel.ClosedBetaAccessRequiredPanel, ModalState.GameDialog, instance, pushed, null);
                instance.Show(immediate);
            }
        }

        public static void PanelStackHide(bool popped, bool immediate)
        {
            if (instance != null)
            {
                ClientController.ClearOrSuppressModalStateForPanel(ModalState.GameDialog, instance, popped);
                if (instance.IsActive())
                {
                    // The transition sound plays only when the panel is popped off the stack, not
                    // on other hides.
                    if (popped)
                    {
                        GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D(0f, -1f, 1f, 0f);
                    }
                    instance.Hide(immediate);
                }
            }
        }
    }
}
