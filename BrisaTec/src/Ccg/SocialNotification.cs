using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Shows a notification for a social event.
	/// </summary>
	public class SocialNotification : XPanel
	{
		#region Public Attributes

		/// <summary>
		/// The text component.
		/// </summary>
		public Text Text;

		/// <summary>
		/// The icon image.
		/// </summary>
		public Image Icon;

		/// <summary>
		/// The glow image.
		/// </summary>
		public GameObject Glow;

		/// <summary>
		/// Time after resuming notifications to start fading again.
		/// </summary>
		public float SuspendFadeTime;

		/// <summary>
		/// The button component.
		/// </summary>
		public XButton Button;

		#endregion

		#region Private Properties

		/// <summary>
		/// Get the canvas.
		/// </summary>
		private Canvas Canvas { get; set; }

		#endregion

		#region Unity Messages

		/// <summary>
		/// Called on object awake.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();

			// Cached once; later code in this class never looks it up again.
			Canvas = GetComponentInParent<Canvas>();

			// Start fully transparent and unclickable so nothing shows before a notification is
			// queued.
			Fade(0f, 0f);
			Interactable = false;
		}

		/// <summary>
		/// Called on destroying object.
		/// </summary>
		protected override void OnDestroy()
		{
			// If the notification is being destroyed before the ClientSocialManager, let the singleton know.
			if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
				GlobalSingleton<ClientSocialManager>.Instance.UnregisterPopup(this);

			base.OnDestroy();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Initialize this notification lazily.
		/// Call on panel start.
		/// </summary>
		public void Initialize()
		{
			// Lazily activate game object as notification update becomes relevant.
			transform.gameObject.SetActive(true);

			// Register with client social manager.
			GlobalSingleton<ClientSocialManager>.Instance.RegisterPopup(this);
			registered = true;

			// Hide notifications until they're added by the social manager.
			Hide(true);
		}

		/// <summary>
		/// Handle notification cycling.
		/// </summary>
		protected void Update()
		{
			// Nothing can be registered or queued until the social manager exists, so the frame is
			// skipped.
			if (!GlobalSingleton<ClientSocialManager>.IsInstantiated)
				return;

			// If the object was activated after the social manager was instantiated, register as notification.
			if (!registered)
			{
				// Covers an object activated after the manager was created, which never went
				// through Initialize.
				GlobalSingleton<ClientSocialManager>.Instance.RegisterPopup(this);
				registered = true;

				// Hide notification if there are not added notifications on register.
				if (nodes.Count == 0)
					Hide(true);
			}

			if (!XDebug.Verify(Text != null))
				return;

			// Hide notification when none are available.
			if (nodes.Count == 0)
			{
				Hide();
				return;
			}

			// Cycle through notification nodes.
			if (curTime > 0f)
			{
				// While suspended, the current node's timer is frozen; the panel fades out over
				// SuspendFadeTime unless a fade is already running.
				if (suspendTime > 0f)
				{
					if (!GetComponent<XPanelFade>().enabled)
						Hide(SuspendFadeTime);

					return;
				}

				// Show the next notification (if any).
				var fade = GetComponent<XPanelFade>();
				// Only re-show once a previous fade has fully finished at zero alpha, so a running
				// fade is not interrupted.
				if (Alpha.Approximately(0f) && !fade.enabled)
					Show();

				// Advance to next node if enough time has passed.
				var elapsedTime = Time.time - curTime;
				// A node stays up until MaxTime, but may leave early at MinTime when another node
				// is waiting. For example, a follow node (1.5s, 2.5s) lasts 2.5s alone but only
				// 1.5s with a queue behind it.
				if (elapsedTime < nodes[0].MaxTime && !(nodes.Count > 1 && elapsedTime >= nodes[0].MinTime))
					return;

				// Pop expired notification node.
				nodes.RemoveAt(0);
				// Zero marks "no node on screen", so the code below starts the next node on this
				// same frame.
				curTime = 0f;

				// No nodes remaining.
				if (nodes.Count == 0)
					return;
			}

			// Set current time to now.
			curTime = Time.time;

			// Update notification UI.
			var node = nodes[0];
			// Reached only when curTime was zero, meaning a new head node must be shown.
			updateNode(node);

			// Restart notification cycle when not suspended.
			if (suspendTime <= 0f)
			{
				// Hiding immediately before showing restarts the fade-in for every new node.
				Hide(true);
				Show();
			}
		}

		/// <summary>
		/// Update the notification with the specified node.
		/// </summary>
		/// <param name="node">
		/// Notification details.
		/// </param>
		private void updateNode(Node node)
		{
			// Update icon image.
			if (XDebug.Verify(Icon != null))
			{
				// Hide icon image when none is specified.
				if (node.Icon == null)
					Icon.gameObject.SetActive(false);
				else
				{
					Icon.gameObject.SetActive(true);
					Icon.sprite = node.Icon;
				}
			}

			// Set notification text.
			if (XDebug.Verify(Text != null))
				Text.text = node.Text;

			if (XDebug.Verify(Glow != null))
				Glow.SetGameObjectActive(node.ShowGlow);

			// Set notification on-click action.
			if (XDebug.Verify(Button != null))
			{
				if (node.OnClick != null)
				{
					Interactable = true;
					Button.SetClickAction(() =>
					{
						var onClick = node.OnClick;
						if (onClick != null)
							onClick();
					});
				}
				else
					Interactable = false;
			}
		}

		/// <summary>
		/// Suspends or resumes the notification.
		/// </summary>
		/// <param name="suspend">
		/// Whether to suspend the notification or resume it.
		/// </param>
		public void Suspend(bool suspend)
		{
			if (suspend)
				suspendTime = Time.time;
			else
			{
				// Resuming restarts the current node's full display time; the time spent suspended
				// is not subtracted.
				if (curTime > 0f)
					curTime = Time.time;
				suspendTime = 0f;
			}
		}

		/// <summary>
		/// Adds a notification.
		/// </summary>
		/// <param name="notification">
		/// Cloud social event notification.</param>
		/// <param name="time">
		/// Time.</param>
		/// <param name="customText">
		/// Custom text.</param>
		/// <param name="onClick">
		/// Click action.</param>
		public void AddNotification(SocialNotify_FeCl notification, DateTime time, string customText, Action onClick = null)
		{
			switch (notification.Type)
			{
			case SocialNotify.Follow:
				{
					// The two numbers are the minimum and maximum display seconds; the final flag
					// shows the glow.
					addNotification(notification.Token, SocialNotify.Follow, null, "SocialNotify_Following", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.Unfollow:
				{
					addNotification(notification.Token, SocialNotify.Unfollow, null, "SocialNotify_Unfollowing", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.FollowedBy:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.FollowedBy, null, "SocialNotify_FollowedBy", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.Block:
				{
					addNotification(notification.Token, SocialNotify.Block, null, "SocialNotify_Blocking", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.Unblock:
				{
					addNotification(notification.Token, SocialNotify.Unblock, null, "SocialNotify_Unblocking", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.Favorite:
				{
					addNotification(notification.Token, SocialNotify.Favorite, null, "SocialNotify_Favoriting", notification.Other, 0.3f, 2f, false);
				}
				break;
			case SocialNotify.Unfavorite:
				{
					addNotification(notification.Token, SocialNotify.Unfavorite, null, "SocialNotify_Unfavoriting", notification.Other, 0.3f, 2f, false);
				}
				break;
			case SocialNotify.Login:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.Login, null, "SocialNotify_Login", notification.Other, 1f, 2.5f, false);
				}
				break;
			case SocialNotify.Logout:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.Logout, null, "SocialNotify_Logout", notification.Other, 1f, 2.5f, false);
				}
				break;
			case SocialNotify.EnterGame:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					// Match notices need the friend's match type, which only ClientSocialFriend
					// carries; other relation types are rejected.
					var csf = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csf != null))
						return;

					// Yields a key such as "SocialNotify_EnterGameRanked"; None or an unknown
					// match type returns null and the notice is dropped.
					var formatStr = GetMatchTypeFormatString("SocialNotify_EnterGame", csf.MatchType);
					if (!XDebug.Verify(formatStr != null))
						return;

					addNotification(notification.Token, SocialNotify.EnterGame, null, formatStr, csf, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.ExitGame:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					var csf = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csf != null))
						return;

					addNotification(notification.Token, SocialNotify.ExitGame, null, "SocialNotify_ExitGame", csf, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.SpectatorEnter:
				{
					addNotification(notification.Token, SocialNotify.SpectatorEnter, null, "SocialNotify_SpectatorEnter", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.SpectatorLeave:
				{
					addNotification(notification.Token, SocialNotify.SpectatorLeave, null, "SocialNotify_SpectatorLeave", notification.Other, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.Challenge1v1:
				{
					addNotification(notification.Token, SocialNotify.Challenge1v1, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge1v1", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.Challenge2v2:
				{
					addNotification(notification.Token, SocialNotify.Challenge2v2, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.Challenge2v2Ally:
				{
					addNotification(notification.Token, SocialNotify.Challenge2v2Ally, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2Ally", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.Challenged1v1By:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.Challenged1v1By, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged1v1By", notification.Other, 2.5f, 3.5f, true);
				}
				break;
			case SocialNotify.Challenged2v2By:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.Challenged2v2By, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2By", notification.Other, 2.5f, 3.5f, true);
				}
				break;
			case SocialNotify.Challenged2v2AllyBy:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.Challenged2v2AllyBy, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2AllyBy", notification.Other, 2.5f, 3.5f, true);
				}
				break;
			case SocialNotify.CancelChallenge:
				{
					addNotification(notification.Token, SocialNotify.CancelChallenge, null, "SocialNotify_CancelChallenge", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.CancelChallengeBy:
				{
					// Ignore social notification if the related account is ignored.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
						break;

					addNotification(notification.Token, SocialNotify.CancelChallengeBy, null, "SocialNotify_CancelChallengeBy", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.DeclineChallengeBy:
				{
					addNotification(notification.Token, SocialNotify.DeclineChallengeBy, null, "SocialNotify_DeclineChallengeBy", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.AcceptChallengeBy:
				{
					addNotification(notification.Token, SocialNotify.AcceptChallengeBy, null, "SocialNotify_AcceptChallengeBy", notification.Other, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.ChallengePending:
				{
					// Only these text-only calls pass customText through unlocalized, and a null
					// text is queued as it is.
					addNotification(notification.Token, SocialNotify.ChallengePending, customText, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.MatchInQueue:
				{
					addNotification(notification.Token, SocialNotify.MatchInQueue, customText, 1.5f, 2.5f, false);
				}
				break;
			case SocialNotify.MatchOnDeck:
				{
					addNotification(notification.Token, SocialNotify.MatchOnDeck, customText, 1.5f, 2.5f, true);
				}
				break;
			case SocialNotify.NotificationBroadcast:
				{
					if (customText == null)
						break;

					var wordCount = customText.Split().Length;
					// At 200 words per minute, each word adds 0.3s on top of 5s. For example, 10
					// words gives 8s minimum and 9.6s maximum; 17 or more words cap at 10s and
					// 12s.
					var minTime = XMath.Min(5f + wordCount / (200f / 60f), 10f); // Min reading time is 5s, plus reading at 200 words per minute, up to 10s
					var maxTime = XMath.Min(minTime * 1.2f, 15f); // 15s max
					addNotification(notification.Token, SocialNotify.NotificationBroadcast, customText, minTime, maxTime, true);
				}
				break;
			case SocialNotify.BeginChallenge:
				{
					// These notifications do not have associated dialogs, so they do not need to be updated.
				}
				break;
			case SocialNotify.BeginChallengeBy:
				{
					// These notifications do not have associated dialogs, so they do not need to be updated.
				}
				break;
			default:
				{
					XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
				}
				break;
			}

			// Runs for every type, including skipped or blocked ones; when no node carries the
			// token, nothing happens.
			SetNotificationClickAction(notification.Token, onClick);
		}

		/// <summary>
		/// Sets an action for clicking on a notification.
		/// </summary>
		/// <param name="ticket">
		/// A notification identifier.
		/// </param>
		/// <param name="clickAction">
		/// An action to sets for the specified notification.
		/// </param>
		public void SetNotificationClickAction(ulong ticket, Action clickAction)
		{
			if (!XDebug.Verify(nodes != null))
				return;

			var index = nodes.FindIndex(entry =>
			{
				return entry.Ticket == ticket;
			});
			// Ticket lookup finds the first match only, so duplicate tickets hide every later node
			// with the same ticket.
			if (index < 0 || index >= nodes.Count)
				return;

			var node = nodes[index];
			node.OnClick = clickAction;
		}

		/// <summary>
		/// Updates a notification.
		/// </summary>
		/// <param name="ticket">
		/// A notification identifier.
		/// </param>
		/// <param name="text">
		/// New text for the notification.
		/// </param>
		/// <param name="onClick">
		/// New click action for the notification.
		/// </param>
		/// <returns>
		/// Whether or not the identifier matched an updatable notification.
		/// </returns>
		public bool UpdateNotification(ulong ticket, string text, Action onClick = null)
		{
			if (!XDebug.Verify(nodes != null))
				return false;

			var index = nodes.FindIndex(entry =>
			{
				return entry.Ticket == ticket;
			});
			if (index < 0 || index >= nodes.Count)
				return false;

			var node = nodes[index];

			node.Text = text;
			node.OnClick = onClick;

			// Only a lone visible node is redrawn at once, with its timer restarted; any other
			// node shows its new text when it reaches the head.
			if (index == 0 && nodes.Count == 1)
			{
				curTime = Time.time;
				updateNode(node);
			}

			return true;
		}

		/// <summary>
		/// Removes a notification.
		/// </summary>
		/// <param name="ticket">
		/// A notification identifier.
		/// </param>
		public void RemoveNotification(ulong ticket)
		{
			if (!XDebug.Verify(nodes != null))
				return;

			var index = nodes.FindIndex(entry =>
			{
				return entry.Ticket == ticket;
			});
			if (index < 0 || index >= nodes.Count)
				return;

			nodes.RemoveAt(index);
			// Removing the head resets the timer so the next Update shows the new head straight
			// away.
			if (index == 0)
				curTime = 0f;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Dropped whenever the format key has no localization, so an unlocalized type silently
		/// never appears.
		/// </summary>
		private void addNotification(ulong ticket, SocialNotify type, Sprite icon, string formatStr, ClientSocialRelation csr, float minTime, float maxTime, bool showGlow)
		{
			// Ignore social notification if its text is not localized.
			if (!Localization.HasKey(formatStr))
				return;

			if (!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
				return;

			var node = new Node();
			node.Ticket = ticket;
			node.Icon = icon;
			node.MinTime = minTime;
			node.MaxTime = maxTime;
			node.Text = Localization.GetFormatted(formatStr, csr.Name);
			node.ShowGlow = showGlow;
			nodes.Add(node);

			gameObject.SetActive(true);
		}

		/// <summary>
		/// This overload sets no ticket, so its nodes keep ticket 0 and can be targeted only by
		/// ticket 0.
		/// </summary>
		private void addNotification(SocialNotify type, string formatStr, ClientSocialFriend csr, float minTime, float maxTime, bool showGlow)
		{
			if (!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
				return;

			var node = new Node();
			node.MinTime = minTime;
			node.MaxTime = maxTime;
			node.Text = Localization.GetFormatted(formatStr, csr.Name);
			node.ShowGlow = showGlow;
			nodes.Add(node);

			gameObject.SetActive(true);
		}

		private void addNotification(ulong ticket, SocialNotify type, string text, float minTime, float maxTime, bool showGlow)
		{
			var node = new Node();
			node.Ticket = ticket;
			node.MinTime = minTime;
			node.MaxTime = maxTime;
			node.Text = text;
			node.ShowGlow = showGlow;
			nodes.Add(node);

			gameObject.SetActive(true);
		}

		/// <summary>
		/// The suffix must match the localization keys; 2HG uses the short form "2HG" rather than
		/// the enum name.
		/// </summary>
		public static string GetMatchTypeFormatString(string prefix, MatchType matchType)
		{
			switch (matchType)
			{
			case MatchType.Demo:       return prefix + "Demo";
			case MatchType.Story:      return prefix + "Story";
			case MatchType.Practice:   return prefix + "Practice";
			case MatchType.Brawl:      return prefix + "Brawl";
			case MatchType.Gauntlet:   return prefix + "Gauntlet";
			case MatchType.Versus:     return prefix + "Versus";
			case MatchType.Ranked:     return prefix + "Ranked";
			case MatchType.Arena:      return prefix + "Arena";
			case MatchType.TwoHG:      return prefix + "2HG";
			case MatchType.Puzzle:     return prefix + "Puzzle";
			case MatchType.Trials:     return prefix + "Trials";
			case MatchType.None:  // fall through
			default: break;
			}

			return null;
		}

		#endregion

		#region Private Attributes

		/// <summary>
		/// A reference type, so changes made through SetNotificationClickAction or
		/// UpdateNotification reach the queued entry itself.
		/// </summary>
		private class Node
		{
			public ulong Ticket;
			public Sprite Icon;
			public string Text;
			public float MinTime;
			public float MaxTime;
			public bool ShowGlow;
			public Action OnClick;
		}

		/// <summary>
		/// A FIFO queue; index 0 is the node on screen.
		/// </summary>
		private List<Node> nodes = new List<Node>();
		/// <summary>
		/// Time.time when the head node was shown; zero means no node is showing.
		/// </summary>
		private float curTime = 0f;
		/// <summary>
		/// Time.time when suspended; zero means not suspended.
		/// </summary>
		private float suspendTime = 0f;
		private bool registered;

		#endregion
	}
}
