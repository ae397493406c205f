/*
 * Resolves one attack between a creature and the defender contexts in defenders, in two strike
 * rounds: round 0 for first strikers and round 1 for everyone else. Each round reads current
 * health into the context, works out damage both ways through reductions, invulnerability, tag
 * immunity and clamps, then applies lifesteal and lifelink. It writes health back to the
 * creatures, updates players and artifacts, and fires damage triggers and scenario events,
 * draining the trigger queue before the next round. After both rounds it fires post-combat
 * triggers, sequences the unwind animations, kills dead creatures and applies blast damage to the
 * neighbouring lanes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		public partial struct CombatContext
		{
			public void ResolveCombat()
			{
				using Presentation presentation = Presentation.Build(sgame, "CombatContext.ResolveCombat");
				// Pre-combat events go out once per defender before any damage is worked out; a
				// defender context with no creature is reported as its defending player.
				foreach (DefenderContext defenderContext in defenders)
				{
					ISEntity defenderEntity = defenderContext.Defender;
					ScenarioScript.FireEvent(GameScriptContext.PreCombatAttack(sgame, attacker, defenderEntity ?? defenderContext.DefendingPlayer, presentation));
				}
				// Starts from the attacker's real alive state and is only ever cleared below, so
				// once a defender's hit is lethal, the attacker stays dead for the rest of this
				// call.
				bool attackerAlive = attacker.IsAlive;
				bool attackerReceivedLethalDamage = false;
				// The creature in the primary lane is read once, before combat, so the
				// presentation and blast code later still refer to it even if it dies.
				SCreature creatureFromLane = defendingTeam.GetCreatureFromLane(primaryLaneIndex);
				bool attackerStruck = false;
				int blastDamage = 0;
				int attackerLaneIndex = this.attackerLaneIndex;
				// The animation strength is fixed before any round runs, so every attack and
				// unwind animation below uses the same value whatever happens in combat.
				int animationAttackPower = PresentationAttack + PresentationAttackModifier;
				float presentationStartTime = 0f;
				if (presentation.IsActive)
				{
					presentationStartTime = presentation.CurrentTime;
				}
				// Both maps stay null until something is recorded in them. playerDamageByIndex is
				// keyed by player index, and defenderLifeLinkByIndex by position in defenders.
				Dictionary<int, int> playerDamageByIndex = null;
				Dictionary<int, int> defenderLifeLinkByIndex = null;
				// Round 0 is the first-strike round and round 1 the normal round (see
				// creatureStrikes). Health is read again at the top of each round, so changes made
				// by abilities that resolved after round 0 are seen in round 1.
				for (int round = 0; round < 2; round++)
				{
					attackingPlayerHealth = attackingPlayer.CurHealth;
					attackerBaseHealth = attacker.BaseHealth;
					attackerTemporaryHealth = attacker.TemporaryHealth;
					int baseHealthMax = attacker.BaseHealthMax;
					int temporaryHealthMax = attacker.TemporaryHealthMax;
					// Initialize is called on every defender context at the start of each round,
					// before this round's counters are reset below.
					for (int i = 0; i < defenders.Length; i++)
					{
						defenders[i].Initialize();
					}
					defendingPlayerHealth = defendingTeamPrimaryPlayer.CurHealth;
					bool cantReduceBelowOne = defendingTeamPrimaryPlayer.CantReducePlayerHealthBelowOne(sgame);
					bool savedByCantReduceBelowOne = false;
					bool hasDefyDeath = defendingTeamPrimaryPlayer.HasDefyDeath(sgame);
					SCard defyDeathCard = null;
					// attackerStruck remembers whether the attacker struck in either round. Once
					// it is set, the blast value is read from the cache again each round, and only
					// then.
					bool attackerStrikes = creatureStrikes(attacker, round);
					attackerStruck |= attackerStrikes;
					if (attackerStruck)
					{
						blastDamage = attacker.GetCachedValue(CardEffect.EffectCache.Blast);
					}
					int damageToAttacker = 0;
					int damageToPlayers = 0;
					// Only this round's player damage is kept, so the artifact damage and player
					// triggers later in the round do not count round 0 damage a second time.
					playerDamageByIndex?.Clear();
					int damageToDefenders = 0;
					// Used both for the presentation's health change and to decide whether the
					// attacker gets a PropertyChanged trigger at the end of the round.
					int attackerHealthAtStartOfRound = attackerBaseHealth + attackerTemporaryHealth;
					for (int i = 0; i < defenders.Length; i++)
					{
						defenders[i].DamageTakenThisRound = 0;
						defenders[i].DamageDealtThisRound = 0;
						defenders[i].HealthAtStartOfRound = defenders[i].Health;
					}
					// With this flag on the attacker, no defender deals damage in either round and
					// the whole block is skipped.
					if (!attacker.HasEffectFlag(CardEffectFlag.DefenderDoesntStrike))
					{
						// Shared by all defenders in this round, so their combined hits can never
						// take more than the attacker's health. For example, with 5 health, hits
						// of 3 and 4 count as 3 and 2.
						int attackerRemainingHealth = attackerBaseHealth + attackerTemporaryHealth;
						for (int i = 0; i < defenders.Length; i++)
						{
							SCreature defender = defenders[i].Defender;
							defenders[i].StrikesThisRound = creatureStrikes(defender, round);
							if (!defenders[i].StrikesThisRound)
							{
								continue;
							}
							// The loop works as a block that can be left early: every path ends in
							// break, so each defender hits at most once.
							while (defender != null)
							{
								int damage = defenders[i].Defender.Attack;
								if (damage <= 0)
								{
									break;
								}
								// Slayer and focus are floored at zero here. Focus only applies
								// when the defender's lane is the attacker's lane.
								int slayer = XMath.Max(0, defenders[i].Defender.GetCachedValue(CardEffect.EffectCache.Slayer));
								int focus = XMath.Max(0, GetFocus(defenders[i].Defender, attacker.Lane));
								// Worked example: attack 4 plus slayer 1 plus attacker frailty 1
								// gives 6. A reduction of 2 leaves 4, and an attacker clamp of 3
								// cuts it to 3.
								damage += slayer + focus + attacker.Frailty;
								int damageReduction = CalculateDamageReduction(defenders[i].Defender, attacker, attackingPlayer);
								if (damageReduction > 0)
								{
									int reduced = XMath.Min(damage, damageReduction);
									// damageReduced is a field of the context. The presentation
									// later shows it as the amount the attacker avoided.
									damageReduced += reduced;
									damage -= reduced;
									if (damage <= 0)
									{
										break;
									}
								}
								// Invulnerability absorbs the whole hit. It counts as reduced
								// damage and no damage is recorded for this defender.
								if (IsInvulnerable(attacker))
								{
									damageReduced += damage;
									break;
								}
								HashSet<string> damageImmunityFromTags = attacker.DamageImmunityFromTags;
								HashSet<string> defenderTags = defenders[i].Defender.Tags;
								if (damageImmunityFromTags != null && defenderTags != null && damageImmunityFromTags.Overlaps(defenderTags))
								{
									damageReduced += damage;
									break;
								}
								else
								{
									// The clamp caps a single hit's damage. It is checked
									// whenever no tag immunity applies to this defender.
									int combatDamageClamp = attacker.CombatDamageClamp;
									if (combatDamageClamp > 0 && combatDamageClamp < damage)
									{
										int clamped = damage - combatDamageClamp;
										damageReduced += clamped;
										damage -= clamped;
										if (damage <= 0)
										{
											break;
										}
									}
								}
								// The hit is capped at what is left of the attacker's health. In
								// the example above, with 2 health left the 3 becomes 2 and the
								// hit is lethal.
								if (attackerRemainingHealth < damage)
								{
									damage = attackerRemainingHealth;
								}
								defenders[i].DamageDealtThisRound = damage;
								damageToAttacker += damage;
								attackerRemainingHealth -= damage;
								// A Deadly defender makes any hit above zero lethal, even when the
								// attacker would have health left.
								attackerReceivedLethalDamage |= attackerRemainingHealth <= 0 || (defenders[i].Defender.Deadly && damage > 0);
								attackerAlive &= !attackerReceivedLethalDamage;
								break;
							}
						}
					}
					// The attacker's damage to each defender is worked out from the same
					// round-start snapshot as the defenders' damage, so both sides deal damage at
					// the same time within a round.
					if (attackerStrikes)
					{
						for (int i = 0; i < defenders.Length; i++)
						{
							// The loop body runs at most once per defender: the step sets damage
							// to 0, and break leaves early once nothing is left to deal.
							for (int damage = attacker.Attack; damage > 0; damage = 0)
							{
								damage += GetFocus(attacker, defenders[i].LaneIndex);
								// A positive ModifyAttack value on the lane enchantment on the
								// defender's side acts as a damage reduction for that lane.
								SLaneEnchantment laneEnchantment = defenders[i].DefendingPlayer.Lanes[defenders[i].LaneIndex].enchantment;
								int laneDamageReduction = ((laneEnchantment != null) ? laneEnchantment.GetCachedValue(CardEffect.EffectCache.ModifyAttack) : 0);
								SCreature defender = defenders[i].Defender;
								if (defender != null)
								{
									// Worked example against a creature: attack 3 plus focus 1
									// plus slayer 2 is 6, doubled to 12, plus frailty 1 is 13.
									// Lane reduction 2 leaves 11, and the defender's reduction 3
									// leaves 8.
									damage += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);
									if (attacker.DoubleDamageVsMinions)
									{
										damage *= 2;
									}
									damage += defender.Frailty;
									if (laneDamageReduction > 0)
									{
										int reduced = XMath.Min(damage, laneDamageReduction);
										defenders[i].DamageReduced += reduced;
										damage -= reduced;
										if (damage <= 0)
										{
											break;
										}
									}
									int damageReduction = CalculateDamageReduction(attacker, defender, defenders[i].DefendingPlayer);
									if (damageReduction > 0)
									{
										int reduced = XMath.Min(damage, damageReduction);
										defenders[i].DamageReduced += reduced;
										damage -= reduced;
										if (damage <= 0)
										{
											break;
										}
									}
									int health = defenders[i].Health;
									int damageTaken = XMath.Min(damage, health);
									// Only an attacker with Overrun carries the excess past the
									// defender. With 8 damage against 5 health, 5 is taken and 3
									// goes on to the player. The excess is taken before
									// invulnerability, immunity or clamp lower damageTaken.
									damage = ((!attacker.Overrun) ? 0 : (damage - damageTaken));
									if (IsInvulnerable(defender))
									{
										defenders[i].DamageReduced += damageTaken;
										damageTaken = 0;
									}
									else
									{
										HashSet<string> damageImmunityFromTags = defender.DamageImmunityFromTags;
										if (damageImmunityFromTags != null && attacker.Tags != null && attacker.Tags.Overlaps(damageImmunityFromTags))
										{
											defenders[i].DamageReduced += damageTaken;
											damageTaken = 0;
										}
										else
										{
											int combatDamageClamp = defender.CombatDamageClamp;
											if (combatDamageClamp > 0 && combatDamageClamp < damageTaken)
											{
												int clamped = damageTaken - combatDamageClamp;
												defenders[i].DamageReduced += clamped;
												damageTaken -= clamped;
											}
										}
									}
									defenders[i].DamageTakenThisRound += damageTaken;
									damageToDefenders += damageTaken;
									ref bool receivedLethalDamage = ref defenders[i].ReceivedLethalDamage;
									// Lethal is judged against the defender's health before this
									// hit, or by Deadly when any damage lands. Once set, the flag
									// stays set for the rest of the combat.
									receivedLethalDamage = receivedLethalDamage || damageTaken >= health || (attacker.Deadly && damageTaken > 0);
									ref bool isAlive = ref defenders[i].IsAlive;
									isAlive = isAlive && !defenders[i].ReceivedLethalDamage;
									if (damage <= 0)
									{
										break;
									}
									// overrunDamage is a field, so it adds up across defenders and
									// rounds.
									overrunDamage += damage;
								}
								else if (laneDamageReduction > 0)
								{
									int reduced = XMath.Min(damage, laneDamageReduction);
									defenders[i].DamageReduced += reduced;
									damage -= reduced;
									if (damage <= 0)
									{
										break;
									}
								}
								// Worked example: the player has 5 health, 2 damage already landed
								// this round, and 4 more comes in. That leaves 3, so damage is cut
								// to 2 and the player stays at 1. The flag is passed on to the
								// health change below.
								if (cantReduceBelowOne)
								{
									int remainingPlayerHealth = defendingPlayerHealth - damageToPlayers;
									if (damage >= remainingPlayerHealth)
									{
										savedByCantReduceBelowOne = true;
										damage = XMath.Max(remainingPlayerHealth - 1, 0);
										if (damage <= 0)
										{
											break;
										}
									}
								}
								// Defy death is only looked up for a hit that would reach the
								// player's remaining health. If a card is found, the hit is
								// cancelled and the card is passed to
								// ModifyHealthForResolveCombat.
								if (hasDefyDeath)
								{
									int remainingPlayerHealth = defendingPlayerHealth - damageToPlayers;
									if (damage >= remainingPlayerHealth)
									{
										defyDeathCard = defenders[i].DefendingPlayer.GetDefyDeath(sgame, defenders[i].DefendingPlayer.Index);
										if (defyDeathCard != null)
										{
											damage = 0;
										}
									}
								}
								// All player damage is added up against the primary player's
								// health. It is also recorded per actual defending player index,
								// for artifact damage and triggers.
								damageToPlayers += damage;
								if (damage > 0 && defenders[i].DefendingPlayer != null)
								{
									accumulateDefendingPlayerStat(ref playerDamageByIndex, defenders[i].DefendingPlayer.Index, damage);
								}
							}
						}
					}
					// Lifesteal heals the attacker by all the damage it dealt this round, but only
					// if it struck and no defender's hit this round or earlier was lethal. The
					// delta combines this healing with the damage the attacker took.
					int lifetapReceived = ((HasLifeSteal(attacker) & attackerStrikes & attackerAlive) ? (damageToDefenders + damageToPlayers) : 0);
					int attackerHealthDelta = lifetapReceived - damageToAttacker;
					SCreature.HealthModify(ref attackerBaseHealth, baseHealthMax, ref attackerTemporaryHealth, temporaryHealthMax, attackerHealthDelta);
					// Lifelink needs the attacking player's health read at the start of the round
					// to be above zero. It goes to the attacking player as a health change later
					// in the round.
					int attackerLifeLink = ((HasLifeLink(attacker) & attackerStrikes && attackingPlayerHealth > 0) ? (damageToDefenders + damageToPlayers) : 0);
					int chosenPlayerHealthDelta = attackerLifeLink;
					int defenderLifeLinkTotal = 0;
					for (int i = 0; i < defenders.Length; i++)
					{
						SCreature defender = defenders[i].Defender;
						if (defender != null)
						{
							if (defenders[i].StrikesThisRound)
							{
								// A defender with lifesteal heals by what it dealt to the
								// attacker, but only while it is still alive after the attacker's
								// hits this round.
								defenders[i].RegenThisRound = ((HasLifeSteal(defender) && defenders[i].IsAlive) ? defenders[i].DamageDealtThisRound : 0);
								// Defender lifelink is only recorded while the defending player
								// survives this round's player damage. It is kept per defender so
								// each one gets its own lifetap effect.
								if (HasLifeLink(defender) && defendingPlayerHealth > damageToPlayers)
								{
									int damageDealtThisRound = defenders[i].DamageDealtThisRound;
									if (damageDealtThisRound > 0)
									{
										accumulateDefendingPlayerStat(ref defenderLifeLinkByIndex, i, damageDealtThisRound);
										defenderLifeLinkTotal += damageDealtThisRound;
									}
								}
							}
							// The defender's healing and damage taken this round are combined into
							// one health change, bounded by the base and temporary maximums.
							int healthModification = defenders[i].RegenThisRound - defenders[i].DamageTakenThisRound;
							SCreature.HealthModify(ref defenders[i].BaseHealth, defenders[i].BaseHealthMax, ref defenders[i].TemporaryHealth, defenders[i].TemporaryHealthMax, healthModification);
						}
					}
					// The defending player's health change is the defenders' lifelink minus the
					// damage that reached players.
					int defendingPlayerHealthDelta = defenderLifeLinkTotal - damageToPlayers;
					// Lethal damage sets health to zero after the health changes above, so
					// lifesteal cannot save a creature that took a lethal or Deadly hit.
					if (attackerReceivedLethalDamage)
					{
						attackerBaseHealth = 0;
						attackerTemporaryHealth = 0;
					}
					for (int i = 0; i < defenders.Length; i++)
					{
						if (defenders[i].ReceivedLethalDamage)
						{
							defenders[i].BaseHealth = 0;
							defenders[i].TemporaryHealth = 0;
						}
					}
					// The simulated health goes back to the real entities only after both sides
					// are settled, and before any trigger fires.
					attacker.BaseHealth = attackerBaseHealth;
					attacker.TemporaryHealth = attackerTemporaryHealth;
					for (int i = 0; i < defenders.Length; i++)
					{
						if (defenders[i].Defender != null)
						{
							defenders[i].Defender.BaseHealth = defenders[i].BaseHealth;
							defenders[i].Defender.TemporaryHealth = defenders[i].TemporaryHealth;
						}
					}
					if (presentation.IsActive)
					{
						// The timeline moves forward by the longest damage animation, so the
						// presentation for what follows starts after every damage effect.
						float longestDamageTime = 0f;
						int attackerHealth = attackerBaseHealth + attackerTemporaryHealth;
						int lifeDelta = attackerHealth - attackerHealthAtStartOfRound;
						float damageTime = dealCombatDamageToCreature(sgame, presentation, attacker, creatureFromLane, attackerHealth, lifeDelta, damageToAttacker, damageReduced, lifetapReceived, 0f);
						longestDamageTime = XMath.Max(longestDamageTime, damageTime);
						for (int i = 0; i < defenders.Length; i++)
						{
							if (defenders[i].Defender != null)
							{
								int health = defenders[i].Health;
								float defenderDamageTime = dealCombatDamageToCreature(sgame, presentation, defenders[i].Defender, attacker, health, health - defenders[i].HealthAtStartOfRound, defenders[i].DamageTakenThisRound, defenders[i].DamageReduced, defenders[i].RegenThisRound, 0f);
								longestDamageTime = XMath.Max(longestDamageTime, defenderDamageTime);
							}
						}
						List<SCardAbility> savedAbilities = null;
						if (cantReduceBelowOne)
						{
							savedAbilities = new List<SCardAbility>();
							foreach (SPlayer player in sgame.players)
							{
								if (player.TeamIndex == defendingTeamPrimaryPlayer.TeamIndex)
								{
									List<SCardAbility> playerSavedAbilities = Player.CaptureSavedByCantTakeDamageBelowOne(player);
									if (playerSavedAbilities != null)
									{
										savedAbilities.AddRange(playerSavedAbilities);
									}
								}
							}
						}
						presentation.IncrementCurrentTime(longestDamageTime);
					}
					// The attacker's lifelink effect is shown going to its owner before the
					// player's health is actually changed below.
					if (attackerLifeLink > 0)
					{
						sequenceLifetap(presentation, attacker, attackerLifeLink);
					}
					if (defenderLifeLinkByIndex != null)
					{
						foreach (KeyValuePair<int, int> lifeLink in defenderLifeLinkByIndex)
						{
							sequenceLifetap(presentation, defenders[lifeLink.Key].Defender, lifeLink.Value);
						}
					}
					// The attacking player's change has no source entity. The defending player's
					// change names the attacker as source and carries the below-one flag and the
					// defy death card.
					attackingPlayerHealth = attackingPlayer.ModifyHealthForResolveCombat(sgame, NullSEntity.Instance, chosenPlayerHealthDelta, false, null);
					defendingPlayerHealth = defendingTeamPrimaryPlayer.ModifyHealthForResolveCombat(sgame, attacker, defendingPlayerHealthDelta, savedByCantReduceBelowOne, defyDeathCard);
					// Each damaged player's artifacts take the same amount of combat damage that
					// player took from the attacker this round.
					if (playerDamageByIndex != null)
					{
						foreach (KeyValuePair<int, int> playerDamage in playerDamageByIndex)
						{
							int artifactDamage = playerDamage.Value;
							if (artifactDamage > 0)
							{
								SPlayer damagedPlayer = sgame.GetPlayer(playerDamage.Key);
								if (damagedPlayer != null)
								{
									damagedPlayer.DealDamageToArtifacts(sgame, attacker, artifactDamage);
								}
							}
						}
					}
					// Each set pairs the combat-specific trigger with the general one, so a single
					// activation reaches abilities listening to either.
					TriggerSet takeDamageTriggers = new TriggerSet(Trigger.TakeCombatDamage, Trigger.TakeDamage);
					TriggerSet dealDamageToCreatureTriggers = new TriggerSet(Trigger.DealCombatDamageToCreature, Trigger.DealDamage);
					TriggerSet dealDamageToPlayerTriggers = new TriggerSet(Trigger.DealCombatDamageToPlayer, Trigger.DealDamage);
					for (int i = 0; i < defenders.Length; i++)
					{
						// DamageDealtThisRound is damage from this defender to the attacker. The
						// defender gets the dealt trigger and the attacker gets the taken trigger,
						// both with the same amount.
						if (defenders[i].DamageDealtThisRound > 0)
						{
							IDictionary<string, object> dealtValues = EvalValueStore.Create();
							dealtValues["DamageDealt"] = defenders[i].DamageDealtThisRound;
							SAbilities.TriggerAbilities(new SActivationContext(sgame, defenders[i].Defender, dealDamageToCreatureTriggers, attacker, dealtValues));
							IDictionary<string, object> takenValues = EvalValueStore.Create();
							takenValues["DamageTaken"] = defenders[i].DamageDealtThisRound;
							SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, takeDamageTriggers, defenders[i].Defender, takenValues));
							ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToCreature(sgame, defenders[i].Defender, attacker, defenders[i].DamageDealtThisRound, presentation));
							ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, attacker, defenders[i].DamageDealtThisRound, presentation));
						}
						// DamageTakenThisRound is damage from the attacker to this defender,
						// reported the other way round.
						if (defenders[i].DamageTakenThisRound > 0)
						{
							IDictionary<string, object> dealtValues = EvalValueStore.Create();
							dealtValues["DamageDealt"] = defenders[i].DamageTakenThisRound;
							SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, dealDamageToCreatureTriggers, defenders[i].Defender, dealtValues));
							IDictionary<string, object> takenValues = EvalValueStore.Create();
							takenValues["DamageTaken"] = defenders[i].DamageTakenThisRound;
							SAbilities.TriggerAbilities(new SActivationContext(sgame, defenders[i].Defender, takeDamageTriggers, attacker, takenValues));
							ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToCreature(sgame, attacker, defenders[i].Defender, defenders[i].DamageTakenThisRound, presentation));
							ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, defenders[i].Defender, defenders[i].DamageTakenThisRound, presentation));
						}
					}
					// Player damage triggers only fire in a round where the attacker actually
					// struck, one per damaged player index.
					if (attackerStrikes && playerDamageByIndex != null)
					{
						foreach (KeyValuePair<int, int> playerDamage in playerDamageByIndex)
						{
							int damageDealt = playerDamage.Value;
							if (damageDealt > 0)
							{
								SPlayer damagedPlayer = sgame.GetPlayer(playerDamage.Key);
								IDictionary<string, object> dealtValues = EvalValueStore.Create();
								dealtValues["DamageDealt"] = damageDealt;
								SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, dealDamageToPlayerTriggers, damagedPlayer, dealtValues));
								ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToPlayer(sgame, attacker, damagedPlayer, damageDealt, presentation));
								ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, damagedPlayer, damageDealt, presentation));
							}
						}
					}
					// PropertyChanged fires only when total health differs from the start of the
					// round. Damage that was fully offset by lifesteal therefore fires nothing.
					if (attackerHealthAtStartOfRound != attackerBaseHealth + attackerTemporaryHealth)
					{
						SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PropertyChanged, attacker));
					}
					for (int i = 0; i < defenders.Length; i++)
					{
						SCreature defender = defenders[i].Defender;
						if (defender != null && defenders[i].HealthAtStartOfRound != defenders[i].Health)
						{
							SAbilities.TriggerAbilities(new SActivationContext(sgame, defender, Trigger.PropertyChanged, defender));
						}
					}
					// Draining the queue inside the round loop lets abilities set off by round 0
					// resolve before round 1 reads health again.
					ProcessTriggerQueue(sgame, false);
				}
				// Post-combat triggers fire once, after both rounds. The attack trigger names the
				// defending player when there is no creature, while the defend trigger needs a
				// creature and a defending player.
				for (int i = 0; i < defenders.Length; i++)
				{
					SCreature defender = defenders[i].Defender;
					ISEntity defenderEntity = defender;
					SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PostCombatAttack, defenderEntity ?? defenders[i].DefendingPlayer, attackerLaneIndex, defenders[i].LaneIndex));
					if (defender != null && XDebug.Verify(defenders[i].DefendingPlayer != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3740))
					{
						SAbilities.TriggerAbilities(new SActivationContext(sgame, defender, Trigger.PostCombatDefend, attacker, defenders[i].LaneIndex, attackerLaneIndex));
					}
				}
				// Set after the rounds and post-combat triggers, whatever the outcome.
				attacker.AttackedThisTurn = true;
				if (presentation.IsActive)
				{
					// The unwind animations are placed from the moment combat started. The time is
					// then moved to that start plus the longest defender unwind.
					presentation.SetCurrentTime(presentationStartTime);
					float longestUnwindTime = 0f;
					if (attacker.IsAlive && attacker.IsInPlay(sgame))
					{
						bool hadDefender = creatureFromLane != null;
						int laneLine = attacker.GetLaneLine();
						// Flags and ids are copied into locals now, so the callback uses the
						// attacker's state as of this point in the simulation.
						SCreature.CreatureFlags creatureFlags = attacker.flags;
						Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);
						IID attackerIid = attacker.Iid;
						IID defenderIid = ((creatureFromLane != null) ? creatureFromLane.Iid : IID.Invalid);
						int defendingTeamIndex = defendingTeam.TeamIndex;
						int defenderLane = primaryLaneIndex;
						AttackAnimationSpec attackAnimationSpec = Combat.GetAttackAnimationSpec(animationAttackPower);
						int attackerBlockTime = 0;
						// A creature target and an attack on the player use different unwind
						// lengths. The callbacks below check that the animation they start has
						// this same length.
						float seqAnimLen = (hadDefender ? attackAnimationSpec.AttackUnwindTime : attackAnimationSpec.AttackPlayerUnwindTime);
						presentation.Sequence(attackerIid, PresentationChannel.Position | PresentationChannel.Property, 0f, seqAnimLen, delegate
						{
							Creature attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
							if (XDebug.Verify(Creature.IsValid(attackerCreature), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3780))
							{
								attackerCreature.Flags = creatureFlags;
								attackerCreature.PresentationFlags = presentationFlags;
								if (hadDefender)
								{
									Creature defenderCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(defenderIid);
									XDebug.Verify(attackerCreature.EndAttackCreatureAnimation(defenderCreature, attackerLaneIndex, defenderLane, animationAttackPower, laneLine) == seqAnimLen, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3787);
								}
								else
								{
									Lane lane = GameController.GetTeam(defendingTeamIndex).GetLaneByIndex(defenderLane);
									XDebug.Verify(attackerCreature.EndAttackPlayerAnimation(lane, animationAttackPower, laneLine) == seqAnimLen, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3793);
								}
							}
						});
						longestUnwindTime = XMath.Max(longestUnwindTime, attackerBlockTime);
					}
					if (defenders != null)
					{
						for (int i = 0; i < defenders.Length; i++)
						{
							SCreature defender = defenders[i].Defender;
							// Only defenders that are alive and still in play get the
							// defend-impact animation.
							if (defender != null && defender.IsAlive && defender.IsInPlay(sgame))
							{
								IID attackerPlayerIid = attackingPlayer.Iid;
								IID defenderIid = defender.Iid;
								int laneLine = defender.GetLaneLine();
								AttackAnimationSpec attackAnimationSpec = Combat.GetAttackAnimationSpec(animationAttackPower);
								float impactTime = attackAnimationSpec.DefendHandleImpactTime;
								float seqAnimLen = attackAnimationSpec.DefendHandleImpactTime + attackAnimationSpec.DefendHandleImpactUnwindTime;
								presentation.Sequence(defenderIid, PresentationChannel.Position | PresentationChannel.Property, 0f, seqAnimLen, delegate
								{
									Creature defenderCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(defenderIid);
									Player attackingPlayerObject = SceneSingleton<GameController>.Instance.GetObject<Player>(attackerPlayerIid);
									if (XDebug.Verify(defenderCreature != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3821))
									{
										if (XDebug.Verify(attackingPlayerObject != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3821))
										{
											Lane lane = attackingPlayerObject.GetLaneByIndex(attackerLaneIndex);
											defenderCreature.DefendAnimationEnd(lane, animationAttackPower, laneLine);
										}
									}
								});
								longestUnwindTime = XMath.Max(longestUnwindTime, impactTime);
							}
						}
					}
					presentation.SetCurrentTime(presentationStartTime + longestUnwindTime);
				}
				// A dead attacker is killed before any defender, and every creature defender then
				// gets CombatKill against it.
				if (!attacker.IsAlive)
				{
					GameSimulator.KillCreature(sgame, attacker, false);
					foreach (DefenderContext defenderContext in defenders)
					{
						if (defenderContext.Defender != null)
						{
							SAbilities.TriggerAbilities(new SActivationContext(sgame, defenderContext.Defender, Trigger.CombatKill, attacker));
							ScenarioScript.FireEvent(GameScriptContext.CombatKill(sgame, defenderContext.Defender, attacker, presentation));
						}
					}
				}
				// Each creature defender whose context is no longer alive is killed, and the
				// attacker gets one CombatKill per kill.
				foreach (DefenderContext defenderContext in defenders)
				{
					if (defenderContext.Defender != null && !defenderContext.IsAlive)
					{
						GameSimulator.KillCreature(sgame, defenderContext.Defender, false);
						SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.CombatKill, defenderContext.Defender));
						ScenarioScript.FireEvent(GameScriptContext.CombatKill(sgame, attacker, defenderContext.Defender, presentation));
					}
				}
				// Blast only happens if the attacker struck in at least one round, and uses the
				// value read in the last round in which it did.
				if (attackerStruck && blastDamage > 0)
				{
					List<ISEntity> blastTargets = new List<ISEntity>();
					// Blast targets the live creatures in the lanes on either side of the primary
					// lane on the defending team. For primary lane 2, that is lanes 1 and 3.
					SCreature neighbour = defendingTeam.GetCreatureFromLane(primaryLaneIndex - 1);
					if (neighbour != null && neighbour.IsAlive)
					{
						blastTargets.Add(neighbour);
					}
					neighbour = defendingTeam.GetCreatureFromLane(primaryLaneIndex + 1);
					if (neighbour != null && neighbour.IsAlive)
					{
						blastTargets.Add(neighbour);
					}
					if (blastTargets.Count > 0)
					{
						// The blast gets its own presentation: one projectile per target, then a
						// centre effect on the primary lane that holds the primary defender for
						// the same length.
						if (presentation.IsActive)
						{
							using Presentation blastPresentation = Presentation.Build(sgame, "BlastPresentation");
							IID attackerIid = attacker.Iid;
							IID primaryLaneIid = defendingTeam.GetLaneEntity(primaryLaneIndex).Iid;
							IID primaryDefenderIid = ((creatureFromLane != null) ? creatureFromLane.Iid : IID.Invalid);
							foreach (ISEntity target in blastTargets)
							{
								sequenceBlastProjectile(blastPresentation, primaryLaneIid, target.Iid);
							}
							blastPresentation.Block(primaryDefenderIid, PresentationChannel.Position | PresentationChannel.Fx, 0f, GlobalSingleton<GameDatabase>.Instance.uiData.BlastCenterFxTime);
							blastPresentation.Sequence(primaryLaneIid, PresentationChannel.Fx, 0f, GlobalSingleton<GameDatabase>.Instance.uiData.BlastCenterFxTime, delegate
							{
								Creature creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(attackerIid);
								Lane lane = SceneSingleton<GameController>.Instance.TryGetObject<Lane>(primaryLaneIid);
								if (creature != null && lane != null)
								{
									creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.BlastCenterFx, lane);
								}
							});
						}
						// Blast damage goes to all targets together, passing whether the attacker
						// has Piercing.
						HarmOrHealEffect.Activate(sgame, attackingPlayer, attacker, blastTargets, blastDamage, -1, attacker.HasEffectFlag(CardEffectFlag.Piercing), true, sgame.AllPlayersRevealedFlags, true);
					}
				}
				if (presentation.IsActive)
				{
					// The children are merged back into the main timeline, and the attacker's
					// flags are shown again once everything else has played.
					presentation.MergeChildren();
					presentation.UpdateTimeToCurrent(0f);
					if (attacker.IsAlive && attacker.IsInPlay(sgame))
					{
						SCreature.CreatureFlags creatureFlags = attacker.flags;
						Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);
						IID attackerIid = attacker.Iid;
						presentation.Sequence(attackerIid, PresentationChannel.Property, 0f, 0.01f, delegate
						{
							Creature attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
							if (XDebug.Verify(Creature.IsValid(attackerCreature), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3935))
							{
								attackerCreature.Flags = creatureFlags;
								attackerCreature.PresentationFlags = presentationFlags;
							}
						});
					}
				}
			}

			/// <summary>
			/// Queues an effect that carries the regen amount from the creature to its owner's
			/// player object. Nothing is queued while the presentation is inactive or the effect
			/// prefab is missing.
			/// </summary>
			private static void sequenceLifetap(Presentation presentation, SCreature screature, int regen)
			{
				if (!presentation.IsActive)
				{
					return;
				}
				SGame game = screature.SGame;
				FxRoot lifeTapFx = GlobalSingleton<GameDatabase>.Instance.prefabs.LifeTapFx;
				if (!XDebug.Verify(lifeTapFx != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3954))
				{
					return;
				}
				// The owner index is read now, so the callback can find the player object later
				// without touching the simulation.
				SPlayer owner = game.GetPlayer(screature.GetPlayerIdx(game));
				int playerIndex = owner.Index;
				IID creatureIid = screature.Iid;
				presentation.Sequence(creatureIid, PresentationChannel.None, 0f, delegate
				{
					Creature creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
					Player playerObject = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(creature != null && playerObject != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3965))
					{
						creature.PlayFxFromPrefab(lifeTapFx, playerObject, regen);
					}
				});
			}

			/// <summary>
			/// A null or dead creature never strikes. A first striker strikes only in round 0 and
			/// any other creature only in round 1, so each creature strikes at most once per
			/// combat.
			/// </summary>
			private static bool creatureStrikes(SCreature creature, int combatRound)
			{
				if (creature == null || !creature.IsAlive)
				{
					return false;
				}
				if (!creature.FirstStrike)
				{
					return combatRound == 1;
				}
				return combatRound == 0;
			}

			/// <summary>
			/// These helpers treat a null creature as not having the property, for player-only
			/// defender slots.
			/// </summary>
			private static bool HasLifeSteal(SCreature screature)
			{
				return screature?.LifeSteal ?? false;
			}

			private static bool HasLifeLink(SCreature screature)
			{
				return screature?.LifeLink ?? false;
			}

			private static bool IsInvulnerable(SCreature screature)
			{
				return screature?.Invulnerable ?? false;
			}

			/// <summary>
			/// Focus counts only when the creature's own lane equals the given lane, and is 0
			/// otherwise.
			/// </summary>
			private static int GetFocus(SCreature screature, int otherLane)
			{
				if (screature == null || screature.Lane != otherLane)
				{
					return 0;
				}
				return screature.Focused;
			}

			/// <summary>
			/// Piercing ignores all reduction. Otherwise the defending creature's reduction is
			/// used, or the defending player's reduction when there is no creature.
			/// </summary>
			private static int CalculateDamageReduction(SCreature attacker, SCreature defender, SPlayer defendingPlayer)
			{
				bool piercing = attacker != null && attacker.HasEffectFlag(CardEffectFlag.Piercing);
				int result = 0;
				if (!piercing)
				{
					result = ((defender != null) ? defender.DamageReduction : defendingPlayer.DamageReduction);
				}
				return result;
			}
		}
	}
}
