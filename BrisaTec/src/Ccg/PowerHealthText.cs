/*
 * Drives an animated number, such as a unit's power or health, from public values that other code
 * sets. Callers set CurrentValue, MaxValue, BaseValue and the flags, then call Rebuild. Rebuild
 * writes the text at once. Once the animator is initialized, it compares the new values with
 * copies kept from the last rebuild and sends the animator only what changed. If the animator is
 * not ready, one coroutine waits a fixed update and retries.
 */
using UnityEngine;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PowerHealthText : MonoBehaviour {

	public Animator Animator;
	public TypogenicText Text;
	public int BaseValue;
	public int CurrentValue;
	public int MaxValue;
	public float AnimationTime;
	/// <summary>
	/// Buff state compares MaxValue to BaseValue, and all three states read false while
	/// HasStealthAndHidden is set.
	/// </summary>
	public bool Buffed { get { return !HasStealthAndHidden && MaxValue > BaseValue; } }
	public bool Debuffed { get { return !HasStealthAndHidden && MaxValue < BaseValue; } }
	public bool Damaged { get { return !HasStealthAndHidden && CurrentValue < MaxValue; } }
	public bool SpecialBuffed { get; set; }
	public bool HealthChange;
	public bool LifeSupport;
	public bool HasStealthAndHidden;

		public void Rebuild()
		{
			if (Animator.isInitialized)
			{
				rebuild();
			}
			else if (!pendingRebuild)
			{
				// pendingRebuild keeps repeated calls from starting more than one retry coroutine.
				StartCoroutine(rebuildDelayed());
				pendingRebuild = true;
			}

			if (HasStealthAndHidden)
			{
				Text.Text = '*'.ToString();
			}
			else
			{
				Text.Text = CurrentValue.ToString();
			}
		}

		private void rebuild()
		{
		  // Snapshots the last applied states so that each bool parameter below is set only on a
		  // transition.
		  bool currSpecialBuffed = specialBuffed;
		  bool currBuffed = buffed;
		  bool currDebuffed = debuffed;
		  bool currDamaged = damaged;
		  // Example: a last value of 3 and a new value of 5 give a delta of 2, and Changed fires.
		  // The cached copy starts at 0, so a first rebuild with 5 reports a delta of 5.
		  int ci = CurrentValue - currentValue;
		  if (ci != 0)
		  {
			Animator.SetInteger(ParamCurrentValue, CurrentValue);
			Animator.SetInteger(ParamDelta, ci);
			Animator.SetTrigger(ParamChanged);
		  }
		  buffed = Buffed; // do not store properties, they may be using a reference that changes
		  debuffed = Debuffed;
		  specialBuffed = SpecialBuffed;
		  damaged = Damaged;
		  currentValue = CurrentValue;
		  if (HealthChange)
			Animator.SetTrigger(ParamHealthChange);
		  // HealthChange is one-shot: it is cleared after every rebuild, whether or not it fired.
		  HealthChange = false;
		  // Hidden units never show life support.
		  bool showLifeSupport = LifeSupport && !HasStealthAndHidden;
		  if (lifeSupport != showLifeSupport)
		  {
			lifeSupport = showLifeSupport;
			Animator.SetBool(ParamLifeSupport, lifeSupport);
		  }
		  if (!currDamaged && Damaged)
			Animator.SetBool(ParamDamaged, true);
		  else if (currDamaged && !Damaged)
			Animator.SetBool(ParamDamaged, false);
		  if (!currSpecialBuffed && SpecialBuffed)
			Animator.SetBool(ParamSpecialBuffed, true);
		  else if (currSpecialBuffed && !SpecialBuffed)
			Animator.SetBool(ParamSpecialBuffed, false);
		  if (!currBuffed && Buffed)
			Animator.SetBool(ParamBuffed, true);
		  else if (currBuffed && !Buffed)
			Animator.SetBool(ParamBuffed, false);
		  if (!currDebuffed && Debuffed)
			Animator.SetBool(ParamDebuffed, true);
		  else if (currDebuffed && !Debuffed)
			Animator.SetBool(ParamDebuffed, false);
		}

		private IEnumerator rebuildDelayed()
		{
			yield return TempObject.WaitForFixedUpdate;
			// Clears the flag and rebuilds, so the animator state catches up once it is initialized.
			pendingRebuild = false;
			Rebuild();
		}

		/// <summary>
		/// Copies of the values last sent to the animator. They are used only to detect changes.
		/// </summary>
		bool pendingRebuild;
		bool buffed;
		bool debuffed;
		bool specialBuffed;
		bool damaged;
		bool lifeSupport;
		int currentValue;
		private static readonly int ParamBuffed = Animator.StringToHash("Buffed");
		private static readonly int ParamDebuffed = Animator.StringToHash("Debuffed");
		private static readonly int ParamSpecialBuffed = Animator.StringToHash("SpecialBuff");
		private static readonly int ParamLifeSupport = Animator.StringToHash("LifeSupport");
		private static readonly int ParamDamaged = Animator.StringToHash("Damaged");
		private static readonly int ParamChanged = Animator.StringToHash("Changed");
		private static readonly int ParamDelta = Animator.StringToHash("Delta");
		private static readonly int ParamCurrentValue = Animator.StringToHash("CurrentValue");
		private static readonly int ParamHealthChange = Animator.StringToHash("HealthChange");
	}
}
