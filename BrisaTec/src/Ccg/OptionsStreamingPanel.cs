/*
 * Options tab for linking the player account to the Twitch OAuth provider and for switching stream
 * overlay support. Show requests a link code when none is held or the held one is 30 minutes old
 * or more. It then refreshes the controls and registers for the browser-linked message. The link
 * button opens a website URL carrying that code and is interactable only while logged in, holding
 * a code and not yet linked. Once linked, the stream details group replaces the enable group. The
 * toggle writes straight to TwitchOverlayController.IsStreamingEnabled.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsStreamingPanel : XPanel
	{
		public ProxyToggle EnableStreaming;

		public ProxyButton LinkAccountButton;

		public CanvasGroup EnableStreamingCanvasGroup;

		public CanvasGroup StreamDetailsCanvasGroup;

		private string LinkCode;

		private DateTime LinkCodeTime;

		/// <summary>
		/// True only when the ClientController exists, has player data and lists Twitch among its
		/// linked providers; false otherwise.
		/// </summary>
		private bool isTwitchLinkedOAuthProvider
		{
			get
			{
				if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData && GlobalSingleton<ClientController>.Instance.PlayerData.LinkedOAuthProviders != null)
				{
					return GlobalSingleton<ClientController>.Instance.PlayerData.LinkedOAuthProviders.Contains(OAuthProvider.Twitch);
				}
				return false;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			ProxyButton.VerifySetOpenUrl(LinkAccountButton, getLinkAccountUrl);
			// Stays disabled until a link code arrives and updateEnableLinkButton runs.
			ProxyButton.VerifySetButtonInteractable(LinkAccountButton, false);
			ProxyToggle.VerifySetValueChangedAction(EnableStreaming, onEnableStreamingValueChanged);
		}

		private void updateEnableStreamingToggle()
		{
			if (XDebug.Verify(EnableStreaming != null))
			{
				// Without the overlay controller or player data, the toggle becomes
				// non-interactable and keeps its current value.
				bool canToggleStreaming = GlobalSingleton<TwitchOverlayController>.IsInstantiated && GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData;
				ProxyToggle.VerifySetInteractable(EnableStreaming, canToggleStreaming);
				if (canToggleStreaming)
				{
					EnableStreaming.isOn = GlobalSingleton<TwitchOverlayController>.Instance.IsStreamingEnabled && GlobalSingleton<ClientController>.Instance.IsLoggedIn && isTwitchLinkedOAuthProvider;
				}
			}
		}

		private void updateEnableLinkButton()
		{
			// Both flags need a link code, so with no code the button is disabled and the enable
			// group stays shown, even for a linked account.
			bool canLink = ((LinkCode != null && GlobalSingleton<ClientController>.Instance.HasPlayerData && GlobalSingleton<ClientController>.Instance.IsLoggedIn && !isTwitchLinkedOAuthProvider) ? true : false);
			ProxyButton.VerifySetButtonInteractable(LinkAccountButton, canLink);
			bool showStreamDetails = LinkCode != null && GlobalSingleton<ClientController>.Instance.HasPlayerData && GlobalSingleton<ClientController>.Instance.IsLoggedIn && isTwitchLinkedOAuthProvider;
			if (XDebug.Verify(EnableStreamingCanvasGroup != null))
			{
				EnableStreamingCanvasGroup.gameObject.SetActive(!showStreamDetails);
			}
			if (XDebug.Verify(StreamDetailsCanvasGroup != null))
			{
				StreamDetailsCanvasGroup.gameObject.SetActive(showStreamDetails);
			}
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			tryGetLinkCode();
			updateEnableLinkButton();
			updateEnableStreamingToggle();
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onOAuthProviderBrowserLinked);
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		private void tryGetLinkCode()
		{
			// A code fetched 29 minutes ago is reused; at 30 minutes or more a new request is
			// sent.
			if (LinkCode == null || DateTime.UtcNow >= LinkCodeTime + TimeSpan.FromMinutes(30.0))
			{
				GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(onLinkOAuthBrowserLinkCodeReceived);
			}
		}

		private void onLinkOAuthBrowserLinkCodeReceived(XResult<string> linkCode)
		{
			if (linkCode.Success)
			{
				LinkCode = linkCode.Result;
				LinkCodeTime = DateTime.UtcNow;
			}
			else
			{
				// A failed request clears the code, which disables the link button and hides the
				// details group.
				LinkCode = null;
				LinkCodeTime = DateTime.MinValue;
			}
			updateEnableLinkButton();
		}

		private string getLinkAccountUrl()
		{
			string baseUrl = HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl("/Account/Twitch?"));
			StringBuilder stringBuilder = new StringBuilder();
			HttpUtil.AppendUrlKeyValue(stringBuilder, "LinkCode", LinkCode);
			// The query string is built from LinkCode when the URL is requested and is appended
			// after the "?" in the base path.
			return baseUrl + stringBuilder;
		}

		private void onOAuthProviderBrowserLinked(NetMessage untypedMessage)
		{
			if (untypedMessage is LinkOAuthProviderBrowserLinked_FeCl)
			{
				// Linking finished in the browser, so both controls are recomputed to reflect the
				// new provider.
				updateEnableLinkButton();
				updateEnableStreamingToggle();
			}
			else
			{
				XDebug.LogWarning("Unhandled message: {0}", untypedMessage);
			}
		}

		private void onEnableStreamingValueChanged(bool isOn)
		{
			GlobalSingleton<TwitchOverlayController>.Instance.IsStreamingEnabled = isOn;
		}
	}
}
