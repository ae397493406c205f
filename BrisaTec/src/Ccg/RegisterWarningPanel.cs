/*
 * A warning panel offering guest registration, shown through LoginNotificationPanel under a fixed
 * notification GUID. On show, it requests an OAuth link code and keeps the Google and Facebook
 * buttons disabled until a code arrives. Those buttons then open provider link URLs built by a
 * PlayerProfileDetailsPanel. The register button opens the website's guest registration page with
 * the account id and guest token as query values, then pops the notification panel. The back
 * button only pops it.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class RegisterWarningPanel : XPanel {
        public ProxyButton BackButton;
        public ProxyButton RegisterButton;
        public ProxyButton RegisterGoogleButton;
        public ProxyButton RegisterFacebookButton;

        public static void ShowPanel() {
            LoginNotificationPanel.TryShow(NotificationGuid);
        }

        private static readonly GUID NotificationGuid = new GUID(1087711092680551396UL);

        protected override void Start() {
            base.Start();
            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackClicked);
            ProxyButton.VerifySetButtonClickHandler(RegisterButton, onRegisterButtonClicked);
            ProxyButton.VerifySetOpenUrl(RegisterGoogleButton, () => getRegisterOAuthUrl(OAuthProvider.Google));
            ProxyButton.VerifySetOpenUrl(RegisterFacebookButton, () => getRegisterOAuthUrl(OAuthProvider.Facebook));
        }

        private void onRegisterButtonClicked() {
            onRegisterButtonPointerClick();
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true);
        }

        /// <summary>
        /// Creates a PlayerProfileDetailsPanel and fills it with current profile data so it can
        /// build the URL from the stored link code.
        /// </summary>
        private string getRegisterOAuthUrl(OAuthProvider oauthProvider) {
            PlayerProfileDetailsPanel.Instantiate(SceneSingleton<MainMenu2>.Instance.PlayerProfileDetailsPanelPrefab, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, EPanel.PlayerProfileDetails, ModalState.MainMenuLoadInPanel, null);
            PlayerProfileDetailsPanel.Instance.UpdateProfileData(GlobalSingleton<ClientController>.Instance.GetPlayerProfileData(), "CollectionPanel", 1f);
            return PlayerProfileDetailsPanel.Instance.GetOAuthLinkUrl(oauthProvider, linkCode);
        }

        /// <summary>
        /// On a fault the buttons stay disabled and linkCode stays null, so the next Show requests
        /// a code again.
        /// </summary>
        private void OnLinkOAuthBrowserLinkCodeReceived(XResult<string> linkResult) {
            if (linkResult.IsFaulted) {
                return;
            }
            linkCode = linkResult.Result;
            ProxyButton.VerifySetButtonInteractable(RegisterGoogleButton, true);
            ProxyButton.VerifySetButtonInteractable(RegisterFacebookButton, true);
        }

        private void onBackClicked() {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true);
        }

        private string linkCode;

        public override void Show(bool immediate = false) {
            // Once a code has been received, later shows reuse it without asking again.
            if (linkCode == null) {
                GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(OnLinkOAuthBrowserLinkCodeReceived);
                ProxyButton.VerifySetButtonInteractable(RegisterGoogleButton, false);
                ProxyButton.VerifySetButtonInteractable(RegisterFacebookButton, false);
            }
            base.Show(immediate);
        }

        private void onRegisterButtonPointerClick() {
            var playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
            var urlBuilder = new StringBuilder();
            HttpUtil.AppendUrlKeyValue(urlBuilder, "accountId", playerData.AccountId.value.ToString());
            HttpUtil.AppendUrlKeyValue(urlBuilder, "guestRegisterToken", playerData.GuestRegisterToken);
            var registerUrl = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterGuest?") + urlBuilder;
            GlobalSingleton<ClientController>.Instance.OpenUrl(registerUrl);
        }
    }
}
