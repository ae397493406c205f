/*
 * Random-mutation effect that fills its mutation table with temporary stat changes, keyword
 * abilities and one transform, then grants three random mutations per activation. Activate calls
 * the inherited grantRandomMutation three times with one shared index set, so whatever one call
 * records in that set is visible to the next.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GodsporeMushroomEffect : GrantRandomMutationEffect
	{
		public const string Name = "GodsporeMushroomEffect";

		/// <summary>
		/// Number of grantRandomMutation calls made by each Activate.
		/// </summary>
		private const int MutationCount = 3;

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Each entry passes a bool, an integer, an ability name, a second integer, ability flags
		/// and optional values to the inherited AddMutationToTable. The same name can appear
		/// several times with different values, such as DamageReduction with 1 or 2, or Focused
		/// with 1, 2 or 3.
		/// </summary>
		protected override void GenerateMutationTable()
		{
			// Most entries use this flag so the granted ability expires at the beginning of a
			// turn; Frailty, both Blast entries and the transform pass Flags.None instead.
			SCardAbility.Flags expiredAtBeginningOfNextTurnFlags = SCardAbility.Flags.ExpiresAtBeginningOfTurn;

			// Five TemporaryAttackHealthModifier entries, each with a pair of values such as 3 and
			// 0 or 2 and 2, all passing false as the first argument, unlike the keyword entries
			// below.
			AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 6, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(3), new AbilityValue(0) });
			AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 8, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2), new AbilityValue(2) });
			AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2), new AbilityValue(1) });
			AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1), new AbilityValue(2) });
			AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1), new AbilityValue(1) });

			AddMutationToTable(true, -1, "Invulnerable", 2, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, 5, "Backline", 4, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, 5, "Defender", 4, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "Agile", 4, expiredAtBeginningOfNextTurnFlags);

			AddMutationToTable(true, -1, "Warded", 4, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, 4, "DamageReduction", 2, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1) });
			AddMutationToTable(true, 4, "DamageReduction", 1, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2) });

			AddMutationToTable(true, 4, "Frailty", 1, SCardAbility.Flags.None, new[] { new AbilityValue(1) });

			AddMutationToTable(true, -1, "Swift", 4, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "FirstStrike", 4, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "DoubleStrike", 2, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "Overrun", 6, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "DeathTouch", 3, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, -1, "Piercing", 5, expiredAtBeginningOfNextTurnFlags);

			AddMutationToTable(true, 3, "Regenerate", 5, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1) });
			AddMutationToTable(true, 3, "Regenerate", 2, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2) });
			AddMutationToTable(true, 2, "Focused", 3, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1) });
			AddMutationToTable(true, 2, "Focused", 3, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2) });
			AddMutationToTable(true, 2, "Focused", 2, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(3) });
			AddMutationToTable(true, 1, "Slayer", 3, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(1) });
			AddMutationToTable(true, 1, "Slayer", 3, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(2) });
			AddMutationToTable(true, 1, "Slayer", 2, expiredAtBeginningOfNextTurnFlags, new[] { new AbilityValue(3) });

			AddMutationToTable(true, -1, "LifeLink", 4, expiredAtBeginningOfNextTurnFlags);

			AddMutationToTable(true, -1, "Teleport", 3, expiredAtBeginningOfNextTurnFlags);
			AddMutationToTable(true, 6, "Blast", 4, SCardAbility.Flags.None, new[] { new AbilityValue(1) });
			AddMutationToTable(true, 6, "Blast", 2, SCardAbility.Flags.None, new[] { new AbilityValue(2) });

			// Like the modifier entries it passes false first, but its single value is a string
			// rather than a number.
			AddMutationToTable(false, -1, "GodsporeMushroomTransform", 1, SCardAbility.Flags.None, new[] { new AbilityValue("YanaFungus") });
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			// In a preview nothing is granted and Success is returned at once, so mutations are
			// only rolled outside previews.
			if (context.sgame.IsPreview)
			{
				return new ActivationResult(ActivationResultType.Success);
			}
			var secondTierOrAboveMutationIndexSet = new HashSet<int>();
			for (int i = 0; i < MutationCount; ++i)
			{
				// An error from any call is returned at once and the remaining calls are skipped.
				ActivationResult result = grantRandomMutation(ref context, ability, effectIndex, secondTierOrAboveMutationIndexSet);
				if (result.Error != null)
					return result;
			}

			// Reached only after all three calls return without an error.
			return new ActivationResult(ActivationResultType.Success);
		}
	}
}
