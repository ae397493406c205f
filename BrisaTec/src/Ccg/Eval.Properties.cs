using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// EvalOriginalTargetLane is an evaluator that returns the original lane, which is the index of the lane at the time when actions target a game entity, or during a  
	/// trigger.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalOriginalTargetLane : EvalBase<long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }
		public override long Evaluate(ref SActivationContext context)
		{
            // Captured when the action targeted or the trigger fired, so the result can differ
            // from the entity's current lane if it has moved since.
            return context.originalLane;
		}
	};

	/// <summary>
	/// Evaluator that returns the ability being activated. 
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalActivatingAbility : EvalBase<SCardAbility>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }
		public override SCardAbility Evaluate(ref SActivationContext context)
		{
			return context.Ability;
		}
	};

	/// <summary>
	/// Evaluator that returns the source game entity of the currently activating ability.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalAbilitySource : EvalBase<ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }
		public override ISEntity Evaluate(ref SActivationContext context)
		{
			// Source is resolved by id at activation time, so an entity that has since been
			// removed yields NullSEntity.
			ISEntity ae = context.sgame.GetEntity(context.Ability.Source);

			//Returning a NullSEntity instance rather than null should, in theory, prevent issues with entities being moved or destroyed between being referenced in a 
			//delayed ability and the ability actually activating.  If a real entity ends up being 'NullSEntity', it means that the entity is in a truly invalid state (which shouldn't be possible if the card is implemented correctly)
			return ae ?? NullSEntity.Instance;
		}
	};

	/// <summary>
	/// EvalActor is an evaluator that returns the game entity that initiated the game action (such as spawning a card, or dealing damage).
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalActor : EvalBase<ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }
		public override ISEntity Evaluate(ref SActivationContext context)
		{
			return context.sactor;
		}
	};

	/// <summary>
	/// EvalTurnNumber is an evaluator that returns the current turn number.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalTurnNumber : EvalBase<long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.BeginPlayPhase); } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }
		public override long Evaluate(ref SActivationContext context)
		{
			return context.sgame.turn;
		}
	};

	/// <summary>
	/// EvalOccupyingCreature is an evaluator that returns the creature occupying the same lane as the active ability (never null).
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalOccupyingCreature : EvalBase<ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }
		public override ISEntity Evaluate(ref SActivationContext context)
		{
			// Assumes sactor resolves to a player with a team; unlike the entity variant below,
			// there is no null check before reading lanes.
			STeam teamOwning = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame)).Team;
			int lane = context.sactor.Lane;
			// Out-of-range lanes, including negative ones for entities not on the board, fall
			// through to NullSEntity instead of indexing lanes.
			if (lane >= 0 && lane < teamOwning.lanes.Count)
			{
				SCreature creature = teamOwning.GetCreatureFromLane(lane);
				if (creature != null)
				{
					return creature;
				}
			}
			// NullSEntity is returned instead of null so that chained evaluators can read from it
			// without null checks.
			return NullSEntity.Instance;
		}
	};

	/// <summary>
	/// EvalOccupyingCreatureOfEntity is an evaluator that returns the creature occupying the same lane as the input game entity (never null).
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalOccupyingCreatureOfEntity : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move); } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

		private EvalOccupyingCreatureOfEntity() : base(null) { }
		public EvalOccupyingCreatureOfEntity(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			// Each lookup along the chain may fail; every failure falls back to NullSEntity rather
			// than null.
			ISEntity entity = Subexpression.Evaluate(ref context);
			if(entity != null)
			{
				SPlayer player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
				if(player != null)
				{
					STeam teamOwning = player.Team;
					if(teamOwning != null)
					{
						int lane = entity.Lane;
						if (lane >= 0 && lane < teamOwning.lanes.Count)
						{
							SCreature creature = teamOwning.GetCreatureFromLane(lane);
							if (creature != null)
							{
								return creature;
							}
						}
					}
				}

			}
			return NullSEntity.Instance;
		}
	};

	/// <summary>
	/// EvalIsAlive is an evaluator that returns 1 if the creature returned by the subexpression has not been destroyed and is alive.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalIsAlive : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }

		private EvalIsAlive() : base(null) { }
		public EvalIsAlive(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity res = this.Subexpression.Evaluate(ref context);

			if (XDebug.Verify(res is SCreature, "Expected creature {0}", res))
			{
				SCreature creature = (SCreature)res;
				// A creature that is destroyed, or not alive, yields 0, and a non-creature input
				// also yields 0 after the verification. For that reason 0 does not distinguish a
				// bad input from a dead creature.
				return creature.Destroyed || !creature.IsAlive ? 0 : 1;
			}

			return 0;
		}
	};

	/// <summary>
	/// EvalPropertyAttack is an eval that returns the attack of an entity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyAttack : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyAttack() : base(null) { }
		public EvalPropertyAttack(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity res = this.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(res is SCreature, "Unable to get attack of {0}", res))
			{
				SCreature sCreature = (SCreature)res;
				return sCreature.Attack;
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyMana is an eval that returns the mana of an entity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyMana : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; } }

		private EvalPropertyMana() : base(null) { }
		public EvalPropertyMana(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			// A null input returns 0 silently; only a non-null non-player input raises the
			// verification.
			ISEntity res = this.Subexpression.Evaluate(ref context);
			if (res != null)
			{
				SPlayer sPlayer;
				if ((sPlayer = res as SPlayer) != null)
				{
					// Only the Clear mana type is read.
					return sPlayer.GetMana(ManaType.Clear);
				}
				XDebug.Verify(false, "Unable to get mana of {0}", res);
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalStartingTeam is an eval that returns the starting team index of the game.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalStartingTeam : EvalBase<long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		public EvalStartingTeam() { }
		public override long Evaluate(ref SActivationContext context) { return context.sgame.StartingTeam; }
	}

	/// <summary>
	/// EvalMatchType is an eval that returns whether or not the current game is a practice match or a real matchmaking match.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalMatchType : EvalBase<long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		public EvalMatchType() { }
		/// <summary>
		/// The enum is narrowed to int before widening to long, so the result is the enum's
		/// underlying numeric value.
		/// </summary>
		public override long Evaluate(ref SActivationContext context) { return (int)context.sgame.MatchType; }
	}

	/// <summary>
	/// EvalLaneCount is an eval that returns how many lanes are on either team's half of the board.  note: We assume that
	/// every player has the same number of lanes.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalLaneCount : EvalBase<long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		public EvalLaneCount() { }
		/// <summary>
		/// Lanes are read from player 0 alone. With no players, the verification fails and the
		/// result is 0.
		/// </summary>
		public override long Evaluate(ref SActivationContext context) { return XDebug.Verify(context.sgame.players.Count > 0) ? context.sgame.players[0].Lanes.Count : 0; }
	}

	/// <summary>
	/// EvalIsStartingTeam is an eval that returns whether or not the team controlling the specified entity is the game's StartingTeam. 
	/// Returns 0 if the entity's team is not the starting team.  Returns 1 if the entity's team is the starting team. 
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyIsStartingTeam : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyIsStartingTeam() : base(null) { }
		public EvalPropertyIsStartingTeam(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = this.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(entity != null))
			{
				// The comparison uses the team index, not the player index, so every player on the
				// starting team yields 1.
				int teamIndex = entity.GetTeamIndex(context.sgame);
				return (context.sgame.StartingTeam == teamIndex) ? 1 : 0;
			}
			return 0;
		}
	}

	/// <summary>EvalPropertyHasTags is an eval that returns 1 if the source has tags. Returns 0 otherwise.</summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHasTags : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson]
		private string[] tags;

		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyHasTags() : base(null) { }
		public EvalPropertyHasTags(IEval<ISEntity> subexpression, string[] tags) : base(subexpression)
		{
			this.tags = tags;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			// The checks run in this order: creature, then lane enchantment, then generic card.
			// Any other entity type, or null, returns 0 without a verification.
			ISEntity entity = this.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SCreature sCreature;
				if ((sCreature = (entity as SCreature)) != null)
				{
					return sCreature.HasTags(this.tags) ? 1 : 0;
				}
				SLaneEnchantment sLaneEnchantment;
				if ((sLaneEnchantment = (entity as SLaneEnchantment)) != null)
				{
					return sLaneEnchantment.HasTags(this.tags) ? 1 : 0;
				}
				SCard sCard;
				if ((sCard = (entity as SCard)) != null)
				{
					return sCard.HasTags(this.tags) ? 1 : 0;
				}
			}
			return 0;
		}
	}

	/// <summary>EvalCardDataPropertyHasTags is an eval that returns 1 if the CardData's tags match the required tags. Returns 0 otherwise.</summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalCardDataPropertyHasTags : EvalUnaryBase<CardData, long>
	{
		[SerializeToJson]
		private string[] tags;

		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalCardDataPropertyHasTags() : base(null) { }
		public EvalCardDataPropertyHasTags(IEval<CardData> subexpression, string[] tags) : base(subexpression)
		{
			this.tags = tags;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			CardData data = this.Subexpression.Evaluate(ref context);
			// Null card data counts as having no tags, so it returns 0.
			return data != null && TagCollection.HasTags(data.TagCache, this.tags) ? 1 : 0;
		}
	}

	/// <summary>
	/// EvalPropertyEffectCache is an eval that returns an int value of the cached effect for the card.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyEffectCache : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson]
		private readonly CardEffect.EffectCache effectCache;

		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }
		
		internal EvalPropertyEffectCache() : base(null) { }

		public EvalPropertyEffectCache(IEval<ISEntity> subexpression, CardEffect.EffectCache effectCache)
			: base(subexpression)
		{
			this.effectCache = effectCache;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = this.Subexpression.Evaluate(ref context);
			// Entities without a card have no cached effects; in that case 0 is returned after the
			// verification.
			if (!XDebug.Verify(entity != null && entity.HasCard))
			{
				return 0;
			}
			// The cached value is keyed by the entity's own card data, so the same effect cache
			// can differ between cards.
			return entity.Abilities.GetCachedValue(entity.CardData, this.effectCache);
		}
	}

	/// <summary>
	/// EvalAbilityValue is an eval that returns a CardAbility's value (guid, and indexed by 'ability value index', specified by the evaluator) that is 
	/// attached to a card. 
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyAbilityValue : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson]
		private readonly GUID abilityGuid;

		[SerializeToJson]
		private readonly int valueIndex;

		internal EvalPropertyAbilityValue() : base(null) { }

		public EvalPropertyAbilityValue(IEval<ISEntity> subexpression, GUID abilityGuid, int valueIndex)
			: base(subexpression)
		{
			this.abilityGuid = abilityGuid;
			this.valueIndex = valueIndex;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = this.Subexpression.Evaluate(ref context);
			// Entities without a card have no abilities to search, so they yield 0 after the
			// verification.
			if (!XDebug.Verify(entity != null && entity.HasCard))
			{
				return 0;
			}

			SCardAbility[] abilities = entity.Abilities.GetAbilities(entity.CardData);
			if (!XDebug.Verify(abilities != null))
			{
				return 0;
			}

			//linear search for an ability with the specified GUID.
			foreach (var cardAbility in abilities)
			{
				if (cardAbility.Data.guid == this.abilityGuid)
				{
					// valueIndex must satisfy 0 <= valueIndex < Values.Length; for example, index
					// 2 on an ability with 2 values fails the verification and is skipped.
					if (XDebug.Verify(cardAbility.Values != null && this.valueIndex >= 0 && this.valueIndex < cardAbility.Values.Length))
					{
						// The stored value is itself an evaluator and is evaluated against the
						// current context, so it can depend on match state.
						return cardAbility.Values[this.valueIndex].EvaluateLong(ref context);
					}
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyHasRelation is an eval that returns whether or not the result of the subexpression has the specified relationship with 
	/// the eval's parent card.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHasRelation : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson]
		private readonly TargetFlagSet relation;

		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyHasRelation() : base(null) { }

		public EvalPropertyHasRelation(IEval<ISEntity> subexpression, TargetFlagSet relation) : base(subexpression)
		{
			this.relation = relation;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity e = this.Subexpression.Evaluate(ref context);
			if (e != null)
			{
				// The relation is measured from the actor to the evaluated entity, not the other
				// way around.
				Relation cardRelation = context.sgame.GetRelation(context.sactor, e);
				// relation may list several relations; matching any one of them returns 1.
				if (this.relation.CanTargetRelation(cardRelation))
				{
					return 1;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyCastingCost is an eval that returns the casting cost of the game entity returned from the subexpression.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyCastingCost : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyCastingCost() : base(null) { }
		public EvalPropertyCastingCost(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity e = this.Subexpression.Evaluate(ref context);
			if (e != null)
			{
				// Library card entities use the converted mana cost from their card data; this
				// branch must stay before the e.SCard lookup so they do not fall through to
				// CastingCostClear.
				SLibCardEntity libCardEntity = e as SLibCardEntity;
				if (libCardEntity != null)
				{
					// A library entity without card data costs 0.
					return libCardEntity.CardData == null ? 0 : libCardEntity.CardData.ConvertedManaCost;
				}
				SCard card = e.SCard;
				if (card != null)
				{
					// Entities in play report CastingCostClear, which can differ from the printed
					// converted cost.
					return card.CastingCostClear;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyBurnColor is an evaluator that returns the burn type of the card associated with the entity associated with the evaluators. 
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyBurnColor : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(); } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyBurnColor() : base(null) { }
		public EvalPropertyBurnColor(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity e = this.Subexpression.Evaluate(ref context);
			if (e != null)
			{
				CardData data = e.CardData;
				if (data != null)
				{
					return (long) data.burn;
				}
			}
			// When there is no entity or no card data, Clear (6) is returned instead of 0, so 0
			// stays a real burn value for callers that compare against it.
			return (long)ManaType.Clear;
		}
	}

	/// <summary>
	/// EvalPropertyEnergy is an eval that returns the current energy of a given entity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyEnergy : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }
		
		private EvalPropertyEnergy() : base(null) { }
		public EvalPropertyEnergy(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity e = this.Subexpression.Evaluate(ref context);

			// Relics, creatures and player modifiers each store their energy separately. Null, or
			// any other type, yields 0.
			SRelic sRelic;
			if ((sRelic = (e as SRelic)) != null)
			{
				return sRelic.Energy;
			}
			SCreature sCreature;
			if ((sCreature = (e as SCreature)) != null)
			{
				return sCreature.Energy;
			}
			SPlayerModifier sPlayerModifier;
			if ((sPlayerModifier = (e as SPlayerModifier)) != null)
			{
				return sPlayerModifier.Energy;
			}
			
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyHealth is an eval that returns the current health of a given entity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHealth : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyHealth() : base(null) { }
		public EvalPropertyHealth(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity e = this.Subexpression.Evaluate(ref context);

			// For player modifiers, Durability serves as health.
			SPlayer sPlayer;
			if ((sPlayer = (e as SPlayer)) != null)
			{
				return sPlayer.CurHealth;
			}
			SCreature sCreature;
			if ((sCreature = (e as SCreature)) != null)
			{
				return sCreature.CurHealth;
			}
			SPlayerModifier sPlayerModifier;
			if ((sPlayerModifier = (e as SPlayerModifier)) != null)
			{
				return sPlayerModifier.Durability;
			}

			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyHealthMax returns the MaxHealth of the SGameEntity referenced by the input sub-eval.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHealthMax : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyHealthMax() : base(null) { }
		public EvalPropertyHealthMax(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity res = this.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(res is SCreature, "Unable to get max health of {0}", res))
			{
				SCreature sCreature = (SCreature)res;
				return sCreature.MaxHealth;
			}
			return 0;
		}
	}

	/// <summary>
	/// Evaluates the input sub-evaluator to see if it has an SPlayer.  Accesses the level of the SPlayer.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLevel : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyLevel() : base(null) { }
		public EvalPropertyLevel(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity res = this.Subexpression.Evaluate(ref context);
			SPlayer sPlayer;
			// Non-players, including null, report the default level 0.
			if ((sPlayer = (res as SPlayer)) != null)
			{
				return sPlayer.SetupData.Level;
			}

			//return the default level
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyLane returns the 'Lane' property for an SEntity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLane : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyLane() : base(null) { }
		public EvalPropertyLane(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity res = this.Subexpression.Evaluate(ref context);
			// A null entity yields lane 0, which cannot be told apart from a real lane 0.
			return XDebug.Verify(res != null) ? res.Lane : 0;
		}
	}

	/// <summary>
	/// EvalPropertyLaneIid returns the Iid value of the SLaneEntity in the lane the input SEntity occupies.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLaneIid : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyLaneIid() : base(null) { }
		public EvalPropertyLaneIid(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = this.Subexpression.Evaluate(ref context);
			if(XDebug.Verify(entity != null))
			{
				// The lane entity is looked up on the entity's own team side, using its lane
				// index; each step is verified, and any failure returns 0.
				int teamIndex = entity.GetTeamIndex(context.sgame);
				STeam team = context.sgame.GetTeam(teamIndex);
				if(XDebug.Verify(team != null))
				{
					if(XDebug.Verify(team.lanes.IsValidIdx(entity.Lane)))
					{
						SLaneEntity lane = team.GetLaneEntity(entity.Lane);
						if(XDebug.Verify(lane != null))
						{
							return lane.Iid.value;
						}
					}
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyOpposingPlayer returns the SPlayer of the player opposing the player owning the game entity referenced by the input sub-Eval.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyOpposingPlayer : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyOpposingPlayer() : base(null) { }
		public EvalPropertyOpposingPlayer(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity evalResult = this.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(evalResult != null))
			{
				// The opposite player is derived from the owning player's index. Null input
				// returns null, not NullSEntity, so callers must handle null.
				int playerIndex = context.sgame.GetOppositePlayerIndex(evalResult.GetPlayerIdx(context.sgame));
				return context.sgame.GetPlayer(playerIndex);
			}
			return null;
		}
	}

	/// <summary>
	/// Evaluator that returns 1 if there's a creature in the same lane as the entity retrieved from the sub-expression; 0 otherwise.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHasCreatureInLane : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged, Trigger.Move, Trigger.EnterPlay, Trigger.LeavePlay); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags | TargetFlag.Creature; } }

		private EvalPropertyHasCreatureInLane() : base(null) { }
		public EvalPropertyHasCreatureInLane(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = this.Subexpression.Evaluate(ref context);

			// The lane enchantment check must come before the SLaneEntity check, because the
			// enchantment case resolves the team through its player and would otherwise take the
			// TeamIndex branch if it also matched there.
			SLaneEnchantment laneEnchantment;
			if((laneEnchantment = entity as SLaneEnchantment) != null)
			{
				// A lane enchantment is resolved through its owning player's team, and its own
				// lane index picks the creature slot on that team's side.
				return context.sgame.GetPlayer(laneEnchantment.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(laneEnchantment.Lane) == null ? 0 : 1;
			}

			SLaneEntity laneEntity;
			if ((laneEntity = entity as SLaneEntity) != null)
			{
				// Plain lane entities carry their own TeamIndex, so the team is looked up directly
				// instead of through a player.
				return context.sgame.GetTeam(laneEntity.TeamIndex).GetCreatureFromLane(laneEntity.Lane) == null ? 0 : 1;
			}

			// Reaching here with a null entity is treated as a normal 0; only a non-null entity of
			// an unsupported type raises the verification.
			XDebug.Verify(entity == null, "Failed to get creature in lane of {0}", entity);
			return 0;
		}
	}

	/// <summary>
	/// Evaluator that returns 1 if there's a lane enchantment in the same lane as the entity retrieved from the sub-expression; 0 otherwise.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHasLaneEnchantment : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move, Trigger.ChangeController); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags | TargetFlag.LaneEnchantment; } }

		private EvalPropertyHasLaneEnchantment() : base(null) { }
		public EvalPropertyHasLaneEnchantment(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity refSelEnt = this.Subexpression.Evaluate(ref context);

			// Creatures are checked first and resolve the team through their owning player; lane
			// entities below use their stored TeamIndex.
			SCreature sCreature;
			if ((sCreature = (refSelEnt as SCreature)) != null)
			{
				return context.sgame.GetPlayer(sCreature.GetPlayerIdx(context.sgame)).Team.GetEnchantmentFromLane(sCreature.Lane) == null ? 0 : 1;
			}

			// A lane enchantment occupies its own lane, so it always counts as having one without
			// any lookup.
			if((refSelEnt as SLaneEnchantment) != null)
			{
				return 1;
			}

			SLaneEntity refLe;
			if ((refLe = refSelEnt as SLaneEntity) != null)
			{
				return context.sgame.GetTeam(refLe.TeamIndex).GetEnchantmentFromLane(refLe.Lane) == null ? 0 : 1;
			}

			// Any other entity type, or null, yields 0 without a verification failure.
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyLanes is an eval that returns an enumerator that will enumerate the SLaneEntities for the player retrieved.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLanes : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return this.Subexpression.TargetFlags; } }

		private EvalPropertyLanes() : base(null) { }
		public EvalPropertyLanes(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer = this.Subexpression.Evaluate(ref context) as SPlayer;
			if (XDebug.Verify(splayer != null))
			{
				return Evaluate(splayer);
			}
			// A non-player input yields an empty sequence rather than null, so callers can always
			// enumerate the result.
			return new ISEntity[0];
		}

		/// <summary>
		/// Private overload takes the player directly, so the public Evaluate can fail fast on a
		/// non-player before any enumeration; this method body is an iterator and does not run
		/// until the caller enumerates.
		/// </summary>
		private IEnumerable<ISEntity> Evaluate(SPlayer splayer)
		{
			int minLane;
			int maxLane;
			splayer.GetLaneIndexes(out minLane, out maxLane);
		    STeam team = splayer.Team;
		    // The bound is inclusive, so minLane 0 and maxLane 2 yield three lane entities: 0, 1
		    // and 2. Lanes are read from the team at enumeration time, not at the time Evaluate
		    // was called.
		    for (int i = minLane; i <= maxLane; ++i)
		    {
		        yield return team.lanes.GetLaneEntity(i);
		    }
		}
	}
}
