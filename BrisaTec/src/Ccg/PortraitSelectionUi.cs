/*
 * Lets the player pick a profile portrait from a scrolling list and sends the choice to the client
 * controller. Show resets interactivity, wires the scroll view and OK button once through init,
 * then rebuilds the slugs before the base panel shows. Moving through the list calls
 * onCurrentScrollChanged, which enables OK only for an unlocked portrait that differs from the
 * current one. ClickOk requests the profile change; the reply starts delayedHidePanel, which waits
 * briefly and then pops the panel from the main menu. Hide cancels any pending delayed pop so a
 * stale reply cannot pop the panel later.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
	public class PortraitSelectionUi : BrisaTec.Util.XBandPanel<PortraitSelectionUi>
	{
	#region Variables (non static)

		public PortraitSlug PortraitSlugPrefab;
		public PortraitScrollView PortraitScrollView;
		public ProxyButton OKButton;

		public MObject SelectSound;
		
	#endregion

	#region Variables (private)
		
		private bool initialized = false;
		/// <summary>
		/// Handed to PortraitScrollView.Init; initSlugs and ClickOk read it using the scroll view's
		/// indices.
		/// </summary>
		private List<PortraitSlug> portraitSlugs = new List<PortraitSlug>();

		/// <summary>
		/// Held so Hide can stop a pending pop started by the profile-change reply.
		/// </summary>
		private Coroutine delayedHidePanelCoroutine;

		#endregion

	#region Monobehaviour Functions

		#endregion

	#region Base (override) Functions

		private void init()
		{
			
			
			if (!initialized)
			{
				
				
				if (XDebug.Verify(PortraitScrollView != null))
				{
					// Scrolling only moves the current index; the chosen portrait changes only
					// through ClickOk.
					PortraitScrollView.AutoSelectOnScroll = false;
					PortraitScrollView.OnCurrentChanged += onCurrentScrollChanged;
					PortraitScrollView.Init(portraitSlugs);
				}


				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);

				
				initialized = true;
			}
		}
		
		public override void Show(bool immediate = false, object param = null)
		{
			EnableOffscreenMove = false;
			PortraitScrollView.Interactable = true;
			Interactable = true;
			
			init();
			
			
			initSlugs();
			
			
			
			
			
			
			
			
			base.Show(immediate, param);
		}
	
		public override void Hide(bool immediate = false)
		{
			// Stopped first so a reply that arrives after closing cannot pop the panel again.
			BrisaTec.Util.MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHidePanelCoroutine);
			
			PortraitScrollView.Interactable = false;
			
			// Plays the scroll view's own hide animation only on an animated hide of a visible
			// panel, timed to the XPanelFade duration if present, otherwise MoveTime.
			if (!immediate && !PanelHidden)
			{
				float fadeTime = MoveTime;
				BrisaTec.Util.XPanelFade fade = GetComponent<BrisaTec.Util.XPanelFade>();
				if (fade != null)
				{
					fadeTime = fade.FadeTime;
				}
				PortraitScrollView.DoHideAnimation(fadeTime, null);
			}
			
			base.Hide(immediate);
		}
		
		
		
		
		
		
		
		private void popPanel()
		{
			if (BrisaTec.Util.SceneSingleton<MainMenu2>.IsInstantiated)
			{
				MainMenu2.Instance.PopPanel(EPanel.PortraitSelect, true, false);
			}
		}


		/// <summary>
		/// Builds the list in two passes over the same portrait data, with GUIDs deduplicated
		/// across both. Pass one adds unlocked portraits, hidden or not; pass two adds the
		/// remaining (locked) ones unless hidden. Example: A unlocked, B locked and hidden, C
		/// locked gives A then C.
		/// </summary>
		private void initSlugs()
		{
			if (!XDebug.Verify(PortraitScrollView != null))
			{
				return;
			}

			PortraitScrollView.Clear();

			GUID currentPortrait = GlobalSingleton<ClientController>.Instance.Portrait;


			HashSet<GUID> added = new HashSet<GUID>();
			foreach (PlayerPortraitData playerPortraitData in MTSingleton<WorldDatabase>.Instance.GetPlayerPortraits())
			{

				if (!added.Contains(playerPortraitData.Portrait) &&
					BrisaTec.Util.GlobalSingleton<ClientController>.Instance.PlayerData.UnlockedPlayerPortraits.Contains(playerPortraitData.Portrait))
				{
					added.Add(playerPortraitData.Portrait);

					PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);
					if (XDebug.Verify(slug != null))
					{
						slug.Init(this, playerPortraitData.Portrait, true);
						// Marks the slug the player currently uses; locked slugs never match
						// because pass two skips this step.
						slug.Selected = slug.Art == currentPortrait;
					}
				}

			}
			// now adding locked portraits
			foreach (PlayerPortraitData playerPortraitData in MTSingleton<WorldDatabase>.Instance.GetPlayerPortraits())
			{

				if (!added.Contains(playerPortraitData.Portrait) && !playerPortraitData.Hidden)
				{
					added.Add(playerPortraitData.Portrait);
					PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);

					if (XDebug.Verify(slug != null))
					{
						slug.Init(this, playerPortraitData.Portrait, false);
					}
				}
			}

			PortraitScrollView.Show(true);
			// Scrolls to the current portrait if it is in the list; otherwise the scroll view
			// keeps its default position.
			int currentIndex = portraitSlugs.FindIndex(ii => ii.Art == currentPortrait);

			if (currentIndex >= 0)
			{
				PortraitScrollView.Select(currentIndex, false);
			}
		}


		private void onCurrentScrollChanged()
		{
			PortraitSlug slug = PortraitScrollView.CurrentSlug;
			// A missing slug counts as locked, and the short-circuit keeps slug.Art from being
			// read when it is null.
			bool locked = slug != null ? slug.IsLocked : true;
			if (XDebug.Verify(OKButton != null))
			{
				OKButton.Instance.Interactable = !locked && slug.Art != GlobalSingleton<ClientController>.Instance.Portrait;
			}
		}

		private IEnumerator delayedHidePanel(SetPlayerProfileDataMessage message)
		{
			if (!XDebug.Verify(message != null))
			{
				// On a missing message the panel is re-enabled after one frame, and the wait and
				// pop below still follow.
				Interactable = true;
				yield return null;
			}

			yield return new WaitForSeconds(.5f);

			Interactable = true;
			popPanel();
		}


		

		private void ClickOk()
		{
			if (XDebug.Verify(PortraitScrollView != null))
			{
				int index = PortraitScrollView.Current;
				if (XDebug.Verify(index >= 0 && index < portraitSlugs.Count))
				{
					GUID portrait = portraitSlugs[index].Art;
					// Moves the selected marker to the chosen portrait before the server answers.
					foreach (PortraitSlug slug in portraitSlugs)
					{
						slug.Selected = slug.Art == portrait;
					}

					if (SelectSound != null)
					{
						SelectSound.Play2D();
					}

					if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ChangePlayerProfile(portrait, (untypedMessage) =>
					{
						BrisaTec.Util.MonoBehaviourUtil.SafeStartCoroutine(this, ref delayedHidePanelCoroutine, 
							delayedHidePanel(untypedMessage as SetPlayerProfileDataMessage));
			}))
					{
						// Input stays disabled only when the request was sent; delayedHidePanel
						// re-enables it after the reply.
						Interactable = false;
					}
				}
			}
		}
		#endregion
	}

}
