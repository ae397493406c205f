/*
 * A login notification panel whose Go button pops the notification, then opens the store with a
 * request naming StarterPackDisplayName.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class StarterPackNotificationPanel : XPanel {

        public ProxyButton GoButton;

        public const string StarterPackDisplayName = "StarterPack";

        protected override void Start() {
            base.Start();
            ProxyButton.VerifySetButtonClickHandler(GoButton, OnGoButtonClicked);
        }

        private void OnGoButtonClicked() {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true);
            SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Store, false, new ShowStoreRequest(StarterPackDisplayName));
        }
    }
}
