/*
 * A registration form for linking an account by email and password, kept as one lazily created
 * static instance. InstantiateAndShow builds it from the GameDatabase prefab on first use and
 * wires its handlers once. It then shows the form and registers its modal state with a callback
 * that hides it. Fields are validated while being edited and again on submit. A valid submit shows
 * a cancellable progress modal and hands the credentials to ClientController, whose callback
 * closes the modal and, on success, this panel.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec.Base;
using System;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg {

    public class LinkRegisterRhinoAccount : XPanel {

        public ProxyInputField EmailInputField;
        public ProxyInputField PasswordInputField;
        public ProxyInputField PasswordConfirmInputField;
        public ProxyButton RegisterButton;
        public Text EmailErrorText;
        public Text PasswordErrorText;
        public Text PasswordConfirmErrorText;

        public static LinkRegisterRhinoAccount Instance {
            get {
                return instance;
            }
        }

        public static bool IsInstantiated {
            get {
                return instance != null;
            }
        }

        /// <summary>
        /// Creates and initialises the instance only on the first call, and later calls reuse it.
        /// It always returns true.
        /// </summary>
        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate) {
            if (!IsInstantiated) {
                instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.LinkRegisterRhinoAccount, parent, false);
                instance.Initialize();
            }
            Instance.Show(immediate, pushed);
            return true;
        }

        /// <summary>
        /// Guards Initialize so that handlers are attached only once per instance.
        /// </summary>
        private bool initialized;

        private static LinkRegisterRhinoAccount instance;

        private void Initialize() {
            if (initialized) {
                return;
            }
            ProxyButton.VerifySetButtonClickHandler(RegisterButton, OnRegisterClicked);
            ProxyInputField.VerifySetEndEditHandler(EmailInputField, OnEmailEndEdit);
            // The password is validated on every value change as well as at end of edit. Email and
            // confirmation are validated only at end of edit.
            ProxyInputField.VerifySetValueChangedHandler(PasswordInputField, OnPasswordValueChanged);
            ProxyInputField.VerifySetEndEditHandler(PasswordInputField, OnPasswordEndEdit);
            ProxyInputField.VerifySetEndEditHandler(PasswordConfirmInputField, OnPasswordConfirmEndEdit);
            initialized = true;
        }

        public override void Show(bool immediate = false) {
            // LinkRegisterRhinoAccount panels must be placed in a ModalState for Modal management to work properly
        }

        /// <summary>
        /// Activates the GameObject and registers the modal state. The callback hides the panel as
        /// popped and not immediate.
        /// </summary>
        public void Show(bool immediate, bool pushed) {
            base.Show(immediate);
            SetActive(true);
            ClientController.SetModalStateForPanel(EPanel.LinkRegisterRhinoAccountPanel, ModalState.LinkRegisterRhinoAccountPanel, instance, pushed, delegate
                () { HideIfVisible(true, false); }
            );
        }

        /// <summary>
        /// Acts on the static instance and only while it is active, so a second call does nothing.
        /// </summary>
        public void HideIfVisible(bool popped, bool immediate) {
            if (instance != null && instance.IsActive()) {
                instance.Hide(popped, immediate);
            }
        }

        /// <summary>
        /// Releases the modal state before hiding. The close sound plays only when popped. The base
        /// hide receives false whatever immediate was.
        /// </summary>
        private void Hide(bool popped, bool immediate) {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.LinkRegisterRhinoAccountPanel, instance, popped);
            if (popped) {
                GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
            }
            base.Hide(false);
        }

        /// <summary>
        /// Registration starts only after all field validators pass.
        /// </summary>
        private void OnRegisterClicked() {
            // The non-short-circuit & runs all three validators, so every field shows its error at
            // once instead of stopping at the first failure.
            if (!(ValidateEmail() & ValidatePassword() & ValidatePasswordConfirm())) {
                return;
            }
            SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_Registering"), true);
            // The token is cancelled only if the progress modal closes with Canceled set.
            var cancellationSource = new CancellationTokenSource();
            EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
            // The handler removes itself on its first call, so it fires once per registration
            // attempt.
            onClosed = delegate (object sender, CancelModalPanelClosedEventArgs args) {
                CancelModalPanel.Instance.Closed -= onClosed;
                if (args.Canceled) {
                    cancellationSource.Cancel();
                }
            };
            CancelModalPanel.Instance.Closed += onClosed;
            GlobalSingleton<ClientController>.Instance.LinkRegisterRhinoAccount(EmailInputField.Text, PasswordInputField.Text, cancellationSource.Token, OnRegistered);
        }

        private void OnPasswordValueChanged(string text) {
            ValidatePassword();
        }

        private void OnEmailEndEdit(string text) {
            ValidateEmail();
        }

        private void OnPasswordEndEdit(string text) {
            ValidatePassword();
        }

        private void OnPasswordConfirmEndEdit(string text) {
            ValidatePasswordConfirm();
        }

        private bool ValidateEmail() {
            return ValidateField(EmailInputField, AccountDataShared.ValidateEmail, EmailErrorText);
        }

        private bool ValidatePassword() {
            return ValidateField(PasswordInputField, AccountDataShared.ValidatePassword, PasswordErrorText);
        }

        /// <summary>
        /// For example, a password of "abc1" with a confirmation of "abc2" sets the mismatch text
        /// and returns false, while equal texts leave it empty and valid. Missing references count
        /// as invalid, which blocks registration.
        /// </summary>
        private bool ValidatePasswordConfirm() {
            if (PasswordConfirmErrorText == null || PasswordInputField == null || PasswordConfirmInputField == null) {
                return false;
            }
            PasswordConfirmErrorText.text = string.Empty;
            if (PasswordInputField.Text != PasswordConfirmInputField.Text) {
                PasswordConfirmErrorText.text = Localization.Get("MainMenu_PasswordMismatch");
            }
            var isValid = string.IsNullOrEmpty(PasswordConfirmErrorText.text);
            PasswordConfirmErrorText.gameObject.SetActive(!isValid);
            return isValid;
        }

        /// <summary>
        /// Shows only the first localization key the validator yields, and an empty sequence means
        /// valid. The error text object is shown only when there is an error. A missing field or
        /// text counts as invalid.
        /// </summary>
        private bool ValidateField(ProxyInputField field, Func<string, IEnumerable<string>> validate, Text errorText) {
            if (field == null || errorText == null) {
                return false;
            }
            errorText.text = string.Empty;
            var errorLocalizationKeys = validate(field.Text).GetEnumerator();
            if (errorLocalizationKeys.MoveNext()) {
                errorText.text = Localization.Get(errorLocalizationKeys.Current);
            }
            var isValid = string.IsNullOrEmpty(errorText.text);
            errorText.gameObject.SetActive(!isValid);
            return isValid;
        }

        /// <summary>
        /// The progress modal is popped whatever the outcome, and on an error this panel stays
        /// open. On success the panel closes, an Ok dialog appears, and an open profile panel
        /// refreshes its linked providers.
        /// </summary>
        private void OnRegistered(string error) {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true);
            if (string.IsNullOrEmpty(error)) {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LinkRegisterRhinoAccountPanel, true);
                GameDialog.ShowOk(Localization.Get("MainMenu_UnverifiedDesc"));
                if (PlayerProfileDetailsPanel.IsInstantiated) {
                    PlayerProfileDetailsPanel.Instance.UpdateLinkedOAuthProviders();
                }
            }
        }

        public void SetActive(bool active) {
            gameObject.SetActive(active);
        }
    }
}
