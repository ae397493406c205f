/*
 * Models a card-backed modifier attached to a player's modifier slots and keeps its presentation
 * objects in step with the simulated state. Modifiers stack as a chain: each may hold another
 * modifier in SubEntity, and the slot holds only the top one. Changes to abilities go through the
 * card's SAbilities and then through onAddOrRemoveAbilities, which queues a view refresh and
 * schedules the abilities-changed trigger. Each static or instance method that touches the view
 * first snapshots simulation values into locals and then hands a closure to a Presentation
 * sequence keyed by an IID. JSON loading restores the entity in two passes, self and then post,
 * and each pass recurses into the stacked sub-entity.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary> Player Modifier. A modifier that is acted upon the player component instead of on adjacent lanes or onto chosen cards as Brand and Artifact. </summary>
	[Serializable]
	public class SPlayerModifier : SEntity, ISubSEntity, ISEntity, IJsonSerializeReceiver
	{
		/// <summary>
		/// Game back-reference, set by the game-bound constructor, by Clone and by
		/// OnAfterJsonDeserialize1Self; it is neither serialized nor part of the checksum.
		/// </summary>
		[NonSerialized]
		[OmitFromChecksum]
		private SGame sgame;

		/// <summary>
		/// Entity id under which the game registers this modifier; Clone keeps the same value and
		/// registers it again through AddEntityClone.
		/// </summary>
		[SerializeToJson]
		private IID iid;
		public IID Iid {	get { return iid; } private set { iid = value; }	}

		[SerializeToJson]
		private GUID cardGuid;

		/// <summary>
		/// Index of the card's owner; it stays fixed when ChangeController moves the modifier,
		/// while playerIndex follows the new controller.
		/// </summary>
		[SerializeToJson]
		private int owner;
		/// <summary>
		/// Current controller's player index, returned by GetPlayerIdx and controller, and updated
		/// by ChangeController.
		/// </summary>
		[SerializeToJson]
		private int playerIndex;
		/// <summary>
		/// Position of this modifier in the controller's PlayerModifiers array.
		/// </summary>
		[SerializeToJson]
		private int slotIndex;

		[SerializeToJson]
		private int durability = 0;

		[SerializeToJson]
		private int energy;

		/// <summary>
		/// The modifier stacked directly beneath this one, or null; Present and Print walk this
		/// chain downward.
		/// </summary>
		[SerializeToJson]
		private ISubSEntity subEntity;

		//	Non serializable, tracking item.
		public bool locked = false;
		/// <summary>
		/// Cached card definition, not serialized; OnAfterJsonDeserialize rebuilds it from
		/// cardGuid, falling back to the card's own data.
		/// </summary>
		private CardData cardData;

		public SGame SGame { get { return sgame; } }

		public string Desc
		{
			get
			{
				return string.Format("{0} [{1}]", SCard.Name, Iid);
			}
		}
		
		/// <summary>
		/// Returns the stored controller index; the game argument is not read.
		/// </summary>
		public int GetPlayerIdx(SGame sgame)
		{
			return playerIndex;
		}
		public int GetTeamIndex(SGame sgame)
		{
			return sgame.GetTeamIndex(playerIndex);
		}

		public bool HasCard { get { return scard != null; } }
		[SerializeToJson]
		private SCard scard;
		public SCard SCard { get { return scard; } }

		public GUID CardGuid { get { return cardGuid; } }
		public CardData CardData { get { return cardData; } }
		public SAbilities Abilities { get { return scard.abilities; } }

		public bool HasEffectFlag(CardEffectFlagSet flags)
		{
			return ISEntityExtensions.HasEffectFlag(this, flags);
		}

		public override ISEntity ISEntity { get { return this; } }
		public int Lane { get { return -1; } }

		/// <summary>
		/// A card of type Artifact targets as PlayerModifier, and every other case, including a
		/// missing card, targets as Brand; BuildActionTarget applies the same test.
		/// </summary>
		public ActionTarget.Type ActionTargetType
		{
			get
			{
				return scard != null && scard.CardData.type == CardType.Artifact ? ActionTarget.Type.PlayerModifier : ActionTarget.Type.Brand;
			}
		}
		public ActionTarget BuildActionTarget()
		{
			return scard != null && scard.CardData.type == CardType.Artifact ? ActionTarget.BuildPlayerModifier(this) : ActionTarget.BuildBrand(this);
		}

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			onAddOrRemoveAbilities(ref context);
		}
		/// <summary>
		/// Without a card, both value-store getters hand back a fresh empty store on each call, so
		/// writes to it are not kept on this entity.
		/// </summary>
		public bool ImplementsValuesStore { get { return scard != null; } }
		public SValueStore ValueStoreImmutable { get { return scard != null ? scard.ValueStore : new SValueStore(); } }
		public SValueStore ValueStoreMutable { get { return scard != null ? scard.ValueStoreMutable : new SValueStore(); } }

		public int Energy
		{
			get { return energy; }
			set { energy = value; }
		}
		public int Durability
		{
			get { return durability; }
			set { durability = value; }
		}
		/// <summary>
		/// MaxDurability is the card's health when the card has durability and 0 otherwise.
		/// </summary>
		public int MaxDurability
		{
			get { return HasDurability ? cardData.health : 0; }
		}
		public bool HasDurability { get { return cardData != null && cardData.HasDurability; } }

		[SerializeToJson]
		private bool hasAction = true;
		public bool HasAction
		{
			get { return hasAction; }
			set { hasAction = value; }
		}
		/// <summary>
		/// With no card it is never alive; a card without durability counts as alive regardless of
		/// Durability, and a card with durability needs Durability above 0, so durability 0 means
		/// not alive.
		/// </summary>
		public bool IsAlive { get { return HasCard && (!HasDurability || Durability > 0); } }

		public bool IsEphemeral { get { return scard.IsEphemeral; } }
		public bool IsPawn { get { return scard.IsPawn; } }
		public int OwnerIndex { get { return owner; } }

		public ISubSEntity SubEntity
		{
			get { return subEntity; }
			set { subEntity = value; }
		}
		public int controller { get { return playerIndex; } }

		public HashSet<string> Tags { get { return scard != null ? scard.Tags : null; } }

		public string LocalizedName
		{
			get
			{
				return Localization.Get(SCard.Name);
			}
		}

		public int SlotIndex { get { return slotIndex; } }



		/// <summary>
		/// Parameterless constructor used by Clone, which then fills every field itself.
		/// </summary>
		private SPlayerModifier()
		{
		}
		/// <summary>
		/// The card is revealed to everyone and the IID is made before the card is attached, so
		/// setSCard sets the card's parent IID to the assigned Iid.
		/// </summary>
		public SPlayerModifier(SGame sgame, SCard scard, int index)
		{
			// Energy and durability start from the card's data, controller and owner both start as
			// the card's owner, and the modifier is registered with the game under its new IID.
			scard.RevealAll(sgame);
			this.sgame = sgame;
			Iid = sgame.GenerateIID();
			setSCard(scard);
			slotIndex = index;
			energy = scard.CardData.Energy;
			durability = scard.CardData.health;
			playerIndex = scard.owner;
			sgame.AddEntity(Iid, this);
			owner = scard.owner;
		}

		/// <summary>
		/// Game-less constructor that holds only a card guid and data, looking the data up in the
		/// card database when none is passed; it has no card, IID or slot.
		/// </summary>
		public SPlayerModifier(GUID cardGuid, CardData cardData = null)
		{
			sgame = null;
			this.cardGuid = cardGuid;
			this.cardData = cardData ?? CardDatabase.Instance.GetCardData(cardGuid);
		}

		/// <summary>
		/// Detaches any previous card by clearing its parent IID and the cached guid and data, then
		/// links the new card back to this Iid; passing null leaves the modifier without a card.
		/// </summary>
		private void setSCard(SCard value)
		{
			if (scard != null)
			{
				scard.ParentEntityIid = IID.Invalid;
				cardGuid = GUID.Invalid;
				cardData = null;
			}
			scard = value;
			if (scard != null)
			{
				scard.ParentEntityIid = this.Iid;
				cardGuid = scard.CardGuid;
				cardData = scard.CardData;
			}
		}

		ISubSEntity ISubSEntity.Clone(SGame sgame)
		{
			return Clone(sgame);
		}
		/// <summary>
		/// The card is cloned first, and on failure the method returns null before anything is
		/// registered; sub-entities are cloned recursively, and the clone is registered under the
		/// same IID only when a game is given.
		/// </summary>
		public SPlayerModifier Clone(SGame sgame)
		{
			var scardClone = scard.Clone(sgame);
			if (!XDebug.Verify(scardClone != null)) return null;
			var clone = new SPlayerModifier();
			clone.sgame = sgame;
			clone.iid = iid;
			clone.cardGuid = cardGuid;
			clone.cardData = cardData;
			clone.playerIndex = playerIndex;
			clone.slotIndex = slotIndex;
			clone.scard = scardClone;
			clone.hasAction = hasAction;
			clone.energy = energy;
			clone.durability = durability;
			clone.owner = owner;
			if (subEntity != null)
				clone.subEntity = subEntity.Clone(sgame);	//	This is subEntity clone

			if (sgame != null)
				sgame.AddEntityClone(iid, clone);
			return clone;
		}

		/// <summary>
		/// Rebuilds the view of one slot of splayer, creating a card object and a player-modifier
		/// object from a snapshot, or clearing the slot when it holds null; it does nothing while
		/// the presentation is inactive.
		/// </summary>
		public static void Present(Presentation presentation, SPlayer splayer, int modifierIndex)
		{
			if (presentation.IsActive)
			{
				var hasPlayerModifier = splayer.PlayerModifiers.IsValidIdx(modifierIndex);
				if (XDebug.Verify(hasPlayerModifier))
				{
					int playerIndex = splayer.Index;
					var playerModifier = splayer.PlayerModifiers[modifierIndex];
					if (playerModifier != null)
					{
						IID modifierIid = playerModifier.Iid;
						IID scardIid = playerModifier.scard.Iid;
						int owner = playerModifier.scard.owner;
						BurnState burnState = playerModifier.scard.BurnState;
						bool _action = playerModifier.HasAction;
						int _energy = playerModifier.Energy;
						int curdur = playerModifier.Durability;
						int maxdur = playerModifier.scard.CardData.health;
						CardData cardData = playerModifier.scard.CardData;
						SAbilities abilities = playerModifier.Abilities.Clone();
						uint revealed = playerModifier.scard.revealed;
						uint revealedStealth = playerModifier.scard.revealedStealth;
						CardFlags cardFlags = playerModifier.scard.Flags;

						// Collects snapshots of the stacked modifiers from the first sub-entity
						// downward, excluding this top one; a sub-entity that is not an
						// SPlayerModifier fails verification and ends the walk.
						var nested = new List<NestedArtifactData>();
						ISubSEntity cursor = playerModifier.SubEntity;
						while (cursor != null)
						{
							var cursorArtifact = cursor as SPlayerModifier;
							if (!XDebug.Verify(cursorArtifact != null))
								break;
							cursor = cursorArtifact.SubEntity;
							nested.Add(new NestedArtifactData(cursorArtifact));
						}
						// The closure uses only the locals captured above, so it does not read the
						// simulation entity when it runs.
						presentation.Sequence(splayer.Iid, PresentationChannel.PlayerModifiers, 0.0f, 0.1f, () =>
						{
							var hasPlayer = GameController.Instance.Players.IsValidIdx(playerIndex);
							if (XDebug.Verify(hasPlayer))
							{
								var player = GameController.GetPlayer(playerIndex);
								var playerSceneIntact = player.ExistsInScene();
								if (XDebug.Verify(playerSceneIntact))
								{
									BaseCard card;
									// Path cards and regular cards are built differently, and only
									// regular cards are registered with the card tracker as in
									// play.
									if (cardData.UsePathCard)
									{
										card = PathCard.Instantiate();
										card.Init(scardIid, cardData, owner, cardFlags, true);
									}
									else
									{
										Card cardAsCard = Card.Instantiate(cardData);
										card = cardAsCard;
										cardAsCard.Init(scardIid, cardData, burnState, owner, cardFlags, revealed, revealedStealth, false, true);
										GameController.TrackCard(owner, player.Index, cardAsCard.Iid, cardAsCard.CardGuid,
											cardAsCard.BurnState, cardAsCard.CardFlags, cardAsCard.RevealedAndRevealedStealthFlags,
											CardTracker.TrackedZone.InPlay);
									}
									card.OverwriteAbilities(abilities);
									card.SetState(CardState.InPlay);
									card.SetActive(false);
									card.Setup(null);

									var playerModifierObject = player.SetPlayerModifier(modifierIid, scardIid, modifierIndex, true);
									if (XDebug.Verify(playerModifierObject != null))
									{
										playerModifierObject.InstantiateSubEntities(player, nested);
										playerModifierObject.UpdateEnergy(_energy);
										playerModifierObject.UpdateDurability(curdur, maxdur);
										playerModifierObject.UpdateStackCount();
										playerModifierObject.UpdateHasAction(_action);
									}
								}
							}
						});
					}
					else
					{
						// Empty slot: the view slot is cleared by passing invalid IIDs for both
						// the modifier and the card.
						presentation.Sequence(splayer.Iid, PresentationChannel.PlayerModifiers, 0.0f, 0.1f, () =>
						{
							var hasPlayer = GameController.Instance.Players.IsValidIdx(playerIndex);
							if (XDebug.Verify(hasPlayer))
							{
								var player = GameController.GetPlayer(playerIndex);
								var playerSceneIntact = player.ExistsInScene();
								if (XDebug.Verify(playerSceneIntact))
								{
									player.SetPlayerModifier(IID.Invalid, IID.Invalid, modifierIndex, true);
								}
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Queues a refresh of persistent effects on the modifier's view object; if no view object
		/// exists for the IID at that time, nothing happens.
		/// </summary>
		public static void PostPresent(Presentation presentation, SPlayer splayer, int modifierIndex)
		{
			if (presentation.IsActive)
			{
				var hasPlayerModifier = splayer.PlayerModifiers.IsValidIdx(modifierIndex);
				if (XDebug.Verify(hasPlayerModifier))
				{
					var playerModifier = splayer.PlayerModifiers[modifierIndex];
					if (playerModifier != null)
					{
						IID modifierIid = playerModifier.Iid;
						presentation.Sequence(splayer.Iid, PresentationChannel.PlayerModifiers, 0.0f, 0.1f, () =>
						{
							var playerModifierObject = GameController.Instance.TryGetObject<PlayerModifier>(modifierIid);
							if (playerModifierObject != null)
							{
								playerModifierObject.UpdatePersistentFx();
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// On the controller's own turn the action is restored and the view is updated with current
		/// action, energy and durability before the BeginPlayPhase trigger; on other turns only the
		/// opponent trigger fires.
		/// </summary>
		public bool BeginPlayPhase(SGame sgame, bool isCurrentTurn)
		{
			if (isCurrentTurn)
			{
				HasAction = true;
				if (sgame.IsPresentation)
				{
					using (var presentation = new Presentation("PlayerModifier.BeginPlayPhase"))
					{
						var iid = Iid;
						bool _action = HasAction;
						int _energy = Energy;
						int curdur = Durability;
						int maxdur = scard.CardData.health;
						presentation.Sequence(iid, 0f, () =>
						{
							var playerModifierObject = GameController.Instance.GetObject<PlayerModifier>(iid);
							playerModifierObject.UpdateHasAction(_action);
							playerModifierObject.UpdateEnergy(_energy);
							playerModifierObject.UpdateDurability(curdur, maxdur);
						});
					}
				}

				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this, null));
			}
			else
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this, null));
			}

			// Abilities flagged to expire at the beginning of a turn are removed on both players'
			// turns, and the return value reports whether any were removed.
			var expireContext = new SActivationContext(sgame, this, TriggerSet.BeginPlayPhases, this, null);
			return RemoveExpiredAbilities(ref expireContext,
				SCardAbility.Flags.ExpiresAtBeginningOfTurn);
		}
		/// <summary>
		/// Mirrors BeginPlayPhase without restoring the action: fires the own or opponent end
		/// trigger, then removes abilities flagged to expire at end of turn.
		/// </summary>
		public void EndPlayPhase(SGame sgame, bool wasCurrentTurn)
		{
			if (wasCurrentTurn)
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this, null));
			}
			else
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this, null));
			}

			var expireContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this, null);
			RemoveExpiredAbilities(
				ref expireContext,
				SCardAbility.Flags.ExpiresAtEndOfTurn);
		}

		/// <summary>
		/// These ability-changing methods share a pattern: wrap the activation context, let the
		/// card's abilities perform the change, and call onAddOrRemoveAbilities only when a change
		/// was reported.
		/// </summary>
		public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var addOrRemoveContext = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref addOrRemoveContext))
			{
				onAddOrRemoveAbilities(ref addOrRemoveContext);
			}
		}
		public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var addOrRemoveContext = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref addOrRemoveContext))
			{
				onAddOrRemoveAbilities(ref addOrRemoveContext);
			}
		}
		/// <summary>
		/// Passing a source lets the card limit expiry to abilities from that source; the overload
		/// below passes NullSEntity.Instance.
		/// </summary>
		public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
		{
			var addOrRemoveContext = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (scard.RemoveExpiredAbilities(ref addOrRemoveContext, mask, source))
			{
				onAddOrRemoveAbilities(ref addOrRemoveContext);
				return true;
			}
			return false;
		}
		public void UpdateConditionalAbilities(ref SActivationContext activationContext)
		{
			var addOrRemoveContext = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (scard.abilities.UpdateConditionalAbilities(this, ref addOrRemoveContext))
			{
				onAddOrRemoveAbilities(ref addOrRemoveContext);
			}
		}
		public bool RemoveExpiredAbilities(ref SActivationContext context, SCardAbility.Flags mask)
		{
			return RemoveExpiredAbilities(ref context, mask, NullSEntity.Instance);
		}

		/// <summary>
		/// Returns true when it is the controller's turn and at least one ability with an Activate
		/// trigger passes CanActivateAbility.
		/// </summary>
		public bool CanActivate(SGame sgame)
		{
			int playerIndex = GetPlayerIdx(sgame);
			if (!sgame.IsPlayersTurn(playerIndex))
				return false;
			SCardAbility[] abilities = Abilities.GetAbilities(this.CardData);
			foreach (var ability in abilities)
			{
				if (!ability.Data.triggerFlags.HasTrigger(Trigger.Activate))
					continue;
				if (!CanActivateAbility(sgame, ability))
					continue;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Checks run in order: controller's turn, ability alive, Activate trigger, this modifier's
		/// energy and action cost, the player's cost, once-per-turn use, graveyard targets when the
		/// ability targets the graveyard, and finally the activation condition, where an evaluation
		/// of 0 blocks activation.
		/// </summary>
		public bool CanActivateAbility(SGame sgame, SCardAbility ability)
		{
			int playerIndex = GetPlayerIdx(sgame);
			if (!sgame.IsPlayersTurn(playerIndex))
				return false;

			if (!ability.IsAlive)
				return false;

			if (!ability.IsTriggered(Trigger.Activate))
				return false;

			if (!CanPayAbilityCost(ability))
				return false;

			var splayer = sgame.GetPlayer(GetPlayerIdx(sgame));
			if (!splayer.CanPayAbilityCost(this, ability))
				return false;

			if (ability.OncePerTurn)
			{
				if (ability.usedOnTurn == sgame.Turn)
				{
					return false;
				}
			}

			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
			{
				if (!ability.HasGraveyardTargets(sgame, this, Trigger.Activate))
					return false;
			}

			if (ability.Data.activationConditionEval != null)
			{
				var context = new SActivationContext(sgame, this, null);
				if (ability.Data.activationConditionEval.Evaluate(ref context) == 0)
					return false;
			}

			return true;
		}

		public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger)
		{
			return scard.IsTriggeredOnTarget(sgame, target, trigger);
		}

		/// <summary>
		/// A null cost is always payable; otherwise, for example, energy 2 against a cost of 3
		/// fails, and an action cost fails once HasAction is false.
		/// </summary>
		public bool CanPayAbilityCost(SCardAbility ability)
		{
			if (ability.Cost == null)
				return true;
			if (ability.Cost.costEnergy > Energy)
				return false;
			if (ability.Cost.costEnergyAction && !HasAction)
				return false;
			return true;
		}
		/// <summary>
		/// Checks affordability again before changing state, so a false result leaves energy and
		/// action untouched.
		/// </summary>
		public bool PayAbilityCost(SCardAbility ability, Presentation presentation)
		{
			if (ability.Cost == null)
				return true;
			if (!CanPayAbilityCost(ability))
				return false;
			if (ability.Cost.costEnergyAction)
			{
				HasAction = false;
			}
			// Example: energy 5 and a cost of 2 leave energy 3, which the view closure then
			// receives along with the action flag.
			energy -= ability.Cost.costEnergy;

			if (presentation.IsActive)
			{
				bool _action = HasAction;
				int _energy = Energy;

				// tween energy cost
				presentation.Sequence(Iid, PresentationChannel.Property, 0.0f, 0.2f, () =>
				{
					PlayerModifier playerModifierObject = GameController.Instance.GetObject<PlayerModifier>(Iid);
					if (XDebug.Verify(playerModifierObject != null))
					{
						playerModifierObject.UpdateEnergy(_energy);
						playerModifierObject.UpdateHasAction(_action);
					}
				});
			}

			return true;
		}
		public SCardAbility[] GetAbilities()
		{
			return Abilities.GetAbilities(this.CardData);
		}
		/// <summary>
		/// Lazily yields the abilities that trigger on the given targets; the shared context is
		/// built when enumeration starts.
		/// </summary>
		public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets(SGame sgame, ISEntity[] targets, Trigger trigger)
		{
			var context = new SActivationContext(sgame, this, trigger, targets, null);
			foreach (var ability in GetAbilities())
			{
				if (ability.IsTriggeredOnTarget(context))
				{
					yield return ability;
				}
			}
		}

		/// <summary>
		/// Unlike the other mutators, this calls the change handler whether or not the card
		/// reported any removal.
		/// </summary>
		private void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
		{
			scard.RemoveInPlayAbilities(ref context);
			OnAddOrRemoveAbilities(ref context);
		}

		/// <summary>
		/// Returns false without changes when destruction validation reports a reason; otherwise it
		/// leaves the controller's slots, loses its in-play abilities and, in presentation mode,
		/// blocks the player's modifier channel for 0.5 before the view object returns.
		/// </summary>
		public bool ReturnFromPlay(SActivationContext activationContext)
		{
			if (GameSimulator.ValidateDestroyPlayerModifier(activationContext.sgame, this) != null)
				return false;

			SPlayer ownerSPlayer = activationContext.sgame.GetPlayer(GetPlayerIdx(activationContext.sgame));
			ownerSPlayer.RemovePlayerModifier(activationContext.sgame, this);

			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			removeInPlayAbilities(ref context);

			using (var presentation = new Presentation("PlayerModifier.ReturnFromPlay"))
			{
				if (activationContext.sgame.IsPresentation)
				{
					IID ownerSPlayerIID = ownerSPlayer.Iid;
					IID artifactIid = Iid;
					IID scardIid = this.SCard.Iid;
					var postReturnAbilities = Abilities.Clone();

					presentation.Block(ownerSPlayerIID, PresentationChannel.PlayerModifiers, 0.0f, 0.5f);
					presentation.Sequence(iid, 0.0f, 0.0f, () =>
					{
						PlayerModifier artifactObject = GameController.Instance.GetObject<PlayerModifier>(artifactIid);
						if (XDebug.Verify(artifactObject != null))
						{
							artifactObject.ReturnFromPlay(postReturnAbilities);
						}
					});
				}
			}

			return true;
		}
		/// <summary>
		/// Adds through the card's abilities and forwards to the change handler only when the add
		/// succeeds.
		/// </summary>
		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (scard.abilities.AddAbility(this.CardData, ability, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
				return true;
			}
			return false;
		}
		public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (scard.abilities.RemoveAbilitySoft(this.CardData, abilityData, sourceIid, ref context))
			{
				onAddOrRemoveAbilities(ref context);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The context's actor is set to this modifier before sourced abilities are removed.
		/// </summary>
		public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			context.ActivationContext.sactor = this;
			if (scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
			{
				onAddOrRemoveAbilities(ref context);
			}
		}

		/// <summary>
		/// In presentation mode it queues condition-effect playback for added and removed abilities
		/// and overwrites the view's abilities with a clone; in every mode it then schedules the
		/// abilities-changed handling.
		/// </summary>
		private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			if (context.ActivationContext.sgame.IsPresentation)
			{
				using (var presentation = new Presentation("Player.OnAddOrRemoveAbilities"))
				{
					var iid = this.Iid;
					var abilities = Abilities.Clone();
					var addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
					var removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;
					presentation.Sequence(Iid, PresentationChannel.Property, 0.0f, () =>
					{
						var playerModifierObject = GameController.Instance.TryGetObject<PlayerModifier>(iid);
						if (playerModifierObject != null)
						{
							CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, playerModifierObject, true);
							CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, playerModifierObject, false);
							playerModifierObject.OverwriteAbilities(abilities);
						}
					});
				}
			}

			SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
		}

		/// <summary>
		/// Changes durability by delta, which is clamped and written back through the ref; with
		/// perform false it only clamps and reports whether a change would happen. A modifier
		/// without durability returns false, and a zero delta skips both branches and returns true.
		/// </summary>
		public bool DurabilityModify(SGame sgame, ref int delta, bool perform = true)
		{
			if (!HasDurability)
				return false;

			int dur = Durability;

			// Damage is clamped into the range from minus durability to 0: durability 3 and delta
			// -5 give delta -3 and durability 0, which destroys the modifier instead of animating
			// the loss.
			if (delta < 0)
			{
				int minDelta = -dur;
				delta = delta.Clamp(minDelta, 0);
				if (delta >= 0)
					return false;

				if (perform)
				{
					dur += delta;
					durability = dur;
					if (dur <= 0)
					{
						GameSimulator.DestroyPlayerModifier(sgame, this, false, true);
					}
					else
					{
						sequenceModifyDurability(sgame, delta, dur);
					}
				}
			}
			else if (delta > 0)
			{
				// Taking a player modifier that has 0 durability out of the graveyard is not allowed (yet, for now).
				if (dur <= 0)
					return false;

				// Healing is capped at missing durability: max 5, durability 3 and delta +4 give
				// delta +2 and durability 5; a full modifier returns false.
				int maxDelta = MaxDurability - dur;
				delta = delta.Clamp(0, maxDelta);
				if (delta <= 0)
					return false;

				if (perform)
				{
					dur += delta;
					durability = dur;
					sequenceModifyDurability(sgame, delta, dur);
				}
			}

			return true;
		}
		/// <summary>
		/// Builds a presentation only in presentation mode and only animates while it is active.
		/// </summary>
		private void sequenceModifyDurability(SGame sgame, int delta, int dur)
		{
			if (sgame.IsPresentation)
			{
				using (var presentation = Presentation.Build(sgame, "ModifyDurability"))
				{
					if (presentation.IsActive)
					{
						PlayerModifier.SequenceModifyDurability(sgame, this, delta, dur, presentation);
					}
				}
			}
		}

		/// <summary>
		/// Steals the artifact and any subentities. Also handles overflow. If unable player modifier is destroyed, returns error string.
		/// Does not simulate artifact running out of durability.
		/// </summary>
		public string ChangeController(SPlayer newSController, int slotIndex)
		{
			var sgame = newSController.SGame;
			var oldSController = sgame.GetPlayer(playerIndex);
			#region remove from original controller
			// The modifier beneath this one, if any, takes over the old slot, and the old
			// controller's remaining modifiers are then shifted.
			var locatedInSubEntity = this.SubEntity as SPlayerModifier;
			this.subEntity = null; //remove from super entity
			oldSController.PlayerModifiers[this.SlotIndex] = locatedInSubEntity;
			oldSController.ShiftPlayerModifiers(); // shift existing further down
			#endregion

			#region possibly change super entity according to ruling in summary
			var replacedPlayerModifier = newSController.GetPlayerModifier(slotIndex);
			bool addedToTopOfDeck = false;
			bool hasAction = true;

			List<PlayerModifierToDestroy> playerModifiersToDestroy = null;
			bool informedOfDestruction = false;

			if (replacedPlayerModifier != null)
			{
				// Stacking happens only when this card has the stacking-artifact flag and shares
				// CardData with the occupant, which then becomes this modifier's sub-entity and
				// passes on its HasAction value.
				addedToTopOfDeck = this.CardData.EffectFlags.HasFlags(CardEffectFlag.StackingArtifact) 
					&& (this.CardData == replacedPlayerModifier.CardData);
				if (addedToTopOfDeck)
				{
					// set our sentity as the subentity of the target
					this.subEntity = replacedPlayerModifier;
					// set target slot index to empty
					newSController.PlayerModifiers[slotIndex] = null;
					// we gets to keep our action even if we get placed on top of deck
					hasAction = replacedPlayerModifier.HasAction;
				}
				else
				{
					// A non-stacking occupant is destroyed in simulation, informed of destruction
					// only when it targets as a Brand, and this modifier takes the controller's
					// first open slot instead of the requested one, returning an error string when
					// none is found.
					if (replacedPlayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier)
					{
						informedOfDestruction = true;
					}
					// set target player modifier for destruction
					GameSimulator.SimulateDestroyPlayerModifier(sgame, replacedPlayerModifier, informedOfDestruction, true, ref playerModifiersToDestroy);

					slotIndex = newSController.GetOpenPlayerModifierSlotIndex();
					if (!XDebug.Verify(slotIndex >= 0))
						return "PlayerModifier.ChangeController - no available slot index";
				}
			}
			#endregion

			#region set controller index
			// Controller index and slot are set only after any replacement, so slotIndex here is
			// either the requested slot or the open slot found above.
			playerIndex = newSController.Index;
			this.slotIndex = slotIndex;
			newSController.PlayerModifiers[slotIndex] = this;
			#endregion

			// When the abilities have overrides, each ability that expires on a source-relation
			// change is scheduled for expiry, provided its source entity still exists.
			if (this.Abilities.HasOverride)
			{
				foreach (SCardAbility a in Abilities.GetAbilities(CardData))
				{
					if ((a.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
					{
						var source = sgame.GetEntity(a.Source);
						if (source != null)
						{
							sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, new SActivationContext(sgame, this, TriggerSet.None, source));
						}
					}
				}
			}
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.ChangeController, this, null));

			// The action flag is taken from the stacked occupant or left true, and energy resets
			// to the card's value when the card has energy.
			this.HasAction = hasAction;

			if (CardData.HasEnergy)
			{
				Energy = CardData.Energy;
			}

			if (sgame.IsPresentation)
			{
				using (var presentation = Presentation.Build(sgame, "ChangeController"))
				{
					#region data for nested entities, for use in presentation
					SAbilities subPlayerModifierAbilities;
					var iid = Iid;
					var _action = HasAction;
					var abilities = Abilities.Clone();
					int cardowner = scard.owner;
					IID cardiid = scard.iid;
					GUID cardguid = scard.CardGuid;
					BurnState burnState = scard.BurnState;
					CardFlags cardFlags = scard.Flags;
					var oldSPlayerIid = oldSController.Iid;
					int oldControllerIndex = oldSController.Index;
					int newControllerIndex = newSController.Index;
					var subPlayerModifierIid = IID.Invalid;
					int energy = Energy;
					subPlayerModifierAbilities = default;
					if (locatedInSubEntity != null)
					{
						subPlayerModifierIid = locatedInSubEntity.Iid;
						subPlayerModifierAbilities = locatedInSubEntity.Abilities.Clone();
					}
					IID newSubEntityIid = IID.Invalid;
					// When stacked, the view receives the occupant's IID as the new sub-entity;
					// otherwise the destroy sequence is queued with the collected list, which
					// stays null when the slot was empty.
					if (addedToTopOfDeck)
					{
						newSubEntityIid = replacedPlayerModifier.Iid;
					}
					else
					{
						// destroy the player modifier
						PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, playerModifiersToDestroy, informedOfDestruction, presentation);
					}

					#endregion

					presentation.Block(oldSPlayerIid, PresentationChannel.PlayerModifiers, 0.0f, 0.5f);
					presentation.Sequence(iid, PresentationChannel.All, 0.0f, 0.0f, () =>
					{
						PlayerModifier.StealArtifact(oldControllerIndex, newControllerIndex, slotIndex,
							iid, abilities, _action, energy, newSubEntityIid, subPlayerModifierIid, subPlayerModifierAbilities);
						GameController.TrackCard(cardowner, newControllerIndex, cardiid, cardguid,
							burnState, cardFlags, GameController.Instance.SGame.AllPlayersRevealedFlags,
							CardTracker.TrackedZone.InPlay);
					});
				}
			}
			else
			{
				// Outside presentation, the card is still registered as in play under the new
				// controller while the game populates on reload.
				if (sgame.IsPopulateOnReload && scard != null)
				{
					GameController.TrackCard(scard.owner, controller, scard.iid, scard.cardguid,
						scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags,
						CardTracker.TrackedZone.InPlay);
				}
			}
			return null;
		}

		public void SetSlotIndex(int index)
		{
			slotIndex = index;
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}
		/// <summary>
		/// Restores the cached card data after loading, preferring the database entry for cardGuid.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			cardData = CardDatabase.Instance.GetCardData(cardGuid) ?? (scard != null ? scard.CardData : null);
		}
		/// <summary>
		/// First loading pass: the IID must not already be registered, the stored controller must
		/// match the owning player and a card must be present; the card is restored next, then this
		/// entity is bound and registered, then the sub-entity chain is restored recursively.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization player modifier Iid duplication"))
				return false;
			if (!XDebug.Verify(GetPlayerIdx(sgame) == splayer.Index, "Game state deserialization player modifier controller mismatch"))
				return false;
			if (!XDebug.Verify(scard != null, "Game state deserialization player modifier null scard"))
				return false;

			if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
				return false;

			this.sgame = sgame;
			sgame.RestoreEntity(Iid, this);

			// Saves from setup versions below 25 get durability reset to the card's health.
			if (sgame.GameSetup.Version < 25)
			{
				if (scard.CardData.HasDurability)
					durability = scard.CardData.health;
			}

			if (subEntity != null && !subEntity.OnAfterJsonDeserialize1Self(sgame, splayer))
				return false;

			return true;
		}

		/// <summary>
		/// Second loading pass, run after every entity is registered, first for the card and then
		/// down the stacked chain.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
				return false;
			if (subEntity != null && !subEntity.OnAfterJsonDeserialize2Post(sgame, splayer))
				return false;
			return true;
		}

		/// <summary>
		/// The fold order is IID (unless ignored), card, controller, energy, durability, the action
		/// flag as a float, then the stacked chain, so the same state always gives the same sum.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint sum = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				sum = CRC32.Add((uint)Iid, sum);
			sum = scard.Checksum(sum, checksumFlags);
			sum = CRC32.Add((uint)playerIndex, sum);
			sum = CRC32.Add((uint)energy, sum);
			sum = CRC32.Add((uint)durability, sum);
			sum = CRC32.Add(hasAction ? 1.0f : 0.0f, sum);
			if (subEntity != null)
				sum = subEntity.Checksum(sum, checksumFlags);
			return sum;
		}

		/// <summary>
		/// Folds the same values in the same order as Checksum and writes each running sum in hex
		/// beside its field; the sub-entity is printed only when it is an SPlayerModifier.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint sum = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				sum = CRC32.Add((uint)Iid, sum);
			sum = scard.Print(strb, sum, checksumFlags);
			strb.AppendFormat("playerIndex: {0} [{1:x}]\n", playerIndex, sum = CRC32.Add((uint)playerIndex, sum));
			strb.AppendFormat("energy: {0} [{1:x}]\n", energy, sum = CRC32.Add((uint)energy, sum));
			strb.AppendFormat("durability: {0} [{1:x}]\n", durability, sum = CRC32.Add((uint)durability, sum));
			strb.AppendFormat("hasAction: {0} [{1:x}]\n", hasAction, sum = CRC32.Add(hasAction ? 1.0f : 0.0f, sum));
			if (subEntity != null)
			{
				var subPlayerModifier = subEntity as SPlayerModifier;
				if (XDebug.Verify(subPlayerModifier != null))
				{
					sum = subPlayerModifier.Print(strb, sum, checksumFlags);
				}
			}
			return sum;
		}
		public override string ToString()
		{
			string name = "UnknownPlayerModifier";
			if (scard != null)
				name = scard.Name;
			return string.Format("SPlayerModifier({0}[{1}])@{2}", name, cardGuid, iid);
		}


		private static int fieldCount = typeof(SPlayerModifier).GetFieldCount();

		/// <summary>
		/// Pairs a doomed modifier's IID with its abilities; ChangeController passes a list of
		/// these by reference into destruction simulation and then into the destroy sequence.
		/// </summary>
		public struct PlayerModifierToDestroy
		{
			public IID iid;
			public SAbilities abilities;

			public PlayerModifierToDestroy(IID iid, SAbilities abilities)
			{
				this.iid = iid;
				this.abilities = abilities;
			}
		}

		/// <summary>
		/// Snapshot of one stacked modifier, built in Present for the view; the card fields keep
		/// default values when the modifier has no card.
		/// </summary>
		public class NestedArtifactData
		{
			public IID iid;
			public IID cardIid;
			public GUID cardGuid;
			public int owner;
			public BurnState burnState;
			public uint revealed;
			public uint revealedStealth;
			public CardFlags cardFlags;
			public SAbilities abilities;
			public int durability;
			public int maxdurability;
			public NestedArtifactData(SPlayerModifier artifact)
			{
				this.iid = artifact.Iid;
				var scard = artifact.SCard;
				if (scard != null)
				{
					this.cardIid = scard.Iid;
					this.cardGuid = scard.Guid;
					this.owner = scard.owner;
					this.burnState = scard.BurnState;
					this.revealed = scard.revealed;
					this.revealedStealth = scard.revealedStealth;
					this.cardFlags = scard.Flags;
				}
				this.abilities = artifact.Abilities.Clone();
				this.durability = artifact.Durability;
				this.maxdurability = artifact.MaxDurability;
			}
		}
	}
}
