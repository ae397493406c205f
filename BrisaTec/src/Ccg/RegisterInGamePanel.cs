/*
 * Shows an in-game account registration form and sends it to the site's registration endpoint. The
 * panel is created from a prefab on first use, and that one instance is kept in a static field and
 * shown again on later calls. Pressing Register starts a coroutine that fetches the site
 * configuration, posts the form as JSON and waits, with the user able to cancel through a cancel
 * modal panel. A successful response stores the account id and login token and starts a token
 * login. A validation-error response fills one error text per field, with the year, month and day
 * birthday errors merged into one list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Caldavo;
using UnityEngine;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine.Networking;
using Json = BrisaTec.Util.Json;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RegisterInGamePanel : XPanel
    {
        /// <summary>
        /// Form inputs read when Register is pressed; each value is sent under its own JSON key in
        /// DoRegister.
        /// </summary>
        public ProxyInputField EmailInputField;
        public ProxyInputField PlayerNameInputField;
        public ProxyInputField PasswordInputField;
        public ProxyInputField PasswordConfirmInputField;
        public ProxyDropdown BirthdayMonthDropdown;
        public ProxyInputField BirthdayDayInputField;
        public ProxyInputField BirthdayYearInputField;
        public ProxyToggle TermsOfServicePrivacyPolicyToggle;
        public ProxyToggle IsSignedUpForEmailMarketing;
        public ProxyButton RegisterButton;
        public ProxyButton TermsOfServiceButton;
        public ProxyButton PrivacyPolicyButton;

        /// <summary>
        /// Each text shows the server's error list for one field and is hidden when that list is
        /// empty; OverallErrors shows errors filed under the empty key.
        /// </summary>
        public Text OverallErrors;
        public Text EmailErrors;
        public Text PlayerNameErrors;
        public Text PasswordErrors;
        public Text PasswordConfirmErrors;
        public Text BirthdayErrors;
        public Text TermsOfServicePrivacyPolicyErrors;
        
        private bool initialized;
        private static RegisterInGamePanel instance;

        /// <summary>
        /// Key under which aggregateDobErrors gathers the three birthday error lists, so
        /// BirthdayErrors can show them together.
        /// </summary>
        const string DobErrors = "dobErrors";

        public static RegisterInGamePanel Instance
        {
            get { return instance; }
        }

        public static bool IsInstantiated
        {
            get { return instance != null; }
        }

        /// <summary>
        /// On first use this instantiates the prefab under parent and wires its buttons. Later
        /// calls reuse the existing instance and ignore parent. It returns true on every path.
        /// </summary>
        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = GameObject.Instantiate(
                    GlobalSingleton<GameDatabase>.Instance.prefabs.RegisterInGamePanel,
                    parent, false);
                instance.Initialize();
            }
            
            Instance.Show(immediate, pushed);
            return true;
        }

        /// <summary>
        /// The flag makes sure click handlers are attached only once per instance.
        /// </summary>
        private void Initialize()
        {
            if (!initialized)
            {
                ProxyButton.VerifySetButtonClickHandler(RegisterButton, OnRegisterClicked);
                ProxyButton.VerifySetOpenUrl(TermsOfServiceButton, () => WebsiteUrlOrNetworkErrorDialog("/Legal/TermsOfService"));
                ProxyButton.VerifySetOpenUrl(PrivacyPolicyButton, () => WebsiteUrlOrNetworkErrorDialog("/Legal/PrivacyPolicy"));
                initialized = true;
            }
        }
        
        /// <summary>
        /// Builds the legal page URL on demand. If there is no server site configuration, it shows
        /// a connection-failed dialog and returns null.
        /// </summary>
        private string WebsiteUrlOrNetworkErrorDialog(string path)
        {
            if (SiteConfig.ServerInstance != null)
            {
                return SiteConfig.Instance.GetWebsiteUrl(path);
            }
            else
            {
                GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                return null;
            }
        }

        /// <summary>
        /// Left empty, so a call through the single-argument overload does not show this panel;
        /// only Show(immediate, pushed) does.
        /// </summary>
        public override void Show(bool immediate = false)
        {
        }

        public void Show(bool immediate, bool pushed)
        {
            base.Show(immediate);
            SetActive(true);
            // Registers the panel's modal state and passes a callback that hides the panel, so
            // dismissing the modal state closes it.
            ClientController.SetModalStateForPanel(EPanel.RegisterInGamePanel, ModalState.RegisterInGamePanel, instance, pushed, () => this.HideIfVisible(true));
        }
        
        public void HideIfVisible(bool popped)
        {
            if (instance != null && instance.IsActive())
                instance.hide(popped);
        }

        /// <summary>
        /// Modal state is cleared or suppressed before hiding; the close sound plays only when the
        /// panel is popped.
        /// </summary>
        private void hide(bool popped)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.RegisterInGamePanel, instance, popped);

            if (popped)
            {
                GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
            }

            base.Hide(immediate: false);
        }

        void OnRegisterClicked()
        {
            // The coroutine runs on the ClientController singleton rather than on this panel, and
            // the ref field lets the helper track it across clicks.
            MonoBehaviourUtil.SafeStartSingleCoroutine(GlobalSingleton<ClientController>.Instance, ref DoRegisterCoroutine,
                DoRegister());
        }

        Coroutine DoRegisterCoroutine;
        IEnumerator DoRegister()
        {
            SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_Registering"), true);
            // Stays waiting until the cancel panel raises Closed. The handler unsubscribes itself,
            // so it fires at most once per registration attempt.
            YieldInstructionBasic cancelYieldInstruction = new YieldInstructionBasic(true);
            EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
            onClosed = (sender, args) =>
            {
                CancelModalPanel.Instance.Closed -= onClosed;
                cancelYieldInstruction.keepWaiting = false;
            };
            CancelModalPanel.Instance.Closed += onClosed;

            YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
            string siteConfigError = null;
            
            // The callback only records the error and releases the wait; success is judged
            // afterwards from SiteConfig.ServerInstance.
            GlobalSingleton<ClientController>.Instance.GetSiteConfig((siteConfig, error) =>
            {
                siteConfigError = error;
                getSiteConfigYieldInstruction.keepWaiting = false;
            });

            // Resumes when either the site configuration call finishes or the user closes the
            // cancel panel, whichever comes first.
            yield return new AnyYieldInstruction(getSiteConfigYieldInstruction, cancelYieldInstruction);

            if (SiteConfig.ServerInstance == null)
            {
                // Clear the ModalState without changing the CancelModalPanel.
                ModalStates.Instance.Clear(ModalState.CancelModalPanel);

                // keepWaiting still true means Closed never fired, so the failure came from
                // GetSiteConfig and not from the user.
                if (cancelYieldInstruction.keepWaiting)
                {
                    // The user hasn't canceled, and GetSiteConfig failed.
                    GameDialog.ShowOk(Localization.TryLocalize(siteConfigError));
                }
            }
            else
            {
                string url = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterJsonGame");
                // The using block disposes the request once the response has been handled.
                using (UnityWebRequest webRequest = new UnityWebRequest(url))
                {
                    Dictionary<string, object> requestData = new Dictionary<string, object>
                    {
                        { "email", EmailInputField.Text },
                        { "userName", PlayerNameInputField.Text },
                        { "password", PasswordInputField.Text },
                        { "passwordConfirm", PasswordConfirmInputField.Text },
                    };
                    
                    FormatBirthdayRequestField(requestData, "dobYear", BirthdayYearInputField.Text);
                    FormatBirthdayRequestField(requestData, "dobDay", BirthdayDayInputField.Text);

                    // A month value of 0 is treated as "no selection" and left out of the payload.
                    if (BirthdayMonthDropdown.Value > 0)
                        requestData["dobMonth"] = BirthdayMonthDropdown.Value;
                    
                    requestData["agreeTosEula"] = TermsOfServicePrivacyPolicyToggle.isOn;
                    requestData["isSignedUpForEmailMarketing"] = IsSignedUpForEmailMarketing.isOn;
                    
                    
                    // Holds the serialized request body, sent as raw UTF-8 bytes with a JSON
                    // content type.
                    string responseJson = Json.Write(requestData);
                    webRequest.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(responseJson));
                    webRequest.uploadHandler.contentType = "application/json";
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.method = "POST";
            
                    UnityWebRequestAsyncOperation asyncOperation = webRequest.SendWebRequest();
                    // As with the site config wait, this resumes on whichever comes first: the
                    // request completing or the user closing the cancel panel.
                    AnyYieldInstruction anyYieldInstruction = new AnyYieldInstruction(YieldInstructionAdapter.Create(asyncOperation), cancelYieldInstruction);
                    yield return anyYieldInstruction;

                    if (webRequest.isNetworkError)
                    {
                        SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true, false);
                        GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                    }
                    else if (webRequest.isHttpError)
                    {
                        SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false, false);
                        // A 400 response carries validation errors in the same JSON shape as a
                        // success, so it goes through HandleRegisterResponse; 404 asks the user to
                        // try later; any other status is reported as an internal error.
                        if (webRequest.responseCode == 404)
                        {
                            GameDialog.ShowOk(Localization.Get("MainMenu_TryAgainLater"));
                        }
                        else if (webRequest.responseCode == 400)
                        {
                            HandleRegisterResponse(webRequest.downloadHandler.text);
                        }
                        else
                        {
                            GameDialog.ShowOk(Localization.Get("InternalError"));
                        }
                    }
                    else if (webRequest.isDone)
                    {
                        HandleRegisterResponse(webRequest.downloadHandler.text);
                    }
                }
            }
        }
        
        /// <summary>
        /// A numeric string is sent as an int, so "07" becomes 7. A non-numeric string such as "x"
        /// is sent unchanged. Null or empty input leaves the key out entirely.
        /// </summary>
        static void FormatBirthdayRequestField(Dictionary<string, object> requestData, string fieldName, string valueStr)
        {
            if (int.TryParse(valueStr, out int valueInt))
                requestData[fieldName] = valueInt;
            else if (!string.IsNullOrEmpty(valueStr))
                requestData[fieldName] = valueStr;
        }
        
        /// <summary>
        /// Parses the body and chooses between three outcomes: a userDataBasic object means
        /// success, an errors object means validation failure, and anything else, including
        /// malformed JSON, gets an internal-error dialog.
        /// </summary>
        void HandleRegisterResponse(string responseBody)
        {
            if (Json.Parse(responseBody, out Dictionary<string, object> map, out string errorMessage))
            {
                if (Json.TryGetValue(map, "userDataBasic", out Dictionary<string, object> userDataBasic, out errorMessage))
                {
                    // Success needs both string fields plus an id that DBID.TryParse accepts; if
                    // any of these fails, the response is treated as an internal error.
                    if (Json.TryGetValue(userDataBasic, "id", out string idString, out errorMessage) &&
                        Json.TryGetValue(userDataBasic, "gameLoginToken", out string tokenString, out errorMessage) &&
                        DBID.TryParse(idString, out DBID id))
                    {
                        // Pops the cancel panel and then this panel before storing the credentials
                        // and starting the token login.
                        SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false, false);
                        SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.RegisterInGamePanel, false, false);

                        GlobalSingleton<ClientController>.Instance.RememberMe = true;
                        GlobalSingleton<ClientController>.Instance.LoginInfo.AccountId = id;
                        GlobalSingleton<ClientController>.Instance.LoginInfo.Token = tokenString;
                        SceneSingleton<MainMenu2>.Instance.loginWithToken();
                    }
                    else
                    {
                        XDebug.LogWarning("Register response failed to parse user data: {0}", errorMessage);

                        GameDialog.ShowOk(Localization.Get("InternalError"));
                    }
                }
                else if (Json.TryGetValue(map, "errors", out Dictionary<string, object> errors, out errorMessage))
                {
                    XDebug.Log("Register response: {0}", responseBody);
                    
                    // The merge has to run before UpdateFieldErrors, because only the merged
                    // DobErrors key is shown. The parsed map itself gains that key.
                    aggregateDobErrors(errors, "dobYear");
                    aggregateDobErrors(errors, "dobMonth");
                    aggregateDobErrors(errors, "dobDay");
                    
                    // Every field is updated on each response, so a field with no errors this time
                    // has its old text cleared and is hidden.
                    UpdateFieldErrors(errors, "", OverallErrors);
                    UpdateFieldErrors(errors, "email", EmailErrors);
                    UpdateFieldErrors(errors, "userName", PlayerNameErrors);
                    UpdateFieldErrors(errors, "password", PasswordErrors);
                    UpdateFieldErrors(errors, "passwordConfirm", PasswordConfirmErrors);
                    UpdateFieldErrors(errors, DobErrors, BirthdayErrors);
                    UpdateFieldErrors(errors, "agreeTosEula", TermsOfServicePrivacyPolicyErrors);
                }
                else
                {
                    XDebug.LogWarning("Register response not user data or validation errors: {0}, response body: {1}", errorMessage, responseBody);

                    GameDialog.ShowOk(Localization.Get("InternalError"));
                }
            }
            else
            {
                XDebug.LogWarning("Register response json parser error: {0}", errorMessage);

                GameDialog.ShowOk(Localization.Get("InternalError"));
            }
        }

        private static void UpdateFieldErrors(Dictionary<string, object> fieldToErrorLists, string fieldName, Text errorText)
        {
            // A null text target fails the verify check and is skipped.
            if (XDebug.Verify(errorText != null))
            {
                if (Json.TryGetValue(fieldToErrorLists, fieldName, out List<object> fieldErrors, out string error))
                {
                    // The field's entries are converted with ToString and joined one per line, so
                    // ["too short", "taken"] shows as two lines.
                    errorText.text = string.Join(Environment.NewLine,
                        fieldErrors.Select(e => e.ToString()).ToArray());
                }
                else
                {
                    errorText.text = string.Empty;
                }
                errorText.gameObject.SetActive(!string.IsNullOrEmpty(errorText.text));
            }
        }

        /// <summary>
        /// If the map has dobYear ["a"] and dobDay ["b"], the calls made for year, month and then
        /// day leave DobErrors as ["a", "b"]. The list is created and stored under DobErrors on
        /// first use, and the original keys stay in place.
        /// </summary>
        static void aggregateDobErrors(Dictionary<string, object> fieldToErrorLists, string errorKey)
        {
            if (Json.TryGetValue(fieldToErrorLists, errorKey, out List<object> errorList, out string error))
            {
                if (!Json.TryGetValue(fieldToErrorLists, DobErrors, out List<object> dobErrors, out error))
                {
                    dobErrors = new List<object>();
                    fieldToErrorLists[DobErrors] = dobErrors;
                }
                
                dobErrors.AddRange(errorList);
            }
        }
        
        public void SetActive(bool active)
        {
            this.gameObject.SetActive(active);
        }
    }
} // namespace
