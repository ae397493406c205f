/*
 * Drives one gem of a mana bar through its animated display states. `Init` resets the gem to
 * blank. After that, each `Set` call records the new mana type and `GemState` and uses the
 * old-to-new transition to pick one animation: flare, discharge, recharge, appear or plain idle.
 * The transient animations leave the main gem transparent and show the overlay `LerpGem` instead.
 * Their end-of-clip animation events call `idle`, which hides that overlay and restores the
 * resting look. `displayState` tracks which of these animations is showing, and `Threaten` reads
 * it to decide whether it may start or undo the threaten pose.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ManaBarGem : MonoBehaviour
	{
		/// <summary>
		/// Visual state the `Animator` is showing. It is kept separate from `GemState`, which holds
		/// the logical state of the mana.
		/// </summary>
		public enum DisplayState
		{
			Empty = 0,
			Spent,
			Glow,
			Flare,
			Threaten,
			Appear,
			Recharge,
			Discharge,
			Die,
		}

		/// <summary>
		/// Logical state of the mana slot; `setGem` and `idle` map each value to a gem colour.
		/// </summary>
		public enum GemState
		{
			Empty = 0,
			Unused,
			Temp,
			Used,
		}

		/// <summary>
		/// Hashed once so that `Play` calls and the clip-name comparison in `Start` avoid hashing
		/// strings every frame.
		/// </summary>
		private static readonly int AnimatorIdle = Animator.StringToHash("ManaBarGemIdle");
		private static readonly int AnimatorGlow = Animator.StringToHash("ManaBarGemGlowing");
		private static readonly int AnimatorThreaten = Animator.StringToHash("ManaBarGemThreaten");
		private static readonly int AnimatorFlare = Animator.StringToHash("ManaBarGemFlare");
		private static readonly int AnimatorAppear = Animator.StringToHash("ManaBarGemAppear");
		private static readonly int AnimatorRecharge = Animator.StringToHash("ManaBarGemRecharge");
		private static readonly int AnimatorDischarge = Animator.StringToHash("ManaBarGemDischarge");

		// Fields
		public Image Gem;
		public Image Glow;
		/// <summary>
		/// Overlay image shown only during transient animations; `idle` hides it again.
		/// </summary>
		public Image LerpGem;
		/// <summary>
		/// `ManaType.Count` is used as the "no type" value, which `setGem` draws with the blank
		/// sprite.
		/// </summary>
		public ManaType ManaType;
		public GemState State;
		public DisplayState displayState;
		public Animator Animator;

		// Local Fields
		private int index;
		/// <summary>
		/// Set by `Init`; the glow, flare and `ToString` code all dereference it.
		/// </summary>
		private ManaBar manaBar;
		/// <summary>
		/// Captured from the prefab's `Gem` colour in `Init`, before any state colour overwrites
		/// it; used again for empty slots.
		/// </summary>
		private Color blankColor;
		/// <summary>
		/// Length in seconds of the glowing clip, used by `glow` to phase-lock all gems.
		/// </summary>
		private float glowLength;

		private void Start()
		{
			// Get the glow animation clip and store their lengths
			if (XDebug.Verify(Animator != null))
			{
				// Clips are matched by hashing their names and comparing with `AnimatorGlow`. If
				// no clip matches, `glowLength` stays 0 and the check below fails.
				foreach (var clip in Animator.runtimeAnimatorController.animationClips)
				{
					if (Animator.StringToHash(clip.name) == AnimatorGlow)
					{
						glowLength = clip.length;
					}
				}

				// Force off glow animation state
				Animator.Play(AnimatorIdle);
			}

			XDebug.Verify(glowLength > .1f);
		}

		public void Init(ManaBar manaBar, int index)
		{
			this.index = index;
			this.manaBar = manaBar;

			// Fix scaling issues
			this.transform.localPosition = Vector3.zero;
			this.transform.localRotation = Quaternion.identity;
			this.transform.localScale = Vector3.one;

			// Starts with no type, so `setGem` would choose the blank sprite.
			ManaType = ManaType.Count;

			State = GemState.Empty;

			if (null != Gem)
			{
				// Read before the sprite or colour changes, so the prefab's tint becomes the blank
				// colour.
				blankColor = Gem.color;

				if (XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.uiData.BlankManaGem != null))
				{
					Gem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.BlankManaGem;
					Gem.color = blankColor;
				}
			}

			displayState = DisplayState.Empty;

			if (XDebug.Verify(LerpGem != null))
			{
				// Hidden so that a fresh gem shows no leftover overlay.
				LerpGem.gameObject.SetActive(false);
			}
		}

		private void setGemColor(Color color)
		{
			if (null != Gem)
			{
				Gem.color = color;
			}
		}

		/// <summary>
		/// Chooses the sprite from the type and the colour from the current `State`, so `State`
		/// must be assigned before this is called. A type index outside the symbol table leaves the
		/// sprite unchanged.
		/// </summary>
		private void setGem(ManaType manaType)
		{
			if (null != Gem)
			{
				if (manaType == ManaType.Count)
				{
					Gem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.BlankManaGem;
				}
				else if ((int)manaType < GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols.Length)
				{
					Gem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[(int)ManaType];
				}

				switch (State)
				{
					case GemState.Empty:
						setGemColor(blankColor);
						break;

					case GemState.Unused:
						setGemColor(GlobalSingleton<GameDatabase>.Instance.uiData.UnspentManaGemColor);
						break;

					case GemState.Temp:
						setGemColor(GlobalSingleton<GameDatabase>.Instance.uiData.TempManaGemColor);
						break;

					case GemState.Used:
						setGemColor(GlobalSingleton<GameDatabase>.Instance.uiData.SpentManaGemColor);
						break;
				}
			}
		}

		/// <summary>
		/// Multiplying by `(1,1,1,alpha)` keeps the RGB and scales only the alpha. For example,
		/// white with alpha 0 gives a fully transparent overlay that the animation can fade in.
		/// </summary>
		private void setLerpGem(Color color, float alpha)
		{
			// Prepare the lerp image
			if (XDebug.Verify(LerpGem != null && (int)ManaType < GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols.Length))
			{
				LerpGem.gameObject.SetActive(true);

				LerpGem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[(int)ManaType];
				LerpGem.color = color * new Color(1, 1, 1, alpha);
			}
		}

		/// <summary>
		/// Stores the new type and state first, then checks the cases in priority order. A flare
		/// wins over everything. A pay-cost change from Unused to Used with the same type
		/// discharges, and a refresh from Used to Unused with the same type recharges. A gem
		/// leaving Empty appears, unless it is mid-flare. Anything else snaps straight to idle.
		/// </summary>
		public void Set(ManaBarBase.RefreshCause refreshCause, ManaType manaType, GemState state, bool flare = false)
		{
			ManaType oldManaType = ManaType;
			ManaType = manaType;

			GemState oldState = State;
			State = state;

			if (flare)
			{
				setFlare();
			}
			else if (refreshCause == ManaBarBase.RefreshCause.PayCost && oldManaType == manaType && oldState == GemState.Unused && state == GemState.Used)
			{
				setGem(ManaType);
				spend();
			}
			else if (refreshCause == ManaBarBase.RefreshCause.Refresh && oldManaType == manaType && oldState == GemState.Used && state == GemState.Unused)
			{
				setGem(ManaType);
				recharge();
			}
			else if (oldState == GemState.Empty && state != GemState.Empty && null != Gem && displayState != DisplayState.Flare)
			{
				setGem(ManaType);
				appear();
			}
			else
			{
				setGem(ManaType);
				idle();
			}
		}

		/// <summary>
		/// Restarts the glow clip at a phase derived from the clock, so that gems which begin
		/// glowing at different moments pulse together. For example, with `glowLength` 2 and
		/// `Time.time` 5.5, 5.5 % 2 = 1.5 and 1.5 / 2 = 0.75, so the clip starts three quarters
		/// through.
		/// </summary>
		private void glow()
		{
			if (XDebug.Verify(
				Glow != null
				&& manaBar != null
				&& manaBar.GlowSprite != null
				&& GameDatabase.UiData.ManaGlowColors != null
				&& (int)ManaType < GameDatabase.UiData.ManaGlowColors.Length))
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

			// Get the current normalized position in the glow animation
			float normalizedTime = 0;
			if (glowLength > 0)
			{
				normalizedTime = Time.time % glowLength / glowLength;
			}

			// Synchronize all the mana gem glow animations
			Animator.Play(AnimatorGlow, 0, normalizedTime);

			displayState = DisplayState.Glow;
		}

		/// <summary>
		/// Uses the same glow sprite and colour as `glow`, but plays the threaten clip from its
		/// start.
		/// </summary>
		private void threaten()
		{
			if (XDebug.Verify(
				Glow != null
				&& manaBar != null
				&& manaBar.GlowSprite != null
				&& GameDatabase.UiData.ManaGlowColors != null
				&& (int)ManaType < GameDatabase.UiData.ManaGlowColors.Length))
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

			Animator.Play(AnimatorThreaten);

			displayState = DisplayState.Threaten;
		}

		/// <summary>
		/// Resting display state for each `GemState`; both Unused and Temp rest in Glow.
		/// </summary>
		private void setIdleState()
		{
			switch (State)
			{
				case GemState.Empty:    displayState = DisplayState.Empty; break;
				case GemState.Used:     displayState = DisplayState.Spent; break;
				case GemState.Unused:
				case GemState.Temp:     displayState = DisplayState.Glow;  break;
			}
		}

		/// <summary>
		/// Settles the gem into its resting look. Empty and Used gems get a static tint and the
		/// idle clip. Unused and Temp gems get their colour and the synchronized glow. It is the
		/// common end point of every transient animation.
		/// </summary>
		private void idle()
		{
			if (XDebug.Verify(LerpGem != null))
			{
				LerpGem.gameObject.SetActive(false);
			}

			setGem(ManaType);

			if (State == GemState.Empty || State == GemState.Used)
			{
				if (State == GemState.Empty)
				{
					setGemColor(blankColor);
				}
				else
				{
					setGemColor(GameDatabase.UiData.SpentManaGemColor);
				}

				Animator.Play(AnimatorIdle);

				displayState = State == GemState.Empty ? DisplayState.Empty : DisplayState.Spent;
			}
			else
			{
				// Mana cost
				if (null != Gem)
				{
					if (State == GemState.Unused)
					{
						setGemColor(GameDatabase.UiData.UnspentManaGemColor);
					}
					else if (State == GemState.Temp)
					{
						setGemColor(GameDatabase.UiData.TempManaGemColor);
					}
				}

				glow();
			}
		}

		private void appear()
		{
			if (null != Gem)
			{
				// The main gem goes fully transparent and the overlay starts at alpha 0, leaving
				// the appear clip to bring the gem into view.
				setGemColor(Gem.color * new Color(1, 1, 1, 0));
				setLerpGem(Gem.color, 0f);
			}

			if (null != Glow)
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

            Animator.Play(AnimatorAppear);

			displayState = DisplayState.Appear;
		}
		// Called via animation event
		public void OnEndAppear()
		{
			idle();
		}

		/// <summary>
		/// Hides the main gem and shows the overlay at full unspent colour, so the discharge clip
		/// starts from the gem's previous look.
		/// </summary>
		private void spend()
		{
			if (null != Glow)
			{
				Glow.sprite = manaBar.GlowSprite;
			}

			setLerpGem(GameDatabase.UiData.UnspentManaGemColor, 1f);

			if (null != Gem)
			{
				setGemColor(Color.clear);
			}

			Animator.Play(AnimatorDischarge);

			displayState = DisplayState.Discharge;
		}
		// Called via animation event
		public void OnEndSpend()
		{
			if (null != Glow)
			{
				// Clears the glow so the spent gem does not keep the glow tint when `idle` shows
				// it.
				Glow.color = Color.clear;
			}

			idle();
		}

		private void recharge()
		{
			if (null != Glow)
			{
				Glow.sprite = manaBar.GlowSprite;
			}

			// Like `spend`, but the overlay starts in the spent colour, so the recharge clip
			// starts from the gem's previous look.
			setLerpGem(GameDatabase.UiData.SpentManaGemColor, 1f);

			if (null != Gem)
			{
				setGemColor(Color.clear);
			}

			Animator.Play(AnimatorRecharge);

			displayState = DisplayState.Recharge;
		}
		// Called via animation event
		public void OnEndRecharge()
		{
			if (null != Glow)
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

			idle();
		}

		public void Kill(ManaType manaType)
		{
		}
		
		/// <summary>
		/// Switches the glow image to the bar's flare sprite with a per-type colour, prepares a
		/// transparent overlay, and records Flare so that `Set` will not start an appear animation
		/// over it.
		/// </summary>
		public void setFlare()
		{
			if (XDebug.Verify(
				Glow != null
				&& manaBar != null
				&& manaBar.FlareSprite != null
				&& manaBar.FlareColors != null
				&& (int)ManaType < manaBar.FlareColors.Length))
			{
				Glow.sprite = manaBar.FlareSprite;
				Glow.color = manaBar.FlareColors[(int)ManaType];
			}

			setLerpGem(GlobalSingleton<GameDatabase>.Instance.uiData.UnspentManaGemColor, 0);
			
			Animator.Play(AnimatorFlare);

			displayState = DisplayState.Flare;
		}
		// Called via animation event
		public void OnEndFlare()
		{
			idle();
		}

		/// <summary>
		/// Only enters threaten from Glow, and only leaves it if it is still Threaten. A spend or
		/// flare that started in between is therefore not overwritten by `idle`.
		/// </summary>
		public void Threaten(bool value)
		{
			if (value)
			{
				// Only run this animation from a glowing state
				if (displayState == DisplayState.Glow)
				{
					threaten();
				}
			}
			else
			{
				// Only revert back to glow if the state is still threaten
				if (displayState == DisplayState.Threaten)
				{
					idle();
				}
			}
		}

		public override string ToString()
		{
			// `manaBar` is null until `Init` runs.
			return string.Format("{0} Mana Gem {1}", manaBar.Owner, index);
		}
	}
}
