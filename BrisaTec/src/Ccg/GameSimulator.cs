using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

#if !THUNDERCACHE
namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		#region Effect and Damage Simulation
		
		#region Destroy

		static string destroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish=false)
		{
			string err = SimulateDestroyEnchantment(sgame, slaneEnchantment, banish);
			if (err != null)
				return err;
			if(!sgame.IsPresentation)
				return null;

			using(Presentation presentation = Presentation.Build(sgame, "GameSimulator.destroyEnchantment"))
			{
				SPlayer pContainer = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];
				bool removeFromPlay = banish || slaneEnchantment.IsEphemeral;
				int controllerIdx = pContainer.Index;
				IID enchantmentIid = slaneEnchantment.Iid;
				SAbilities abilities = slaneEnchantment.Abilities.Clone();
				float sequenceLength = GameDatabase.Instance.uiData.LaneEnchFadePeriod + (removeFromPlay ? 0.0f : GameDatabase.Instance.uiData.GraveyardAddTimeSec) + 0.1f;
				presentation.Sequence(enchantmentIid, PresentationChannel.Position, 0.0f, sequenceLength, () =>
				{
					Player player = GameController.GetPlayer(controllerIdx);
					LaneEnchantment laneEnchantment = GameController.Instance.GetObject<LaneEnchantment>(enchantmentIid);
					if (laneEnchantment != null && player != null)
					{
						if (removeFromPlay)
						{
							laneEnchantment.BanishFromGame();
						}
						else
						{
							player.RemoveEnchantmentFromLane(laneEnchantment);
							laneEnchantment.OverwriteAbilities(abilities);
							laneEnchantment.SendToGraveyard();
						}
					}
				});
			}
			return null;
		}

		public static string SimulateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier, bool banish, bool destroyStack, ref List<SPlayerModifier.PlayerModifierToDestroy> toDestroy)
		{
			if (splayerModifier != null)
			{
				SPlayerModifier childplayerModifier = splayerModifier.SubEntity as SPlayerModifier;
				int slotIndex = splayerModifier.SlotIndex;

				SPlayer splayer = sgame.players[splayerModifier.GetPlayerIdx(sgame)];
				if (splayer == null)
				{
					return "SimulateDestroyPlayerModifier() null controller";
				}

				if (!XDebug.Verify(splayer.PlayerModifierSlots.IsValidIdx(slotIndex) && splayer.PlayerModifiers.IsValidIdx(slotIndex)))
				{
					return "SimulateDestroyPlayerModifier() slot index invalid.";
				}
				if (!XDebug.Verify(splayer.PlayerModifiers[slotIndex] == splayerModifier))
				{
					return "SimulateDestroyPlayerModifier() player modifier was not top of stack";
				}
				if (splayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier)
				{
					banish = true;
				}
				TriggerSet triggerSet = new TriggerSet(Trigger.LeavePlay);
				if (!banish)
				{
					triggerSet |= Trigger.Death;
				}
				string err = SAbilities.TriggerAbilities(new SActivationContext(sgame, splayerModifier, triggerSet, splayerModifier));
				if (err != null)
				{
					return "invalid OnDeath action: " + err;
				}

				if (toDestroy == null)
				{ 
					toDestroy = new List<SPlayerModifier.PlayerModifierToDestroy>();
				}
				toDestroy.Add(new SPlayerModifier.PlayerModifierToDestroy(splayerModifier.Iid, splayerModifier.Abilities.Clone()));

				splayer.SetPlayerModifier(sgame, null, slotIndex);

				bool destroyCard = banish || splayerModifier.IsEphemeral;
				if (sgame.IsPopulateOnReload)
				{
					SCard card = splayerModifier.SCard;
					if (card != null)
						GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags, destroyCard ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
				}
				if (destroyCard)
				{
					sgame.RemoveEntity(splayerModifier.SCard.Iid);
				}
				else
				{
					sgame.GetPlayer(splayerModifier.OwnerIndex).SendCardToGraveyard(sgame, splayerModifier.SCard);
				}

				sgame.RemoveEntity(splayerModifier.Iid);

				if (childplayerModifier != null)
				{
					splayer.SetPlayerModifier(sgame, childplayerModifier, slotIndex);
				}

				if (childplayerModifier != null && destroyStack)
				{
					err = SimulateDestroyPlayerModifier(sgame, childplayerModifier, banish, destroyStack, ref toDestroy);
					if (err != null)
						return err;
				}
				else
				{
					splayer.ShiftPlayerModifiers();
				}
			}

			return null;
		}

		static string destroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier, bool banish = false)
		{
			if (!XDebug.Verify(splayerModifier != null))
				return "destroyPlayerModifier - null player modifier";

			int playerIndex = splayerModifier.GetPlayerIdx(sgame);
			List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = null;
			string err = SimulateDestroyPlayerModifier(sgame, splayerModifier, banish, false, ref toDestroy);
			if (err != null)
				return err;

			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, "destroyPlayerModifier"))
				{
					PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, toDestroy, banish, presentation);
				}
			}

			return null;
		}
		
		public static string ValidateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier)
		{
			if( splayerModifier == null )
				return "invalid player modifier";
			if( splayerModifier.SCard == null )
				return "player modifier null card";
			if( splayerModifier.SCard.owner < 0 || splayerModifier.SCard.owner >= sgame.players.Count ) 
				return "player modifier card invalid owner";
			SPlayer sPlayer = sgame.GetPlayer(splayerModifier.GetPlayerIdx(sgame));
			if( sPlayer == null )
				return "invalid splayer";
			if( !sPlayer.PlayerModifiers.IsValidIdx(splayerModifier.SlotIndex) )
				return "invalid player modifier slot index";
			return null;
		}

		static string SimulateDestroyArtifact(SGame sgame, SPlayerModifier sartifact, bool banish=false)
		{
			string err = ValidateDestroyPlayerModifier(sgame, sartifact);
			if( err != null ) 
				return err;

			SPlayer player = sgame.players[sartifact.GetPlayerIdx(sgame)];
			if( player == null )
				return "SimulateDestroyArtifact null controller";
			
			TriggerSet triggerSet = new TriggerSet(Trigger.LeavePlay);
			if (!banish)
				triggerSet |= Trigger.Death;
			if (sgame.IsPopulateOnReload)
			{
				SCard card = sartifact.SCard;
				if (card != null)
					GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags, (banish || sartifact.IsEphemeral) ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
			}
			err = SAbilities.TriggerAbilities(new SActivationContext(sgame, sartifact, triggerSet, sartifact));
			if( err != null ) 
				return "invalid OnDeath action: " + err;
			
			player.RemovePlayerModifier(sgame, sartifact);
			if( banish || sartifact.IsEphemeral )
			{
				sgame.RemoveEntity(sartifact.SCard.Iid);
			}
			else
			{
				sgame.players[sartifact.SCard.owner].SendCardToGraveyard(sgame, sartifact.SCard);
			}

			return null;
		}



		public static string DestroyPlayerModifier(SGame sgame, SPlayerModifier sartifact, bool banish = false, bool playGenericDestroyFx = false)
		{
			if (sartifact != null)
			{
				if (sartifact.IsEphemeral)
				{
					banish = true;
				}
			}
			int playerIndex = sartifact.GetPlayerIdx(sgame);
			string err = SimulateDestroyArtifact(sgame, sartifact, banish);
			if( err != null ) 
				return err;
			
			List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = new List<SPlayerModifier.PlayerModifierToDestroy>();
			toDestroy.Add(new SPlayerModifier.PlayerModifierToDestroy(sartifact.Iid, sartifact.Abilities.Clone()));
			
			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, "DestroyPlayerModifier"))
				{
					if( presentation.IsActive )
						PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, toDestroy, banish, presentation, playGenericDestroyFx);
				}
			}

			return null;
		}

		private static string banishCard(SGame sgame, SCard scard)
		{
			if (!XDebug.Verify(scard.owner >= 0 && scard.owner < sgame.players.Count))
			{
				return "banishCard invalid owner.";
			}
			if (!XDebug.Verify(scard.CanBeBanished))
			{
				return "banishCard invalid card type";
			}
			SPlayer pCard = sgame.players[scard.owner];
			if (!pCard.TryRemoveCardFromHand(scard.Iid))
			{
				pCard.graveyard.Remove(sgame, scard);
			}

			using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishCard"))
			{
				if (sgame.IsPresentation)
				{
					GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
					IID cardIid = scard.Iid;
					float sequenceLength = uiData.ShowPlayedCardTime + uiData.CardBanishTime + 0.1f;
					presentation.Block(pCard.Iid, PresentationChannel.FocusCard, 0.0f, sequenceLength);
					presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0.0f, sequenceLength, () =>
					{
						Card card = GameController.Instance.GetObject<Card>(cardIid);
						if (card != null)
						{
							if (card.ZoomLocked)
								card.BanishFromGame();
							else
							{
								card.SetActive(true);
								card.BeginAnimating();
								card.SetContainer(null, 0);
								Transform banishTarget = card.Owner != null ? card.Owner.BanishTarget : null;
								if (!XDebug.Verify(banishTarget != null))
								{
									banishTarget = card.transform;
								}
								AnimPath.Animate(card.gameObject, new AnimPath.Node[] { new AnimPath.Node(banishTarget.position, banishTarget.rotation, uiData.ShowPlayedCardTime) }, () =>
								{
									card.BanishFromGame();
								});
							}
						}
					});
				}
				else if (sgame.IsPopulateOnReload)
				{
					GameController.TrackCard(scard.owner, scard.owner, scard.iid, scard.Guid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
				}

				sgame.RemoveEntity(scard.Iid);
			}
			return null;
		}

		private static string banishCard(SGame sgame, SLibCardEntity libcard)
		{
			int playerIdx = libcard.GetPlayerIdx(sgame);
			if (!XDebug.Verify(playerIdx >= 0 && playerIdx < sgame.players.Count))
			{
				return "banishLibCard invalid owner.";
			}
			SPlayer player = sgame.players[playerIdx];
			SLibCard slibcard = new SLibCard();
			SCardAbility[] abilities = null;

			bool found = false;
			// Remove the first matching iid we find from the library.
			for (int i = 0; i < player.library.Count; ++i)
			{
				slibcard = player.library[i];
				if (slibcard.iid == libcard.Iid)
				{
					abilities = player.library.Recall(slibcard.iid);
					player.library.RemoveAt(i);
					found = true;
					break;
				}
			}
			if (!found)
			{
				return "banishLibCard not found.";
			}

			using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishLibCard"))
			{
				if (sgame.IsPresentation)
				{
					Library.PresentKnownList(presentation, player, 0.0f);

					GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
					IID cardIid = libcard.Iid;
					uint revealedFlags = sgame.AllPlayersRevealedFlags;
					CardFlags flags = slibcard.Flags;
					float sequenceLength = uiData.ShowPlayedCardTime + uiData.CardBanishTime;
					presentation.Block(player.Iid, PresentationChannel.FocusCard, 0.0f, sequenceLength);
					presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0.0f, sequenceLength, () =>
					{
						Player localPlayer = GameController.GetPlayer(playerIdx);
						if (XDebug.Verify(localPlayer != null))
						{
							Card card = localPlayer.Library.DrawCard(cardIid, slibcard.Data.guid, slibcard.BurnState, revealedFlags, revealedFlags, flags, false);
							if (card != null)
							{
								card.SetActive(true);
								card.BeginAnimating();
								card.SetContainer(null, 0);
								card.AddAbilities(abilities);
								Transform banishTarget = card.Owner != null ? card.Owner.BanishLibraryCardTarget : null;
								if (!XDebug.Verify(banishTarget != null))
								{
									banishTarget = card.transform;
								}
								AnimPath.Animate(card.gameObject, new AnimPath.Node[] { new AnimPath.Node(banishTarget.position, banishTarget.rotation, uiData.ShowPlayedCardTime) }, () =>
								{
									card.BanishFromGame();
								});
							}
						}
					});
				}
				else if (sgame.IsPopulateOnReload)
				{
					GameController.TrackCard(playerIdx, playerIdx, slibcard.iid, slibcard.Guid, slibcard.BurnState, slibcard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
				}
			}
			return null;
		}

		public static string KillCreature(SGame sgame, SCreature creature, bool banish = false)
		{
			bool hasKilled;
			return killCreature(sgame, creature, banish, out hasKilled);
		}
		
		public static string KillCreature(SGame sgame, SCreature creature, out bool success, bool banish = false)
		{
			return killCreature(sgame, creature, banish, out success);
		}

		public static string DestroyEnchantment(SGame sgame, SLaneEnchantment laneEnchantment, bool banish = false)
		{
			return destroyEnchantment(sgame, laneEnchantment, banish);
		}

		public static string Banish(SGame sgame, ISEntity entity, bool perform)
		{
			SCreature screature = entity as SCreature;
			if (screature != null)
			{
				if (!perform)
					return null;
				bool success;
				string err = killCreature(sgame, screature, true, out success);
				if (err != null)
					return err;
			}
			else
			{
				SLaneEnchantment slaneEnchantment = entity as SLaneEnchantment;
				if (slaneEnchantment != null)
				{
					if (!perform)
						return null;
					string err = destroyEnchantment(sgame, slaneEnchantment, true);
					if (err != null)
						return err;
				}
				else
				{
					SPlayerModifier sartifact = entity as SPlayerModifier;
					if (sartifact != null)
					{
						if (!perform)
							return null;
						string err = destroyPlayerModifier(sgame, sartifact, true);
						if (err != null)
							return err;
					}
					else
					{
						SCard scard = entity as SCard;
						if (scard != null)
						{
							if (!perform)
								return null;
							string err = banishCard(sgame, scard);
							if (err != null)
								return err;

						}
						else
						{
							SLibCardEntity libcard = entity as SLibCardEntity;
							if (libcard != null)
							{
								if (!perform)
									return null;
								string err = banishCard(sgame, libcard);
								if (err != null)
									return err;

							}
							else
							{
								return "Banish() - unhandled entity type";
							}
						}
					}
				}
			}
			return null;
		}

		#endregion // Destroy

		#region Combat

		static float dealCombatDamageToCreature(SGame sgame, Presentation presentation, SCreature screature, SCreature sattacker, int newHealth, int healthDelta, int damageTaken, int damageReduced, int lifeStolen, float sequenceTime)
		{
			IID creatureIid = screature.Iid;
			IID attackerIid = (sattacker != null) ? sattacker.Iid : IID.Invalid;
			IID cardIid = IID.Invalid;
			if (screature.HasCard)
			{
				cardIid = screature.SCard.Iid;
			}

			float healthUpdateLength = GameDatabase.Instance.uiData.CreatureHealthModifySec;
			float combatDamageLength = 0.0f;

			if (screature.IsInPlay(sgame))
			{
				if (healthDelta != 0 || damageReduced > 0)
				{
					presentation.Sequence(creatureIid, PresentationChannel.Property, sequenceTime, healthUpdateLength, () =>
					{
						Creature attacker = GameController.Instance.TryGetObject<Creature>(attackerIid);
						Creature creature = GameController.Instance.GetObject<Creature>(creatureIid);
						
						if (XDebug.Verify(creature != null))
						{
							if (healthDelta != 0)
							{
								creature.ModifyHealth(newHealth, healthUpdateLength);
							}
							if (lifeStolen > 0 && attacker != null)
							{
								attacker.PlayFxFromPrefab(GameDatabase.Instance.prefabs.CreatureLifeStealFxDefault, creature, lifeStolen);
							}
							if (damageReduced > 0)
							{
								creature.PlayFxFromPrefab(GameDatabase.Instance.prefabs.ThickSkinnedFx, attacker, damageReduced);
							}
						}
						if (cardIid.IsValid && (healthDelta != 0))
						{
							GameController.Instance.GetObject<Card>(cardIid).SetHealth(newHealth);
						}
					});
					combatDamageLength = combatDamageLength + healthUpdateLength;
					sequenceTime = sequenceTime + healthUpdateLength;
				}
			}
			return combatDamageLength;
		}

		static float dealCombatDamageToPlayer(Presentation presentation, SPlayer splayer, int newHealth, int healthDelta, List<SCardAbility> savingAbilities, float sequenceTime, bool overrun = false)
		{
			int playerIndex = splayer.Index;
			float playerHealthUpdateLength = 0.0f;
			{
				if (healthDelta != 0 || (savingAbilities != null && savingAbilities.Count > 0))
				{
					presentation.Sequence(splayer.Iid, PresentationChannel.PlayerHealth, sequenceTime, 0.5f, () =>
					{
						Player player = GameController.GetPlayer(playerIndex);
						if (XDebug.Verify(player != null))
						{
							if( healthDelta != 0 )
								player.ModifyHealth(newHealth, healthDelta);
							player.PresentSavedByCantTakeDamageBelowOne(savingAbilities);
						}
					});

					playerHealthUpdateLength = playerHealthUpdateLength + 0.5f;
				}
			}
			return playerHealthUpdateLength;
		}

		public static List<int> GetAttackLanes(SCreature attacker, STeam defendingTeam, int lane)
		{
			List<int> lanes = new List<int>();
			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				// attacking lanes should include the left, middle, and right.
				for (int i = attacker.Lane - 1; i < attacker.Lane + 2; i++)
				{
					if (defendingTeam.lanes.IsValidIdx(i))
					{
						lanes.Add(i);
					}
				}
			}
			else
			{
				lanes.Add(lane); // the lane we clicked on.
			}
			return lanes;
		}


		/// <summary>
		/// Perform an attack and all its game logic and populate the given presentation according to that performance.
		/// </summary>
		static string ResolveAttack(SGame sgame, SPlayer attPlayer, SCreature attacker, ActionTarget target, Presentation presentation, bool isLocalUIAction)
		{
			SCreature defender = GetTargetCreature(sgame, target);
			if(defender == null)
				return "invalid Attack action: invalid creature defender"; 
			if(defender.lane != target.index)
				return "invalid Attack action: defender wasn't in expected lane";
			STeam defteam = defender.Team;
			if(defteam == null)
				return "invalid Attack action: invalid defender team";
			if(!attacker.CanAttackLane(sgame, defteam.TeamIndex, defender.lane))
				return "invalid Attack action: attacker cannot target defender";


			attacker.ConsumeAttackAction();
			CombatContext context = new CombatContext(sgame, attPlayer, attacker, defteam, defender.lane, GetAttackLanes(attacker, defteam, defender.lane));
			List<SCreature> revealedCreatures = null;
			tryRevealCreatureStealth(sgame, attacker, ref revealedCreatures);
			
			// Set up defenders and reveal stealth.
			resolveCombatPrepareDefenders(sgame, ref context, ref revealedCreatures);
			if(presentation.IsActive && revealedCreatures != null)
			{
				float presentLength = 0;
				foreach(SCreature screature in revealedCreatures)
				{
					presentLength = Mathf.Max(presentLength, Creature.PresentStealthCreatureReveal(sgame, screature, presentation));
				}
				presentation.IncrementCurrentTime(presentLength);
			}
			
			int preCombatAttackerLane = attacker.Lane;
			int preCombatDefenderLane = defender.Lane;

			context.ResolvePreCombatAttack();
			presentation.MergeChildren();
			context.CalculatePresentationAtackBuffs();

			if (presentation.IsActive)
			{
				// Client checks what animation type the attackers will use
				IID attackerIid = attacker.Iid;
				IID defenderIid = defender.Iid;
				SCreature.CreatureFlags attackerFlags = attacker.flags;
				Creature.PresentationFlag attackerPresentationFlags = attacker.GetPresentationFlags(sgame);
				ushort attackerStandardActions = attacker.StandardActions;
				ushort attackerMoveActions = attacker.MoveActions;
				int animAtkPow = context.PresentationAttack + context.PresentationAttackModifier;
				bool animAtkMod = context.PresentationAttackModifier > 0;

				float beginAttackLength = Combat.GetAttackCreatureTime(animAtkPow);
				presentation.Sequence(attackerIid, PresentationChannel.All, 0.0f, beginAttackLength, () =>
				{
					Creature attackingCreature = GameController.Instance.GetObject<Creature>(attackerIid);
					Creature defendingCreature = GameController.Instance.GetObject<Creature>(defenderIid);
					if (XDebug.Verify(attackingCreature != null && defendingCreature != null, "ResolveAttack() either attacking or defending creature were null prior to BeginAttackCreature()"))
					{
						{
							float animLength = Combat.BeginAttackCreature(attackingCreature, defendingCreature, preCombatAttackerLane, preCombatDefenderLane, animAtkPow, (context.overrunDamage > 0));
							XDebug.Verify(animLength.Approximately(beginAttackLength), "ResolveAttack() animLength != beginAttackLength");
						}
						// update creature states that might have gotten changed before combat started successfully (for Target Moves and OnMove)
						attackingCreature.Flags = attackerFlags;
						attackingCreature.PresentationFlags = attackerPresentationFlags;
						attackingCreature.StandardActions = attackerStandardActions;
						attackingCreature.MoveActions = attackerMoveActions;
						attackingCreature.Controller?.UpdateCreatureActionIndicators();


						attackingCreature.SetAttackBuff(animAtkPow, animAtkMod);
						// Client runs attacker fx
						FxUtil.Play(attackingCreature?.CardData?.AttackFx, attackingCreature);
					}
				});

				float beginDefendLength = Combat.GetDefendCreatureTime(animAtkPow);
				if(context.defenders.Length != 0)
				{
					for (int i = 0; i < context.defenders.Length; ++i)
					{
						SCreature sDefender = context.defenders[i].Defender;
						if (sDefender != null)
						{
							IID defid = sDefender.Iid;
							int defatk = context.defenders[i].PresentationAttack + context.defenders[i].PresentationAttackModifier;
							bool defatkmod = context.defenders[i].PresentationAttackModifier > 0;
							int deflane = context.defenders[i].LaneIndex;

							if (isLocalUIAction)
							{
								Creature card = GameController.Instance.GetObject<Creature>(defid);
								if (card != null)
								{
									card.PendingDefendCount++;
								}
							}
							presentation.Sequence(defid, PresentationChannel.All, 0.0f, beginDefendLength, () =>
							{
								Creature attackingCreature = GameController.Instance.GetObject<Creature>(attackerIid);
								Creature defendingCreature = GameController.Instance.GetObject<Creature>(defid);
								if (XDebug.Verify(attackingCreature != null && defendingCreature != null, "ResolveAttack() either attacking or defending creature were null prior to BeginDefend()"))
								{
									// Update counters
									if (isLocalUIAction)
									{
										defendingCreature.PendingDefendCount--;
									}
									// Update attack power for multiple defenders
									defendingCreature.SetAttackBuff(defatk, defatkmod);
									float animLength = Combat.BeginDefend(defendingCreature, attackingCreature, deflane, preCombatAttackerLane, animAtkPow);
									XDebug.Verify(animLength.Approximately(beginDefendLength));
									FxUtil.Play(defendingCreature?.CardData?.DefendFx, defendingCreature);
								}
							});
						}
					}
				}
				presentation.SetCurrentTime(beginAttackLength);
			}

			context.ResolveCombat();

			cancelSoftEndTurn(sgame, attPlayer, presentation);

			return null;
		}
		#endregion // Combat
		
		#endregion // Effect and Damage Simulation

		
	} // class GameSimulator
}
#endif
