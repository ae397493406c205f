/*
 * Lets the user request a password-reset email for the address typed into the panel. A single
 * panel instance is created from a prefab on first use and reused afterwards. Showing it registers
 * a modal state with ClientController whose close action hides the panel again. The reset button
 * starts a coroutine that shows a cancel dialog and fetches the site config. It then POSTs the
 * email as JSON and turns the outcome into a dialog or into per-field error text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Caldavo;

namespace BrisaTec.Ccg
{

	public class ResetPasswordPanel : XPanel
	{
		public ProxyInputField EmailInputField;
		public ProxyButton ResetPasswordButton;
		public Text OverallErrors;
		public Text EmailErrors;

		private bool initialized;

		private static ResetPasswordPanel instance;
		private Coroutine DoPasswordResetCoroutine = null;

		public static ResetPasswordPanel Instance { get { return instance; } }

		public static bool IsInstantiated { get { return instance != null; } }

		/// <summary>
		/// Returns true on every path. Because an existing instance is reused, Initialize runs only
		/// when the prefab is first instantiated.
		/// </summary>
		public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
		{
			if (!IsInstantiated)
			{
				instance = Instantiate(GameDatabase.Instance.prefabs.ResetPasswordPanel, parent, worldPositionStays: false);
				instance.Initialize();
			}

			Instance.Show(immediate, pushed);

			return true;
		}

		/// <summary>
		/// The initialized flag keeps the click handler from being attached twice.
		/// </summary>
		private void Initialize()
		{
			if (!initialized)
			{
				ProxyButton.VerifySetButtonClickHandler(ResetPasswordButton, OnResetPasswordButtonClicked);
				initialized = true;
			}
		}

		/// <summary>
		/// Shows a connect-failed dialog and returns null when there is no server instance, so
		/// callers must check for null before using the URL.
		/// </summary>
		private string WebsiteUrlOrNetworkErrorDialog(string path)
		{
			if (SiteConfig.ServerInstance == null)
			{
				GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"), null);
				return null;
			}

			return SiteConfig.Instance.GetWebsiteUrl(path);
		}

		/// <summary>
		/// This override is empty, so a call through the XPanel signature shows nothing; the panel
		/// is shown only through Show(immediate, pushed).
		/// </summary>
		public override void Show(bool immediate = false)
		{
		}

		public void Show(bool immediate, bool pushed)
		{
			base.Show(immediate);
			SetActive(active: true);

			// If the panel/menu is activated due to a local action,
			// include the push state so the menu state is saved.
			// Otherwise, the menu is activated by modal rules (such as
			// gaining a connection), in which case no state needs to be saved for later.
			ClientController.SetModalStateForPanel(EPanel.ResetPasswordPanel,
				ModalState.ResetPasswordPanel, instance,
				pushed, closeAction: delegate { HideIfVisible(true); });
		}

		/// <summary>
		/// Checks the static instance rather than this, so calling it on any reference hides the
		/// live singleton.
		/// </summary>
		public void HideIfVisible(bool popped)
		{
			if (instance != null && instance.IsActive())
			{
				instance.hide(popped);
			}
		}

		/// <summary>
		/// The modal state is cleared or suppressed before the base hide; the close sound plays
		/// only when popped.
		/// </summary>
		private void hide(bool popped)
		{
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.ResetPasswordPanel, instance, popped);

			if (popped)
			{
				GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
			}

			base.Hide(false);
		}

		private void OnResetPasswordButtonClicked()
		{
			// The coroutine field is passed by ref so the helper can track the reset already
			// running, and it runs on ClientController rather than on this panel.
			MonoBehaviourUtil.SafeStartSingleCoroutine(GlobalSingleton<ClientController>.Instance, ref DoPasswordResetCoroutine, DoPasswordReset());
		}

		private IEnumerator DoPasswordReset()
		{
			// Push a modal "Cancel" dialog
			SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_ResettingPassword"), true);

			// Wait for the dialog to be canceled, or ignore if the dialog closes
			YieldInstructionBasic cancelYieldInstruction = new YieldInstructionBasic(true);
			// The delegate is declared first so the lambda can unsubscribe itself. keepWaiting
			// becomes false only when the dialog closes as canceled, so a plain close leaves the
			// cancel wait pending.
			EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
			onClosed = delegate (object sender, CancelModalPanelClosedEventArgs args) {
				CancelModalPanel.Instance.Closed -= onClosed;
				cancelYieldInstruction.keepWaiting = !args.Canceled;
			};
			CancelModalPanel.Instance.Closed += onClosed;

			// Get the SiteConfig
			YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);

			// Captured by the callback so the error text is still available after the yield.
			string siteConfigError = null;
			GlobalSingleton<ClientController>.Instance.GetSiteConfig(delegate (SiteConfig siteConfig, string error)
			{
				siteConfigError = error;
				getSiteConfigYieldInstruction.keepWaiting = false;
			});
			// Resumes when the site config request finishes or the user cancels, whichever happens
			// first.
			yield return new AnyYieldInstruction(getSiteConfigYieldInstruction, cancelYieldInstruction);

			if (SiteConfig.ServerInstance == null)
			{
				// GetSiteConfig failed for whatever reason

				ModalStates.Instance.Clear(ModalState.CancelModalPanel);

				// keepWaiting still true means the user did not cancel, so only a real config
				// failure is reported.
				if (cancelYieldInstruction.keepWaiting /* Didn't cancel (if canceled do nothing) and site config failed */)
				{
					GameDialog.ShowOk(Localization.TryLocalize(siteConfigError));
				}
			}
			else
			{
				// Send the request via a UnityWebRequest
				string url = SiteConfig.Instance.GetWebsiteUrl("/Account/PasswordResetRequestEmailGame");
				// The request is disposed when this block exits.
				using (UnityWebRequest webRequest = new UnityWebRequest(url))
				{
					Dictionary<string, object> requestJson = new Dictionary<string, object>();
					requestJson["email"] = EmailInputField.Text;
					string requestJsonText = Util.Json.Write(requestJson);
					webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJsonText));
					webRequest.uploadHandler.contentType = "application/json";
					webRequest.downloadHandler = new DownloadHandlerBuffer();
					webRequest.method = UnityWebRequest.kHttpVerbPOST;

					UnityWebRequestAsyncOperation webOp = webRequest.SendWebRequest();

					// Either the cancel dialog was closed in onClosed above, or we complete.
					// If closed, the operation in progress will complete too, but we will ignore the response.
					yield return new AnyYieldInstruction(YieldInstructionAdapter.Create(webOp), cancelYieldInstruction);

					// Remove the cancel dialog.
					SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false);

					// Network errors are checked first, then HTTP errors. If the cancel finished
					// the wait before the request, none of these flags are set and isDone is
					// false, so nothing is shown.
					if (!webRequest.isNetworkError)
					{
						if (!webRequest.isHttpError)
						{
							if (webRequest.isDone)
							{
								ModalStates.Instance.Clear(ModalState.ResetPasswordPanel);
								GameDialog.ShowOk(Localization.Get("MainMenu_CheckEmailToResetPassword"));
							}
						}
						else if (webRequest.responseCode == (long)System.Net.HttpStatusCode.NotFound)
						{
							GameDialog.ShowOk(Localization.Get("MainMenu_TryAgainLater"));
						}
						else if (webRequest.responseCode == (long)System.Net.HttpStatusCode.BadRequest)
						{
							// A 400 response carries validation errors that are shown next to the
							// fields.
							HandleRegisterResponse(webRequest.downloadHandler.text);
						}
						else
						{
							GameDialog.ShowOk(Localization.Get("InternalError"));
						}
					}
					else
					{
						// A second pop, with true, runs on network failure before the
						// connect-failed dialog.
						SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true);
						GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
					}
				}
			}
		}

		/// <summary>
		/// Expects a body such as {"errors": {"": [...], "email": [...]}}, where the empty key
		/// holds errors that belong to no single field.
		/// </summary>
		private void HandleRegisterResponse(string responseBody)
		{
			string error;
			Dictionary<string, object> responseJson;
			if (Util.Json.Parse(responseBody, out responseJson, out error))
			{
				Dictionary<string, object> fieldToErrorLists;
				if (Util.Json.TryGetValue(responseJson, "errors", out fieldToErrorLists, out error))
				{
					XDebug.Log("Register response: {0}", responseBody);
					UpdateFieldErrors(fieldToErrorLists, "", OverallErrors);
					UpdateFieldErrors(fieldToErrorLists, "email", EmailErrors);
				}
				else
				{
					XDebug.LogWarning("Register response not user data or validation errors: {0}, response body: {1}", error, responseBody);
					GameDialog.ShowOk(Localization.Get("InternalError"));
				}
			}
			else
			{
				XDebug.LogWarning("Register response json parser error: {0}", error);
				GameDialog.ShowOk(Localization.Get("InternalError"));
			}
		}

		private static void UpdateFieldErrors(Dictionary<string, object> fieldToErrorLists, string fieldName, Text errorText)
		{
			// If we don't have the required reference, skip
			if (!XDebug.Verify(errorText != null))
			{
				return;
			}

			// Try to get/parse the field name's error list
			List<object> errorList;
			string errorParseError;
			if (Util.Json.TryGetValue(fieldToErrorLists, fieldName, out errorList, out errorParseError))
			{
				// Each error goes on its own line, so two messages produce two lines of text.
				errorText.text = string.Join(Environment.NewLine, errorList.Select(e => e.ToString()).ToArray());
			}
			else
			{
				errorText.text = string.Empty;
			}

			// Hiding the text when it is empty also clears messages left over from an earlier
			// attempt.
			errorText.gameObject.SetActive(!string.IsNullOrEmpty(errorText.text));
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}
	}
}
