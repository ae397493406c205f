/*
 * Drives one card in the pack-opening view, which is pooled and reused. The pool calls Reset and
 * then Initialize. Both route through the Animator and, when the Animator is not initialized or
 * the object is inactive, are deferred through pendingReset and pendingInitialize, so the rarity
 * flags are applied only after the parameters are cleared. Reveal, Hide and ThreatenReveal set
 * Animator bools and play or stop sounds. Reveal, OnRevealed and the pointer handlers report to
 * the PackOpenAltar set in Initialize.
 */
namespace BrisaTec.Ccg
{
	using System;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using BrisaTec.Util;
	using Caldavo;
	using MSound = Caldavo.MSound;
	using EasingCurve = Caldavo.MUtil.EasingCurve;
	using StopMode = Caldavo.MUtil.StopMode;

	public class PackOpenCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
						  IPointerClickHandler
	{
		#region Statics
		/// <summary>
		/// Parameter and state names are hashed once and shared by all instances, so each Animator
		/// call avoids a string lookup.
		/// </summary>
		private static readonly int animatorStateIdle = Animator.StringToHash("Idle");

		private static readonly int animatorParamReveal = Animator.StringToHash("Reveal");
		private static readonly int animatorParamRotateClockwise = Animator.StringToHash("RotateClockwise");
		private static readonly int animatorParamThreatenReveal = Animator.StringToHash("ThreatenReveal");

		private static readonly int animatorParamCommon = Animator.StringToHash("Common");
		private static readonly int animatorParamUncommon = Animator.StringToHash("Uncommon");
		private static readonly int animatorParamRare = Animator.StringToHash("Rare");
		private static readonly int animatorParamEpic = Animator.StringToHash("Epic");

		private static readonly int animatorParamHide = Animator.StringToHash("Hide");
		private static readonly int animatorParamAnimatingOutOfPack = Animator.StringToHash("AnimatingOutOfPack");
		private static readonly int animatorParamHideEffects = Animator.StringToHash("HideEffects");

		private static readonly int animatorParamHoverCycleOffset = Animator.StringToHash("HoverCycleOffset");
		private static readonly int animatorParamHoverCycleSpeed = Animator.StringToHash("HoverCycleSpeed");
		#endregion

		public Animator Animator;
		public Transform CardRootMotion;
		public Transform CardDisplayTarget;
		public Transform CardParent;

		/// <summary>
		/// Set by Initialize and cleared by Reset; while it is null the pointer handlers do
		/// nothing, and Reveal and OnRevealed fail their Verify check and skip the callback.
		/// </summary>
		private PackOpenAltar altar;

		// Creation
		private bool pendingReset;
		/// <summary>
		/// Set when Initialize arrives during a pending reset, so the rarity flags are applied
		/// after resetAnimator clears them and not before.
		/// </summary>
		private bool pendingInitialize;

		// State
		public EditorCard EditorCard { get; set; }
		public bool IsAnimatingOutOfPack => this.Animator.GetBool(animatorParamAnimatingOutOfPack);
		public bool IsRevealing { get; set; }
		public bool IsRevealed { get; set; }

		public void SetActive(bool active) => this.gameObject.SetActive(active);
		/// <summary>
		/// Performs a reset that was deferred because the object was inactive when Reset or Hide
		/// ran.
		/// </summary>
		private void OnEnable()
		{
			if(this.pendingReset)
			{
				this.resetAnimator();
				this.pendingReset = false;
			}
		}

		/// <summary>
		/// Called when the card is "Recycled" or "allocated" from the pool.
		/// </summary>
		public void Reset()
		{
			this.altar = null;
			this.EditorCard = null;
			this.IsRevealed = false;
			this.IsRevealing = false;

			// Three cases: ready and active resets now; active but uninitialized schedules the
			// reset for the next frame; inactive waits for OnEnable.
			if(this.Animator.isInitialized && this.gameObject.activeInHierarchy)
				this.resetAnimator();
			else if(!this.Animator.isInitialized && this.gameObject.activeInHierarchy)
			{
				this.pendingReset = true;
				this.DoNextFrame(() =>
				{
					this.resetAnimator();
					this.pendingReset = false;
				});
			}
			else
				this.pendingReset = true;
		}
		/// <summary>
		/// Clears every bool parameter before forcing the Idle state, so a recycled card keeps no
		/// rarity, reveal or hide flags from its previous use.
		/// </summary>
		private void resetAnimator()
		{
			this.Animator.SetBool(animatorParamCommon, false);
			this.Animator.SetBool(animatorParamUncommon, false);
			this.Animator.SetBool(animatorParamRare, false);
			this.Animator.SetBool(animatorParamEpic, false);
			this.Animator.SetBool(animatorParamThreatenReveal, false);
			this.Animator.SetBool(animatorParamReveal, false);
			this.Animator.SetBool(animatorParamRotateClockwise, false);
			this.Animator.SetBool(animatorParamHide, false);
			this.Animator.SetBool(animatorParamAnimatingOutOfPack, false);
			this.Animator.SetBool(animatorParamHideEffects, false);
			// Random.value lies in [0,1], so the offset lies in [0,1] and the speed in [0.5,1.0];
			// for example, a value of 0.4 gives a speed of 0.7.
			this.Animator.SetFloat(animatorParamHoverCycleOffset, UnityEngine.Random.value);                  // Stagger hover cycle
			this.Animator.SetFloat(animatorParamHoverCycleSpeed, 0.5f + UnityEngine.Random.value * 0.5f);  // Stagger hover speed
			this.Animator.Play(animatorStateIdle);

			// Runs the Initialize that arrived while this reset was pending, after the clears
			// above so that its rarity bool survives.
			if(this.pendingInitialize)
			{
				this.InitializeInternal();
				this.pendingInitialize = false;
			}
		}

		/// <summary>
		/// Called after <code>Reset</code> after being "allocated" from the pool.
		/// </summary>
		public void Initialize(PackOpenAltar altar, EditorCard editorCard)
		{
			this.altar = altar;
			this.EditorCard = editorCard;

			// While a reset is pending, applying the rarity now would be undone by resetAnimator,
			// so it is queued.
			if(this.pendingReset)
				this.pendingInitialize = true;
			else
				this.InitializeInternal();
		}
		private void InitializeInternal()
		{
			// A card without a valid setupAsGuid, or a rarity outside the four listed, leaves all
			// rarity bools false.
			if(this.EditorCard != null && this.EditorCard.setupAsGuid.IsValid)
			{
				switch(this.EditorCard.CardData.rarity)
				{
					case CardRarity.Common: this.Animator.SetBool(animatorParamCommon, true); break;
					case CardRarity.Uncommon: this.Animator.SetBool(animatorParamUncommon, true); break;
					case CardRarity.Rare: this.Animator.SetBool(animatorParamRare, true); break;
					case CardRarity.Epic: this.Animator.SetBool(animatorParamEpic, true); break;
				}
			}
		}

		public void SetIsAnimatingOutOfPack(bool isAnimatingOutOfPack)
		{
			this.Animator.SetBool(animatorParamAnimatingOutOfPack, isAnimatingOutOfPack);
		}
		public void SetHideEffects(bool hideEffects)
		{
			this.Animator.SetBool(animatorParamHideEffects, hideEffects);
		}

		public void OnAnimatedOutOfPack()
		{
			this.SetIsAnimatingOutOfPack(false);
		}

		/// <summary>
		/// Starts or stops the threaten-reveal loop sound together with the Animator flag, so the
		/// sound follows the flag.
		/// </summary>
		public void ThreatenReveal(bool threaten)
		{
			this.Animator.SetBool(animatorParamThreatenReveal, threaten);
			if(threaten)
			{
				GlobalSingleton<AudioData>.Instance.PackOpeningCardThreatenRevealLoop?
					.Play2D(0f, -1f, 1.00f, 0f);
			}
			else
			{
				GlobalSingleton<AudioData>.Instance.PackOpeningCardThreatenRevealLoop?
					.Stop(StopMode.all);
			}
		}

		/// <summary>
		/// Stops any threaten loop first, plays a flip sound chosen by rarity (Epic uses the Mythic
		/// clip, other rarities play none), then starts the reveal animation in the chosen
		/// direction.
		/// </summary>
		public void Reveal(bool clockwise = true)
		{
			this.ThreatenReveal(false);

			var audio = GlobalSingleton<AudioData>.Instance;
			var sound = (this.EditorCard.Rarity == CardRarity.Common)   ? audio.PackOpeningCardFlipCommon :
						(this.EditorCard.Rarity == CardRarity.Uncommon) ? audio.PackOpeningCardFlipUncommon :
						(this.EditorCard.Rarity == CardRarity.Rare)     ? audio.PackOpeningCardFlipRare :
						(this.EditorCard.Rarity == CardRarity.Epic)     ? audio.PackOpeningCardFlipMythic :
																		  null;
			sound?.Play2D(0f, -1f, 1.00f, 0f);

			this.Animator.SetBool(animatorParamRotateClockwise, clockwise);
			this.Animator.SetBool(animatorParamReveal, true);

			this.IsRevealing = true;

			if(XDebug.Verify(this.altar != null))
				this.altar.OnRevealing(this);
		}
		/// <summary>
		/// Ends the revealing state that Reveal began and passes the card back to the altar.
		/// </summary>
		public void OnRevealed()
		{
			this.IsRevealed = true;
			this.IsRevealing = false;

			if(XDebug.Verify(this.altar != null))
				this.altar.OnRevealed(this);
		}

		/// <summary>
		/// When the Animator cannot take parameters, it marks a pending reset instead, so the card
		/// returns to Idle the next time it is enabled.
		/// </summary>
		public void Hide()
		{
			if(this.Animator.isInitialized && this.gameObject.activeInHierarchy)
			{
				this.Animator.SetBool(animatorParamReveal, false);
				this.Animator.SetBool(animatorParamHide, true);
			}
			else
			{
				this.pendingReset = true;
			}
		}

		/// <summary>
		/// All four pointer handlers forward the event and this card to the altar, and ignore it
		/// while no altar is set.
		/// </summary>
		public void OnPointerEnter(PointerEventData data)
		{
			if(this.altar != null)
				this.altar.OnPackOpenCardPointerEnter(data, this);
		}
		public void OnPointerExit(PointerEventData data)
		{
			if(this.altar != null)
				this.altar.OnPackOpenCardPointerExit(data, this);
		}
		public void OnPointerDown(PointerEventData data)
		{
			if(this.altar != null)
				this.altar.OnPackOpenCardPointerDown(data, this);
		}
		public void OnPointerClick(PointerEventData data)
		{
			if(this.altar != null)
				this.altar.OnPackOpenCardPointerClick(data, this);
		}
	}
}
