/*
 * Records an entity's state before abilities are added to or removed from it, so later code can
 * compare against it. Each public constructor first runs the private one, which gives every field
 * a neutral default. It then fills only the fields that apply to its kind of entity: tags, keyword
 * flags, lane line, hand reveal or packed mana. The Add methods gather ability GUIDs into sets
 * that are created on first use. HasManaChanged packs the player's mana again and compares it with
 * the stored words.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public struct AddOrRemoveAbilityContext
	{
		public SActivationContext ActivationContext;
		public readonly int OldLaneLine;
		public readonly HashSet<string> OldTags;
		public HashSet<GUID> SuppressedSourceAbilities;
		public HashSet<GUID> ReinstatedSourceAbilities;
		public HashSet<GUID> RemovedSourceAbilities;
		public HashSet<GUID> AddedConditionEvalAbilities;
		public HashSet<GUID> RemovedConditionEvalAbilities;
		public bool Unsilenced;
		public readonly bool HadHaste;
		public readonly bool HadDoubleStrike;
		public readonly bool HadSwift;
		public readonly bool WasHandRevealed;
		public readonly bool HadStealth;
		public readonly bool HadBrokenStealth;
		public readonly ulong PlayerMana0;
		public readonly ulong PlayerMana1;

		/// <summary>
		/// Every public constructor chains here so each readonly field is assigned; -1 and null
		/// mean nothing was recorded.
		/// </summary>
		private AddOrRemoveAbilityContext (ref SActivationContext activationContext)
		{
			this.ActivationContext = activationContext;
			this.OldLaneLine = -1;
			this.OldTags = null;
			this.SuppressedSourceAbilities = null;
			this.ReinstatedSourceAbilities = null;
			this.RemovedSourceAbilities = null;
			this.AddedConditionEvalAbilities = null;
			this.RemovedConditionEvalAbilities = null;
			this.Unsilenced = false;
			this.HadHaste = false;
			this.HadDoubleStrike = false;
			this.HadSwift = false;
			this.WasHandRevealed = false;
			this.HadStealth = false;
			this.HadBrokenStealth = false;
			this.PlayerMana0 = 0;
			this.PlayerMana1 = 0;
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SCreature creature) : this (ref activationContext)
		{
			// A creature without a card keeps the defaults, so OldLaneLine stays -1 and OldTags
			// stays null.
			if (!creature.HasCard) return;
			this.OldLaneLine = creature.GetLaneLine ();
			this.OldTags = creature.Tags;
			this.HadHaste = creature.Haste;
			this.HadDoubleStrike = creature.DoubleStrike;
			this.HadSwift = creature.Swift;
			this.HadStealth = creature.HasStealth;
			this.HadBrokenStealth = creature.HasBrokenStealth;
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SLaneEnchantment slaneEnchantment) : this (ref activationContext)
		{
			this.OldTags = slaneEnchantment.Tags;
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext,  SPlayerModifier sartifact) : this (ref activationContext)
		{
			this.OldTags = sartifact.Tags;
		}

		/// <summary>
		/// Shifts the low 4 bits of each of the 7 cost slots in from the right; for example, mana
		/// of 1 at cost 0 and 2 at cost 6 packs to 0x1000002.
		/// </summary>
		static void getManaBits (SPlayer splayer, out ulong pmana0, out ulong pmana1)
		{
			pmana0 = 0;
			var bitPos = 0;
			for (var cost = 0; cost < 7; cost++)
			{
				pmana0 = (pmana0 << 4) | (unchecked((ulong)splayer.mana[cost]) & 0xF);
				bitPos += 4;
			}

			// Without temporary mana, pmana0 holds 28 bits; with it, 56 bits, which still fit in
			// 64.
			if (splayer.ManaTemporary != null)
				for (var cost = 0; cost < 7; cost++)
				{
					pmana0 = (pmana0 << 4) | (unchecked((ulong)splayer.ManaTemporary [cost]) & 0xF);
					bitPos += 4;
				}

			pmana1 = 0;
			bitPos = 0;
			for (var cost = 0; cost < 7; cost++)
			{
				pmana1 = (pmana1 << 4) | (unchecked((ulong)splayer.manaGems[cost]) & 0xF);
				bitPos += 4;
			}
			// The low 8 bits of the cached attack modifier follow the 28 gem bits, so pmana1 uses
			// 36 bits.
			pmana1 = (pmana1 << 8) |
				(unchecked((ulong)splayer.GetCachedValue(CardEffect.EffectCache.ModifyAttack)) & 0xFF);
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SPlayer splayer) : this(ref activationContext)
		{
			this.OldTags = splayer.Tags;
			this.WasHandRevealed = splayer.IsHandRevealed;
			// This snapshot is what HasManaChanged compares against later.
			getManaBits (splayer, out this.PlayerMana0, out this.PlayerMana1);
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SCard scard) : this(ref activationContext)
		{
			this.OldTags = scard.Tags;
			this.HadStealth = scard.HasStealth;
		}

		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SRelic srelic) : this(ref activationContext)
		{
			this.OldTags = srelic.Tags;
		}

		/// <summary>
		/// Library card entities record only the activation context.
		/// </summary>
		public AddOrRemoveAbilityContext (ref SActivationContext activationContext, SLibCardEntity slibcard) : this(ref activationContext)
		{
		}

		public void AddSuppressedSourceAbility (CardAbilityData abilityData)
		{
			// A failed check returns before the set is created, so the set can stay null.
			if (!XDebug.Verify (abilityData != null && abilityData.grantedAbilities != null))
				return;
			// Created only when needed, so a null set means no suppressed abilities were recorded.
			XHashSet.GetOrCreate<GUID>(ref this.SuppressedSourceAbilities);
			this.SuppressedSourceAbilities.UnionWith (abilityData.grantedAbilities);
		}

		public void AddReinstatedSourceAbility (CardAbilityData abilityData)
		{
			if (!XDebug.Verify (abilityData != null && abilityData.grantedAbilities != null))
				return;
			XHashSet.GetOrCreate<GUID>(ref this.ReinstatedSourceAbilities);
			this.ReinstatedSourceAbilities.UnionWith (abilityData.grantedAbilities);
		}

		public void AddRemovedSourceAbility (CardAbilityData abilityData)
		{
			if (!XDebug.Verify (abilityData != null && abilityData.grantedAbilities != null))
				return;
			// Repeated GUIDs are stored once, as in the other two sets.
			XHashSet.GetOrCreate<GUID>(ref this.RemovedSourceAbilities);
			foreach (var grantedGuid in abilityData.grantedAbilities)
				this.RemovedSourceAbilities.Add (grantedGuid);
		}

		public bool HasManaChanged (SPlayer splayer)
		{
			ulong pmana0, pmana1;
			getManaBits (splayer, out pmana0, out pmana1);

			// Only the packed low bits are compared, so a slot changing from 3 to 19 reads as
			// unchanged.
			return this.PlayerMana0 != pmana0 || this.PlayerMana1 != pmana1;
		}
	}
}
