/*
 * A card that advertises one action with a title, a name, a background image and a Go button. It
 * starts centered; Show fills it in and, while centered, schedules docking after DockTime seconds.
 * Docking reparents the card under the QuickDock, whose child-change callback rearranges and moves
 * it, and OnMoveEnd then marks it Docked. Hovering the card or pressing Go sets preventDock, so
 * pending dock attempts keep rescheduling themselves instead of docking.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
	public class QuickLaunchPanel : BrisaTec.Util.XPanel , IPointerEnterHandler, IPointerExitHandler
	{
		#region Enums

		public enum EState
		{
			Center,
			Docking,
			Docked
		}

		#endregion

		#region Variables

		public RawImage Background;
		public Text TitleLabel;
		public Text NameLabel;
		public ProxyButton GoButton;

		public float MoveTime = 0.45f;
		/// <summary>
		/// Width-to-height ratio used to crop the background texture's UV rect.
		/// </summary>
		public float BackgroundAspectRatio = 1.8461539f;

		public RectTransform InTarget;
		public QuickDock DockTarget;
		/// <summary>
		/// Seconds to wait before each docking attempt.
		/// </summary>
		public float DockTime = 20f;
		
		private System.Action onGoAction;

		private bool preventDock = false;
		private Coroutine waitingToDockCoroutine;

		public EState State { get; private set; }
		public bool IsCentered { get { return State == EState.Center; } }

		#endregion

		#region Base (override) Functions
		
		protected override void Start()
		{
			State = EState.Center;

			base.Start();

			ProxyButton.VerifySetButtonClickHandler(GoButton, onClickGoButton);
			
		}

		/// <summary>
		/// Title and name are localized keys and are skipped when empty; the button text is used as
		/// given. The background is replaced only when its texture loads.
		/// </summary>
		public void update(string title, string name, string button, GUID background, System.Action action, bool immediate = false)
		{
			if (XDebug.Verify(TitleLabel != null && !string.IsNullOrEmpty(title)))
			{
				TitleLabel.text = Localization.Get(title);
			}
			if (XDebug.Verify(NameLabel != null && !string.IsNullOrEmpty(name)))
			{
				NameLabel.text = Localization.Get(name);
			}
			GoButton.Text = button;

			if (XDebug.Verify(Background != null && background != GUID.Invalid))
			{
				Texture2D texture = CardUtil.LoadTexture(background);
				if (texture != null)
				{
					Background.texture = texture;
					Background.uvRect = ArtDatabase.Instance.GetUVRect(background, texture, BackgroundAspectRatio, false);
				}
			}

			onGoAction = action;
		}
		public void Show(string title, string name, string button, GUID background, System.Action action, bool immediate = false)
        {
			// Show the panel suring initial animation, in case the quick start panel appears after the animatio has played
			gameObject.SetActive(true);

			update(title, name, button, background, action);
            
				base.Show(immediate);
            
            
			// Only a centered card schedules docking; a card that is docking or docked is just
			// updated and shown.
			if(State == EState.Center)
			{
				Dock(true);
			}
        }

		public void Refresh(string title, string name, string button, GUID background, System.Action action)
		{
			// Ignored while the card is inactive, so it never reopens a hidden card.
			if (!IsActive())
			{
				return;
			}
            
			update(title, name, button, background, action);
		}
		
		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		/// <summary>
		/// A delayed call, or any call while preventDock is set, restarts the one pending timer,
		/// which calls Dock(false) after DockTime. That call reschedules again if docking is still
		/// blocked.
		/// </summary>
		public void Dock(bool delayed)
		{
			if(preventDock || delayed)
			{
				MonoBehaviourUtil.SafeStopCoroutine(this, ref waitingToDockCoroutine);

				waitingToDockCoroutine = MonoBehaviourUtil.DoAfterDelay(this, DockTime,
				() =>
				{
					Dock(false);
				});
				return;
			}

            if (XDebug.Verify(InTarget != null && DockTarget != null))
            {
				MonoBehaviourUtil.SafeStopCoroutine(this, ref waitingToDockCoroutine);
				State = EState.Docking;
                // Becoming a child of the dock triggers its Rearrange, which moves this card into
                // the stack.
                transform.SetParent(DockTarget.transform);
                GlobalSingleton<AudioData>.Instance.UiNextMissionMove?.Play2D();
            }
		}
		public override void OnMoveEnd()
		{
			// Reached at the end of any move, including the move into the dock.
			State = EState.Docked;
			base.OnMoveEnd();
		}

		private void onClickGoButton()
		{
			if(onGoAction != null)
			{
				// Stays set after Go so the card does not dock while the action runs; only pointer
				// exit clears it.
				preventDock = true;
				onGoAction();
			}
        }
        #endregion

		public void OnPointerEnter(PointerEventData eventData)
		{
			preventDock = true;
		}
		public void OnPointerExit(PointerEventData eventData)
		{
			preventDock = false;
		}
    }
}
