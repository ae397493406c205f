/*
 * Hover panel for an unverified account: pointer enter and exit open and close a sub-panel holding
 * instructions with the player's email and buttons to resend the verification email or change the
 * address. Start wires both buttons and fills the instructions; OnEmailUpdated refreshes the text
 * when called again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
    public class GuestAccountRegisterPendingButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public XButton ResendEmailButton;
        public XButton ChangeEmailButton;
        public LerpToggleBase SubpanelLerpToggle;
        public UnityEngine.UI.Text Instructions;
        public RectTransform PointerZone;

        void Start()
        {
            if (XDebug.Verify(this.ResendEmailButton != null))
            {
                this.ResendEmailButton.SetClickAction(this.OnResendEmailButtonClicked);
            }

            if (XDebug.Verify(this.ChangeEmailButton != null))
            {
                this.ChangeEmailButton.SetClickAction(this.OnChangeEmailButtonClicked);
            }
            this.OnEmailUpdated();
        }

        public void OnEmailUpdated()
        {
            Instructions.text = Localization.GetFormatted("MainMenu_UnverifiedDesc", GlobalSingleton<ClientController>.Instance.PlayerData.Email);
        }

        private void OnResendEmailButtonClicked()
        {
            // Stays disabled until the resend callback runs, so a second request cannot start
            // while one is pending.
            this.ResendEmailButton.interactable = false;

            GlobalSingleton<ClientController>.Instance.ResendAccountVerificationEmail(this.OnAccountVerificationEmailResent);
        }

        /// <summary>
        /// error is null on success; otherwise it is used as the localization key for the message.
        /// </summary>
        private void OnAccountVerificationEmailResent(string error)
        {
            this.ResendEmailButton.interactable = true;

            // show message box
            SceneSingleton<MainMenu2>.Instance.MessageBox.Show(
                Localization.Get(error != null ? error : "MainMenu_VerifyEmailResent"),
                () =>
                {
                    SceneSingleton<MainMenu2>.Instance.MessageBox.Hide();
                    // Dismissing the message also collapses the hover sub-panel.
                    SubpanelLerpToggle.IsOn = false;
                }
            );
        }

        private void OnChangeEmailButtonClicked()
        {
            SceneSingleton<MainMenu2>.Instance.ChangeEmailPanel.Show();

            // Collapses the sub-panel while the change-email panel opens.
            this.SubpanelLerpToggle.IsOn = false;
        }

        void OnDestroy()
        {
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            this.SubpanelLerpToggle.IsOn = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            this.SubpanelLerpToggle.IsOn = false;
        }
    }
}
