/*
 * Shows a player's health on a hero portrait, with damage or heal feedback. Init must run first,
 * because SetHealth reads Player. ShowHealthEffect fires the animator and floating text at once
 * but holds the new value as pending. The main text changes only when UpdatePendingHealth runs,
 * either when called from outside or by a two-second fallback coroutine.
 */
using TMPro;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Displays a hero portrait's health and health change animations.
	/// </summary>
	public class PortraitHealth : MonoBehaviour
	{
		public TextMeshProUGUI healthText;
		public Animator healthAnimator;
		public TextMeshProUGUI floatingHealthText;
		
		public Player Player { get; private set; }
		
		/// <summary>
		/// int.MaxValue means no value is pending.
		/// </summary>
		private int pendingHealth = int.MaxValue;

		public void Init(Player player)
		{
			this.Player = player;
			SetHealth(this.Player.CurHealth);
		}

		public void ShowHealthEffect(int newHealth, int healthDelta)
		{
			// Writes out any earlier pending value before it is replaced.
			UpdatePendingHealth();
			pendingHealth = newHealth;
			// Restarts the two-second fallback so the pending value still lands if nothing else
			// calls UpdatePendingHealth.
			Util.MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref pendingHealthSafetyRoutine, DelayedUpdatePendingHealth());
			// A delta of zero plays the damage trigger but gets the default material below.
			bool isDamage = healthDelta <= 0;

			if (XDebug.Verify(healthAnimator != null))
			{
				healthAnimator.SetTrigger(isDamage ? "Damage" : "Heal");
			}
			else
			{
				// With no animator, the value is applied at once.
				UpdatePendingHealth();
			}

			if (XDebug.Verify(floatingHealthText != null))
			{
				floatingHealthText.text = newHealth.ToString();
				floatingHealthText.fontSharedMaterial = healthDelta > 0 ? GameDatabase.UiData.FloatingHealthTextMaterialUp :
					(healthDelta < 0 ? GameDatabase.UiData.FloatingHealthTextMaterialDown : GameDatabase.UiData.FloatingHealthTextMaterialDefault);
			}
		}
		
		public void SetHealth(int health)
		{
			if (XDebug.Verify(healthText != null))
			{
				healthText.text = health.ToString();
			}

			if (Player.BurnHealthIndicator != null)
			{
				Player.BurnHealthIndicator.SetHealthText(health);
			}
		}

		private IEnumerator DelayedUpdatePendingHealth()
		{
			yield return new WaitForSeconds(2.0f);
			UpdatePendingHealth();
		}
		
		public void UpdatePendingHealth()
		{
			Util.MonoBehaviourUtil.SafeStopCoroutine(this, ref pendingHealthSafetyRoutine);

			if( pendingHealth != int.MaxValue )
			{
				SetHealth(pendingHealth);
				pendingHealth = int.MaxValue;
			}
		}
		
		Coroutine pendingHealthSafetyRoutine;
	}
}
