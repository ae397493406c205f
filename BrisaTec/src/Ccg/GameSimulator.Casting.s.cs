/*
 * Validates and applies casting and activation actions against the simulation state, and queues
 * matching presentation steps for the UI. Artifact casts, spell and item casts, and ability
 * activations on creatures, artifacts, brands and the player's power each resolve the acting
 * player and entity first. They then reject bad input with an error string, change the state
 * (leaving the hand, paying costs, triggering abilities) and, when a presentation is active,
 * schedule delegates that replay the change on UI objects. Those delegates use values copied into
 * locals beforehand, because they run later. Each method returns null on success, or a message for
 * the first check or trigger step that failed.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	public partial class GameSimulator {
		#region ApplyCastArtifactCommon

		/// <summary>
		/// Checks run in this order: acting player, card found through GetTargetCard, Artifact
		/// type, presence in hand, affordable cost, then exactly one resolved target that is a
		/// player modifier slot.
		/// </summary>
		static string ApplyCastArtifactCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
			if (splayer == null) {
				return "invalid CastArtifact action: invalid acting player";
			}

			SCard scard = GetTargetCard(splayer, action.actor, true);
			if (scard == null) {
				return "invalid CastArtifact action: invalid card";
			}

			if (scard.CardData.type != CardType.Artifact) {
				return "invalid CastArtifact action: card is not a spell";
			}

			if (splayer.GetIndexInHand(scard) < 0) {
				XDebug.Log("Error: invalid CastArtifact action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
				return "invalid CastArtifact action: card is not in hand";
			}

			if (!splayer.CanPayCastingCost(scard)) {
				return "invalid CastArtifact action: cannot cast card";
			}

			ISEntity[] playerModifierSlotList = GetEntitiesFromActionTargets(sgame, action.targets);
			if (playerModifierSlotList == null) {
				return "invalid CastArtifact action: couldn't resolve target";
			}

			if (playerModifierSlotList.Length != 1) {
				return "invalid CastArtifact action: expected single target";
			}

			SPlayerModifierSlot splayerModifierSlot = playerModifierSlotList[0] as SPlayerModifierSlot;
			if (splayerModifierSlot == null) {
				return "invalid CastArtifact action: expected player modifier slot target";
			}
			// The slot must belong to the casting player's own index; a slot on another player is
			// rejected before any state changes.
			if (splayerModifierSlot.GetPlayerIdx(sgame) != splayer.GetPlayerIdx(sgame)) {
				return "invalid CastArtifact action: target slot not owned by casting player";
			}
			int slotIndex = splayerModifierSlot.SlotIndex;

			// The card leaves the hand and is revealed before the cost is paid and PlayCard
			// abilities fire, with the slot list as the activation targets.
			splayer.TryRemoveCardFromHand(scard);

			scard.RevealCardFaceToAllAndStealthToTeam(sgame);

			SActivationContext actContext = new SActivationContext(sgame, scard, Trigger.PlayCard, playerModifierSlotList);
			// The context is passed by ref, so cost payment can write into it before
			// TriggerAbilities reads it.
			splayer.PayCastingCost(sgame, scard, ref actContext);
			SAbilities.TriggerAbilities(actContext);

			// The slot is read after triggers have run. An empty slot gets the new modifier
			// directly. A slot holding a stacking artifact with the same CardData gets a new
			// modifier that wraps the old one. Any other occupant is destroyed, and the new
			// modifier goes into an open slot.
			SPlayerModifier replacedModifier = splayer.GetPlayerModifier(slotIndex);
			bool replacedModifierIsStackedArtifact = false;
			bool preReplacedModifierTriesReturn = false;
			SPlayerModifier stackedModifier = null;
			List<SPlayerModifier.PlayerModifierToDestroy> modifiersToDestroy = null;
			if (replacedModifier != null) {
				var effectFlags = replacedModifier.Abilities.GetEffectFlags(replacedModifier.CardData);
				// Stacking needs both the StackingArtifact flag on the existing modifier's
				// abilities and the very same CardData as the card being cast.
				replacedModifierIsStackedArtifact = (effectFlags.HasFlags(CardEffectFlag.StackingArtifact)) && (replacedModifier != null) && (replacedModifier.CardData == scard.CardData);
				if (replacedModifierIsStackedArtifact) {
					stackedModifier = new SPlayerModifier(sgame, scard, slotIndex);
					stackedModifier.SubEntity = replacedModifier;
					// The slot is cleared before SetPlayerModifier stores the new modifier,
					// leaving the old one reachable only as its SubEntity; HasAction is carried
					// over from the old modifier.
					splayer.PlayerModifiers[slotIndex] = null;
					stackedModifier.HasAction = replacedModifier.HasAction;
					splayer.SetPlayerModifier(sgame, stackedModifier, slotIndex);
				} else {
					// The flag is set when the replaced occupant's action target type is anything
					// other than PlayerModifier, and it is passed both to the destroy simulation
					// and to the destroy animation.
					if (replacedModifier.ActionTargetType != ActionTarget.Type.PlayerModifier) {
						preReplacedModifierTriesReturn = true;
					}
					{
						// The simulation fills modifiersToDestroy, which is handed later to
						// SequenceDestroyPlayerModifier; an error from it ends the cast with that
						// message.
						string destroySimulateError =
							SimulateDestroyPlayerModifier(sgame, replacedModifier,
								preReplacedModifierTriesReturn, true, ref modifiersToDestroy);
						if (destroySimulateError != null) {
							return destroySimulateError;
						}
					}
					// After a replacement, the new modifier goes wherever
					// GetOpenPlayerModifierSlotIndex points, which need not be the targeted slot;
					// a negative index fails verification and ends the cast.
					slotIndex = splayer.GetOpenPlayerModifierSlotIndex();
					if (!XDebug.Verify(slotIndex >= 0)) {
						return "Failed to find empty modifier slot";
					}
				}
			}

			// Covers both the empty-slot case and the replacement case; in the stacking case
			// stackedModifier was already created and placed above.
			if (stackedModifier == null) {
				stackedModifier = new SPlayerModifier(sgame, scard, slotIndex);
				splayer.SetPlayerModifier(sgame, stackedModifier, slotIndex);
			}

			// Animation happens only for a presentation game with an active presentation; during
			// populate-on-reload the card is only recorded by the tracker as InPlay.
			if ((sgame.IsPresentation) && (presentation.IsActive)) {
				// These snapshots are copied now because the delegates run later and must not
				// depend on the live SCard.
				IID cardIid = scard.Iid;
				int playerIndex = splayer.Index;
				uint cardRevealed = scard.revealed;
				uint cardRevealedStealth = scard.revealedStealth;

				// For example, with ShowCastArtifactTime 1.0 and PlayCardAnimateTime 0.5, a remote
				// action gives 1.0 + 0.5 * 2 = 2.0 seconds and a local UI action gives 1.0.
				float animationTime = (isLocalUIAction ? 0.0f : GlobalSingleton<GameDatabase>.Instance.uiData.ShowCastArtifactTime) +
				                      GlobalSingleton<GameDatabase>.Instance.uiData.PlayCardAnimateTime * 2;

				{
					// Only actions that did not come from the local UI block the caster's
					// FocusCard channel.
					if (!isLocalUIAction) {
						presentation.Block(splayer.Iid, PresentationChannel.FocusCard,
							GlobalSingleton<GameDatabase>.Instance.uiData.PlayCardAnimateTime,
							GlobalSingleton<GameDatabase>.Instance.uiData.ShowCastArtifactTime);
					}
					presentation.Sequence(cardIid, PresentationChannel.All, 0, animationTime,
						delegate() {
							// The UI player and card are looked up by index and IID when the
							// delegate runs, and each lookup is verified before use.
							bool isPlayerIdxValid = GameController.Instance.Players.IsValidIdx(playerIndex);
							if (XDebug.Verify(isPlayerIdxValid)) {
								Player player = GameController.GetPlayer(playerIndex);
								Card card = GameController.Instance.GetObject<Card>(cardIid);
								if (XDebug.Verify(player != null)) {
									if (XDebug.Verify(card != null)) {
										card.PrepareToCastOrBurn();
										player.Hand.Remove(card);

										card.SetReveal(cardRevealed, cardRevealedStealth, false);

										// The duration returned by CastArtifact is compared
										// exactly with animationTime; a mismatch only fails
										// verification and does not undo anything.
										bool castSuccess = animationTime == card.CastArtifact(player, slotIndex, isLocalUIAction);
										XDebug.Verify(castSuccess);
									}
								}
							}
						});

					presentation.UpdateTimeToCurrent(0.0f);

					// The destroy animation is queued only when an occupant was replaced rather
					// than stacked, and it uses the list built by the destroy simulation.
					if ((replacedModifier != null) && !replacedModifierIsStackedArtifact) {
						PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, modifiersToDestroy, preReplacedModifierTriesReturn, presentation, true);
					}

					PlayerModifier.SequenceAddPlayerModifier(stackedModifier.Iid, cardIid, splayer, slotIndex, presentation);

					// This step is queued after the add-modifier sequence. It plays the card's
					// AwakenFx at the origin for the caster, but only if both the UI card and the
					// UI modifier exist.
					presentation.Sequence(stackedModifier.Iid, 0, delegate() {
						Card card = GameController.Instance.GetObject<Card>(cardIid);
						PlayerModifier pm = GameController.Instance.GetObject<PlayerModifier>(stackedModifier.Iid);
						if (XDebug.Verify(card != null)) {
							if (XDebug.Verify(pm != null)) {
								FxUtil.Play(card.CardData.AwakenFx, playerIndex, Vector3.zero);
							}
						}
					}
						);

					presentation.UpdateTimeToCurrent(0.0f);
				}
			}
			else if (sgame.IsPopulateOnReload) {
				GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
			}

			// Taking this action cancels any pending soft end of turn for the caster.
			cancelSoftEndTurn(sgame, splayer, presentation);

			// Triggers queued by the cast are processed here, and their error is returned without
			// a prefix.
			string abilityTriggerError = ProcessTriggerQueue(sgame, false);
			if (abilityTriggerError != null) {
				return abilityTriggerError;
			}

			// The scenario PlayCard event is fired only once trigger processing has succeeded.
			ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

			return null;
		}

		#endregion

		/// <summary>
		/// Turn-checked entry point: the acting player comes from GetActingPlayerAndCheckTurn.
		/// ApplyCastSpellOutOfTurn below skips that check and takes the player from its caller.
		/// </summary>
		static string ApplyCastSpellAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null) {
				return "invalid CastSpell action: invalid acting player";
			}
			return ApplyCastSpellActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// The caller chooses the player; beyond a null check, no turn validation is done before
		/// the shared path.
		/// </summary>
		public static string ApplyCastSpellOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
			if (splayer == null) {
				return "invalid CastSpellOutOfTurn action: invalid acting player";
			}
			return ApplyCastSpellActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// Accepts Spell and Item cards. Unlike the artifact path, the card leaves the hand only
		/// after its abilities have triggered without error and at least one has fired, so a
		/// rejected trigger leaves it in hand.
		/// </summary>
		static string ApplyCastSpellActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
			if (splayer == null) {
				return "invalid CastSpell action: invalid acting player";
			}

			SCard scard = GetTargetCard(splayer, action.actor, true);
			if (scard == null) {
				return "invalid CastSpell action: invalid card";
			}

			if ((scard.CardData.type != CardType.Spell) && (scard.CardData.type != CardType.Item)) {
				return "invalid CastSpell action: card is not a spell";
			}

			if (splayer.GetIndexInHand(scard) < 0) {
				XDebug.Log("Error: invalid CastSpell action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
				return "invalid CastSpell action: card is not in hand";
			}

			if (!splayer.CanPayCastingCost(scard)) {
				return "invalid CastSpell action: cannot cast card";
			}

			ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
			// Every action target has to resolve; a shorter result means at least one target did
			// not map to an entity.
			if ((targets == null) || (targets.Length != action.targets.Length)) {
				return "invalid CastSpell action: couldn't resolve target";
			}

			Trigger trigger;
			// The card data supplies the spell or item trigger, which is combined with PlayCard
			// into one TriggerSet.
			if (!scard.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
				return "invalid CastSpell action: cound't get trigger";
			}

			scard.RevealCardFaceAll(sgame);

			TriggerSet triggers = new TriggerSet(Trigger.PlayCard, trigger);
			SActivationContext actContext = new SActivationContext(sgame, scard, triggers, targets);
			// The action's value store is copied first, then CastingChoice is set. A named
			// CastingChoice value wins; otherwise a nonzero value0 is used. For example, value0 of
			// 2 with no named value stores 2, while value0 of 0 writes nothing.
			CopyActionValueStoreToContext(action, ref actContext);

			int mapChoiceValue;
			if (action.TryGetValue("CastingChoice", out mapChoiceValue)) {
				actContext.GetOrCreateValueStore()["CastingChoice"] = mapChoiceValue;
			}
			else if (action.value0 != 0) {
				actContext.GetOrCreateValueStore()["CastingChoice"] = (int)(action.value0);
			}

			splayer.PayCastingCost(sgame, scard, ref actContext);

			// numTriggers counts the abilities that fired, and a cast that fires none is rejected.
			int numTriggers = 0;
			string abilityTriggerError = SAbilities.TriggerAbilities(actContext, ref numTriggers);
			if (abilityTriggerError != null) {
				return "invalid CastSpell action: " + abilityTriggerError;
			}
			if (numTriggers == 0) {
				return "invalid CastSpell action: no abilities activated";
			}

			splayer.TryRemoveCardFromHand(scard);

			cancelSoftEndTurn(sgame, splayer, presentation);

			if (presentation.IsActive) {

				presentation.DebugDesc = "ApplyCastSpellAction";

				int currentPlayer = splayer.Index;
				IID cardIid = scard.Iid;
				// The delegate assigns this CardData to the UI card with SetData before casting,
				// so the UI card shows the simulated card's data.
				CardData cardData = scard.CardData;
				uint cardRevealed = scard.revealed;
				uint cardRevealedStealth = scard.revealedStealth;

				// Remote actions block the FocusCard channel with fixed 0.6 and 1.3 arguments,
				// unlike the artifact path, which reads its times from uiData.
				if (!isLocalUIAction) {
					presentation.Block(splayer.Iid, PresentationChannel.FocusCard,
						0.6f, 1.3f);
				}

				float playCardAnimateTime = GlobalSingleton<GameDatabase>.Instance.uiData.PlayCardAnimateTime;

				presentation.Sequence(cardIid, PresentationChannel.Position, 0, playCardAnimateTime,
					delegate() {
						Player player = GameController.GetPlayer(currentPlayer);
						Card card = GameController.Instance.GetObject<Card>(cardIid);
						if (XDebug.Verify(player && card)) {
							card.SetData(cardData);
							card.PrepareToCastOrBurn();
							player.Hand.Remove(card);

							card.SetReveal(cardRevealed, cardRevealedStealth, false);

							card.CastSpell(player, targets, isLocalUIAction);
						}
					});

				presentation.UpdateTimeToCurrent(0.0f);
			}

			// Process the resulting triggered events.
			abilityTriggerError = ProcessTriggerQueue(sgame, false);
			if (abilityTriggerError != null) {
				return abilityTriggerError;
			}

			// Banish or send to the graveyard if the card remains.

			presentation.MergeChildren();

			// Cleanup happens only if the card still exists and has no valid parent entity;
			// banish-after-use or ephemeral cards leave the game, and all others go to the
			// graveyard.
			if (sgame.GetEntity(scard.Iid) != null) {
				if (!scard.ParentEntityIid.IsValid) {
					if (scard.BanishAfterUse || scard.IsEphemeral) {
						if (presentation.IsActive) {
							int playerIndex = splayer.Index;
							GUID scardGuid = scard.Guid;
							IID scardIid = scard.Iid;
							int owner = scard.owner;
							BurnState scardBurnState = scard.BurnState;
							CardFlags scardFlags = scard.Flags;
							// Snapshots for the banish delegate, which also records the card as
							// Banished in the tracker when it runs.
							uint scardRevealedStealth = scard.revealedStealth;

							float cardBanishTime = GlobalSingleton<GameDatabase>.Instance.uiData.CardBanishTime;
							presentation.Sequence(scard.Iid, PresentationChannel.All, 0, cardBanishTime,
								delegate() {
									Card card = GameController.Instance.GetObject<Card>(scardIid);
									if (XDebug.Verify(card != null)) {
										card.BanishFromGame();
									}
									GameController.TrackCard(owner, playerIndex, scardIid, scardGuid,
										scardBurnState, scardFlags, scardRevealedStealth, CardTracker.TrackedZone.Banished);
								});
						}
						else if (sgame.IsPopulateOnReload) {
							GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid,
								scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Banished);
						}
						// The entity is removed right after the banish step is queued, which is
						// why the delegate uses only the values copied above.
						sgame.RemoveEntity(scard.Iid);
					}
					else {
						splayer.SendCardToGraveyard(sgame, scard);
						if (presentation.IsActive) {
							int currentPlayer = splayer.Index;
							IID cardIid = scard.Iid;
							float graveyardAddTimeSec = GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec;
							// The ability clone is taken now and applied to the UI card with
							// OverwriteAbilities just before it is sent to the graveyard.
							SAbilities abilities = scard.Abilities.Clone();
							presentation.Sequence(splayer.Iid, PresentationChannel.Graveyard, 0, graveyardAddTimeSec,
								// always to graveyard, never burn
								delegate() {
									Player player = GameController.GetPlayer(currentPlayer);
									Card card = GameController.Instance.GetObject<Card>(cardIid);
									if (XDebug.Verify(player && card)) {
										card.OverwriteAbilities(abilities);
										card.SendToGraveyard();
									}
								});
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Dispatches on actor type. Artifacts and brands share the player modifier handler, but
		/// each must have the matching card type. Power uses the player's relic, and any other type
		/// is rejected.
		/// </summary>
		static string ApplyActivateAbilityAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null) {
				return "invalid ActivateAbility: invalid acting player";
			}
			switch (action.actor.type) {
				case ActionTarget.Type.Creature: {
					SCreature screature = GetTargetCreature(splayer, action.actor);
					if (screature == null) {
						return "invalid ActivateAbility: creature actor not found";
					}
					return ApplyActivateCreatureAbilityAction(sgame, splayer, screature, action, presentation,
						isLocalUIAction);
				}
				case ActionTarget.Type.PlayerModifier: {
					SPlayerModifier splayerModifier = GetTargetPlayerModifier(splayer, action.actor);
					if ((splayerModifier == null) || (splayerModifier.CardData.type != CardType.Artifact)) {
						return "invalid ActivateAbility: artifact actor not found or invalid";
					}

					return ApplyActivatePlayerModifierAbilityAction(sgame, splayer, splayerModifier, action, presentation, isLocalUIAction);
				}
				
				case ActionTarget.Type.Brand: {
					SPlayerModifier splayerModifier = GetTargetBrand(splayer, action.actor);
					if ((splayerModifier == null) || (splayerModifier.CardData.type != CardType.Brand)) {
						return "invalid ActivateAbility: brand actor not found or invalid";
					}
					return ApplyActivatePlayerModifierAbilityAction(sgame, splayer, splayerModifier, action, presentation, isLocalUIAction);

				}
				case ActionTarget.Type.Power: {
					SRelic relic = splayer.Power;
					if (relic == null) {
						return "invalid ActivateAbility: power actor not found";
					}

					return ApplyActivateRelicAbilityAction(sgame, splayer, relic, action, presentation, isLocalUIAction);
				}
				default: {
					return "invalid ActivateAbility: invalid actor type";
				}
			}
		}


		/// <summary>
		/// Valid only during the ActivateTargetedAbility phase, and only when the action's actor
		/// IID matches the phase state's actor. The source is the given sactor, else the entity
		/// with that IID, else an untyped source built by the phase state. value0 is cast to int
		/// and passed along.
		/// </summary>
		static string ApplyActivateTriggeredAbilityAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction, ISEntity sactor) {
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null) {
				return "invalid ActivateTriggeredAbility: invalid acting player";
			}
			if (sgame.GamePhase != GamePhaseT.ActivateTargetedAbility) {
				return "invalid ActivateTriggeredAbility: invalid game phase";
			}
			ActivateTargetedAbilityPhaseState phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if (phaseState == null) {
				return "invalid ActivateTriggeredAbility: invalid game phase";
			}
			if (action.actor.iid != phaseState.actorIID) {
				return "invalid ActivateTriggeredAbility: invalid actor";
			}

			if (sactor == null) {
				sactor = sgame.GetEntity(phaseState.actorIID);
				if (sactor == null) {
					sactor = phaseState.BuildUntypedSource();
				}
			}
			ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
			if ((targets == null) || (targets.Length != action.targets.Length)) {
				return "invalid ActivateTriggeredAbilityAction action: unable to resolve targets";
			}

			string err = TriggeredTargetedAbilityEffect.ApplyAction(sgame, splayer, sactor, targets,
				(int)action.value0, isLocalUIAction);
			return err;
		}

		/// <summary>
		/// Every ability cost is checked for both the player and the modifier before any cost is
		/// paid. The wind-up animation is queued next, then all costs are paid and the abilities
		/// triggered.
		/// </summary>
		static string ApplyActivatePlayerModifierAbilityAction(SGame sgame, SPlayer splayer, SPlayerModifier splayerModifier, GameAction action, Presentation presentation, bool isLocalUIAction) {
			if (splayerModifier == null) {
				return "invalid ActivateAbility action: invalid splayer modifier";
			}

			if (!splayerModifier.CanActivate(sgame)) {
				return "invalid ActivateAbility action: player modifier cannot activate";
			}

			ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
			if ((targets == null) || (targets.Length != action.targets.Length)) {
				return "invalid ActivateAbility action: unable to resolve target";
			}

			// Abilities with an Activate trigger that apply to these targets are collected, and an
			// empty list rejects the action.
			List<SCardAbility> abilitiesTriggered = new List<SCardAbility>(splayerModifier.GetAbilitiesTriggeredOnTargets(sgame, targets, Trigger.Activate));
			if ((abilitiesTriggered == null) || (abilitiesTriggered.Count == 0)) {
				return "invalid ActivateAbility action: no modifier abilities activated";
			}

			SActivationContext actContext = new SActivationContext(sgame, splayerModifier, Trigger.Activate, targets);
			CopyActionValueStoreToContext(action, ref actContext);

			foreach (SCardAbility cardAbility in abilitiesTriggered) {
				if (!splayer.CanPayAbilityCost(splayerModifier, cardAbility)) {
					return "invalid ActivateAbility action: cannot pay modifier player ability cost";
				}
				if (!splayerModifier.CanPayAbilityCost(cardAbility)) {
					return "invalid ActivateAbility action: cannot pay modifier ability cost";
				}
			}

			if (presentation.IsActive) {
				IID iid = splayerModifier.Iid;
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactActivateWindUpTime;
				presentation.Sequence(iid, PresentationChannel.Position,
					0.0f, animLength,
					delegate() {
						PlayerModifier pm = GameController.Instance.GetObject<PlayerModifier>(iid);
						if (pm != null) {
							pm.BeginActivateAbilityTargeting(animLength, targets, isLocalUIAction);
						}
					});
			}

			foreach (SCardAbility cardAbility in abilitiesTriggered) {
				// Payment results are only verified here; a failed payment is reported by the
				// check but does not stop the action.
				XDebug.Verify(splayer.PayAbilityCost(sgame, splayerModifier, cardAbility, ref actContext));
				XDebug.Verify(splayerModifier.PayAbilityCost(cardAbility, presentation));
			}

			int numTriggers = 0;
			string abilityTriggerError = SAbilities.TriggerAbilities(actContext, ref numTriggers);
			if (abilityTriggerError != null) {
				return "invalid ActivateAbility action: " + abilityTriggerError;
			}

			if (presentation.IsActive) {
				IID iid = splayerModifier.Iid;
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactActivateWindDownTime;

				// For example, a remote action on a card with a targeting line starts the
				// wind-down after 1.0 second, while a local UI action starts it at once.
				float animDelay = (!isLocalUIAction && splayerModifier.CardData.TargetingLine) ? 1.0f : 0;
				presentation.Sequence(iid, PresentationChannel.Position,
					animDelay, animLength,
						delegate() {
							PlayerModifier pm = GameController.Instance.GetObject<PlayerModifier>(iid);
							if (pm != null) {
								pm.EndActivateAbilityTargeting(animLength);
							}
						});
			}

			cancelSoftEndTurn(sgame, splayer, presentation);

			return null;
		}

		/// <summary>
		/// A relic that is the player's power also triggers UsePower. The triggered abilities are
		/// chosen from the full context, and each must pass CanActivateAbility before any cost is
		/// paid.
		/// </summary>
		static string ApplyActivateRelicAbilityAction(SGame sgame, SPlayer splayer, SRelic srelic, GameAction action, Presentation presentation, bool isLocalUIAction) {
			if (srelic == null) {
				return "invalid ActivateAbility action: invalid relic";
			}

			if (!srelic.CanActivateAnyAbilities(sgame)) {
				return "invalid ActivateAbility action: srelic cannot activate";
			}

			ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
			if ((targets == null) || (targets.Length != action.targets.Length)) {
				return "invalid ActivateAbility action: unable to resolve target";
			}

			TriggerSet trigger = Trigger.Activate;
			if (srelic.ActionTargetType == ActionTarget.Type.Power) {
				trigger |= Trigger.UsePower;
			}

			SActivationContext actContext = new SActivationContext(sgame, srelic, trigger, targets);
			// The relation between the relic's owner and the target's owner is set only for
			// exactly one target; with no targets or several, the context keeps its default
			// relation.
			if (targets.Length == 1) {
				actContext.relation = sgame.GetRelation(srelic.GetPlayerIdx(sgame), targets[0].GetPlayerIdx(sgame));
			}
			CopyActionValueStoreToContext(action, ref actContext);
			List<SCardAbility> abilitiesTriggered = new List<SCardAbility>(srelic.GetAbilitiesTriggeredOnTargets(actContext));
			if ((abilitiesTriggered == null) || (abilitiesTriggered.Count == 0)) {
				return "invalid ActivateAbility action: no modifier abilities activated";
			}

			foreach (SCardAbility cardAbility in abilitiesTriggered) {
				if (!srelic.CanActivateAbility(sgame, cardAbility)) {
					return "invalid ActivateAbility action: cannot activate ability";
				}
			}

			if (presentation.IsActive) {
				int playerIdx = splayer.Index;
				IID iid = srelic.Iid;
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactActivateWindUpTime;
				presentation.Sequence(iid, PresentationChannel.Position,
					0, animLength,
					delegate() {
						Player player = GameController.GetPlayer(playerIdx);
						if (XDebug.Verify((player != null) && (player.Power != null) && (player.Power.Iid == iid))) {
							player.Power.BeginActivateAbility(animLength, targets, isLocalUIAction);
						}
					});
			}

			foreach (SCardAbility cardAbility in abilitiesTriggered) {
				// Costs are paid only for abilities that report they are triggered on the current
				// targets.
				if (cardAbility.IsTriggeredOnTarget(actContext)) {
					XDebug.Verify(srelic.PayAbilityCost(ref actContext, cardAbility, presentation));
				}
			}

			int numTriggers = 0;
			string abilityTriggerError = SAbilities.TriggerAbilities(actContext, ref numTriggers);
			if (abilityTriggerError != null) {
				return "invalid ActivateAbility action: " + abilityTriggerError;
			}

			presentation.MergeChildren();

			if (presentation.IsActive) {
				IID iid = srelic.Iid;
				float animDelay = (!isLocalUIAction && srelic.CardData.TargetingLine) ? 1.0f : 0;
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactActivateWindDownTime;

				presentation.Sequence(iid, PresentationChannel.Position,
					animDelay, animLength,
					delegate() {
						// The player is found through splayer.Index when the delegate runs, and
						// the IID check confirms that the player's power is still this relic.
						Player player = GameController.GetPlayer(splayer.Index);
						if (XDebug.Verify((player != null) && (player.Power != null) && (player.Power.Iid == iid))) {
							player.Power.EndActivateAbility(animLength);
						}
					});
			}

			cancelSoftEndTurn(sgame, splayer, presentation);

			return null;
		}
	}
}
