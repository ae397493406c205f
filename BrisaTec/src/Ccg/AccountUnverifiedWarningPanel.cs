/*
 * A panel whose back button is wired in Start after base setup. Pressing it pops the login
 * notification panel from the main menu.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class AccountUnverifiedWarningPanel : XPanel {

        public ProxyButton BackButton;

        protected override void Start() {
            base.Start();
            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackClicked);
        }

        private void onBackClicked() {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true);
        }
    }
}
