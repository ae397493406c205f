/*
 * Card effect kinds with explicit numbers from 0 to 33, each one above the last, so values stay
 * fixed if lines move.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum CardEffectFlag {
		/// <summary>
		/// Defender is 0, so it is also the enum's default value.
		/// </summary>
		Defender = 0,
		Immobile = 1,
		FirstStrike = 2,
		DoubleStrike = 3,
		Overrun = 4,
		Haste = 5,
		Backline = 6,
		Agile = 7,
		DeathTouch = 8,
		Piercing = 9,
		LifeSteal = 10,
		LifeLink = 11,
		Invulnerable = 12,
		Warded = 13,
		Teleport = 14,
		Silenced = 15,
		Stun = 16,
		ZeroPower = 17,
		Scarred = 18,
		DefenderDoesntStrike = 19,
		TridentAttack = 20,
		BanishOnKilled = 21,
		CannotAttack = 22,
		HandRevealed = 23,
		Pawn = 24,
		Swift = 25,
		DoubleDamageVsMinions = 26,
		Flare = 27,
		AllowEnchantmentClobber = 28,
		CastingCostNoGems = 29,
		StackingArtifact = 30,
		Unsilenceable = 31,
		Stealth = 32,
		CastingCostNoMana = 33,
	}
}
