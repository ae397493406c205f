/*
 * Schedules a blast projectile effect from a lane to a creature in the presentation timeline, and
 * defines the per-defender record that combat code fills during a round. The constructor zeroes
 * every field; Initialize then copies the defender's health values and alive flag from its
 * creature. Health is always derived from the base and temporary parts, so only those two are ever
 * stored.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		public partial struct CombatContext
		{
			/// <summary>
			/// Queues the effect on the target's position and effect channels, starting at time 0
			/// and lasting the configured time; the callback looks both ids up again when it runs,
			/// so if the lane or the creature no longer exists by then, nothing plays.
			/// </summary>
			private static void sequenceBlastProjectile(Presentation presentation, IID sourceIid, IID targetIid)
			{
				var time = GameDatabase.Instance.uiData.BlastProjectileFxTime;
				presentation.Sequence(targetIid, PresentationChannel.Position | PresentationChannel.Fx, 0, time, () =>
				{
					var source = SceneSingleton<GameController>.Instance.TryGetObject<Lane>(sourceIid);
					var target = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(targetIid);
					if (source != null && target != null)
					{
						source.PlayFxFromPrefab(GameDatabase.Instance.prefabs.BlastProjectileFx, target, 0);
					}
				});
			}

			public struct DefenderContext
			{
				public SCreature Defender;
				public SPlayer DefendingPlayer;
				public int LaneIndex;
				public int BaseHealth;
				public int BaseHealthMax;
				public int TemporaryHealth;
				public int TemporaryHealthMax;
				/// <summary>
				/// Total health is base plus temporary, e.g. base 3 and temporary 2 give 5.
				/// </summary>
				public int Health => BaseHealth + TemporaryHealth;
				public bool IsAlive;
				public bool StrikesThisRound;
				public int HealthAtStartOfRound;
				public bool ReceivedLethalDamage;
				public int DamageTakenThisRound;
				public int DamageDealtThisRound;
				public int RegenThisRound;
				public int DamageReduced;
				public int PresentationAttack;
				public int PresentationAttackModifier;

				/// <summary>
				/// A struct constructor must assign every field, hence the zeroes; Health reads 0
				/// and IsAlive stays false until Initialize is called.
				/// </summary>
				public DefenderContext(SPlayer player, SCreature defender, int laneIndex)
				{
					DefendingPlayer = player;
					Defender = defender;
					LaneIndex = laneIndex;
					BaseHealth = 0;
					BaseHealthMax = 0;
					TemporaryHealth = 0;
					TemporaryHealthMax = 0;
					IsAlive = false;
					StrikesThisRound = false;
					HealthAtStartOfRound = 0;
					ReceivedLethalDamage = false;
					DamageTakenThisRound = 0;
					DamageDealtThisRound = 0;
					RegenThisRound = 0;
					DamageReduced = 0;
					PresentationAttack = 0;
					PresentationAttackModifier = 0;
				}

				/// <summary>
				/// With a null Defender nothing is copied and the constructor's zero values remain,
				/// so Health stays 0 and IsAlive stays false.
				/// </summary>
				public void Initialize()
				{
					if(Defender != null)
					{
						BaseHealth = Defender.BaseHealth;
						BaseHealthMax = Defender.BaseHealthMax;
						TemporaryHealth = Defender.TemporaryHealth;
						TemporaryHealthMax = Defender.TemporaryHealthMax;
						IsAlive = Defender.IsAlive;
					}
				}
			}
		}
	}
}
