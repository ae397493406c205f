/*
 * Adds to or sets the energy of each target that is a creature, a player modifier or a relic, and
 * queues an animation that shows the new value when the game has presentation. CanTarget and
 * Activate share InternalActivate; CanTarget passes perform false, so only the target checks and
 * stealth handling run. The result starts as NoTargets. Each handled target clears NoTargets and
 * sets Success. Creatures that are out of play or dead mark Destroyed, and creatures without
 * energy mark Fizzled. Any other entity type stops the loop with an error.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// For setting or adding energy to a targeted creature, player modifier or relic.
	/// Adds clamp to zero; sets clamp to -1 for creatures and to zero otherwise.
	/// </summary>
	public class EnergyModifyEffect : CardEffect
	{
		public enum ModifyType
		{
			Add,
			Set,
		}

		/// <summary>
		/// Fixed at construction, so one instance always adds or always sets.
		/// </summary>
		private ModifyType modifyType;

		public EnergyModifyEffect( ModifyType type )
		{
			modifyType = type;
		}

		/// <see cref="CardEffect.ValidTargetFlags"/>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Creature;

		/// <summary>
		/// Checks the targets without performing the energy change.
		/// </summary>
		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic )
		{
			ActivationResult activationResult = InternalActivate( ref context, ability, 0, false );
			return activationResult.Error == null;
		}

		/// <summary>
		/// Common Activate and CanTarget implementation.
		/// </summary>
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			// With an empty target list, this NoTargets result is returned unchanged and Success
			// is never set.
			ActivationResult activationResult = new ActivationResult( ActivationResultType.NoTargets, null );
			InitializeActivationResultStealth( ref activationResult, context.sactor, ability );

			// Destroyed and fizzled creatures use continue, so the remaining targets are still
			// handled.
			foreach( ISEntity target in context.GetTargets() )
			{
				SCreature targetCreature;
				SPlayerModifier targetPlayerModifier;
				SRelic targetRelic;

				if( (targetCreature = target as SCreature) != null )
				{
					// Creatures that left play or died are skipped without any energy change.
					if( !targetCreature.IsInPlay( context.sgame ) || !targetCreature.IsAlive )
					{
						activationResult.Destroyed = true;
						continue;
					}

					// Creatures with no energy stat fizzle instead of gaining one.
					if( !targetCreature.HasEnergy )
					{
						activationResult.Fizzled = true;
						continue;
					}

					// Presents stealth, VFX, reveal card if needed
					TryRevealStealthAndPresent( ref activationResult, context.sgame, context.sactor, context.STarget, null, perform );

					if( perform )
					{
						switch( modifyType )
						{
							case ModifyType.Add:
							{
								// Add never goes below zero: energy 2 plus a value of -5 gives
								// Max(0, -3) = 0.
								targetCreature.Energy = XMath.Max( 0, targetCreature.Energy + ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}
							
							case ModifyType.Set:
							{
								// Set on a creature may go as low as -1: a value of -3 gives -1.
								// Player modifiers and relics clamp Set at 0 instead.
								targetCreature.Energy = XMath.Max( -1, ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}

							default:
							{
								XDebug.LogError( "Unhandled energy modify type." );
								break;
							}
						}

						if( context.sgame.IsPresentation )
						{
							IID creatureIid = targetCreature.Iid;
							// The iid and the final energy are copied into locals, so the deferred
							// delegate shows the value as it stands after this change.
							int postCalcEnergy = targetCreature.Energy;

							using( Presentation presentation = Presentation.Build( context.sgame, "" ) )
							{
								float energyAnimTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureEnergyAnimationTime;
								presentation.Sequence( creatureIid, PresentationChannel.Property, 0, energyAnimTime, delegate
								{
									// The view object is looked up by iid when the sequence runs,
									// not when it is queued.
									Creature creature = GameController.Instance.TryGetObject<Creature>( creatureIid );
									if( XDebug.Verify( creature != null ) )
									{
										creature.UpdateEnergy( postCalcEnergy );
									}
								} );
							}
						}
					}

					// These flags are set outside the perform block, so CanTarget reports a
					// success for this target too.
					activationResult.NoTargets = false;
					activationResult.Success = true;
				}
				else if( (targetPlayerModifier = target as SPlayerModifier) != null )
				{
					// Presents stealth, VFX, reveal card if needed
					TryRevealStealthAndPresent( ref activationResult, context.sgame, context.sactor, context.STarget, null, perform );

					if( perform )
					{
						switch( modifyType )
						{
							case ModifyType.Add:
							{
								targetPlayerModifier.Energy = XMath.Max( 0, targetPlayerModifier.Energy + ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}
							
							case ModifyType.Set:
							{
								// Unlike creatures, a player modifier's Set clamps at 0.
								targetPlayerModifier.Energy = XMath.Max( 0, ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}

							default:
							{
								XDebug.LogError( "Unhandled energy modify type." );
								break;
							}
						}

						if( context.sgame.IsPresentation )
						{
							// Captured for the deferred presentation delegate, as in the creature
							// branch.
							IID playerModifierIid = targetPlayerModifier.Iid;
							int postCalcEnergy = targetPlayerModifier.Energy;

							using( Presentation presentation = Presentation.Build( context.sgame, "" ) )
							{
								float energyAnimTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureEnergyAnimationTime;
								presentation.Sequence( playerModifierIid, PresentationChannel.Property, 0, energyAnimTime, delegate
								{
									PlayerModifier playerModifier = GameController.Instance.TryGetObject<PlayerModifier>( playerModifierIid );
									if( XDebug.Verify( playerModifier != null ) )
									{
										playerModifier.UpdateEnergy( postCalcEnergy );
									}
								} );
							}
						}
					}

					activationResult.NoTargets = false;
					activationResult.Success = true;
				}
				else if( (targetRelic = target as SRelic) != null )
				{
					// Presents stealth, VFX, reveal card if needed
					TryRevealStealthAndPresent( ref activationResult, context.sgame, context.sactor, context.STarget, null, perform );

					if( perform )
					{
						switch( modifyType )
						{
							case ModifyType.Add:
							{
								// Add for relics clamps at 0, the same as for the other target
								// kinds.
								targetRelic.Energy = XMath.Max( 0, targetRelic.Energy + ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}

							case ModifyType.Set:
							{
								// A relic's Set clamps at 0, not at -1.
								targetRelic.Energy = XMath.Max( 0, ability.Values[ effectIndex ].EvaluateInteger( ref context ) );
								break;
							}

							default:
							{
								XDebug.LogError( "Unhandled energy modify type." );
								break;
							}
						}

						if( context.sgame.IsPresentation )
						{
							IID relicIid = targetRelic.Iid;
							int postCalcEnergy = targetRelic.Energy;

							using( Presentation presentation = Presentation.Build( context.sgame, "" ) )
							{
								float energyAnimTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureEnergyAnimationTime;
								presentation.Sequence( relicIid, PresentationChannel.Property, 0, energyAnimTime, delegate
								{
									RelicObject relicObj = GameController.Instance.TryGetObject<RelicObject>( relicIid );
									if( XDebug.Verify( relicObj != null ) )
									{
										relicObj.UpdateEnergy( postCalcEnergy );
									}
								} );
							}
						}
					}

					activationResult.NoTargets = false;
					activationResult.Success = true;
				}
				else
				{
					// When performing, the targets earlier in the list keep their energy changes,
					// and the targets after this one are not visited.
					activationResult.SetError( "simulate EnergyModifyEffect: invalid target" );
					return activationResult;
				}
			}

			return activationResult;
		}

		/// <summary><see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/></summary>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			// Activate passes the caller's effect index, so the value evaluated comes from that
			// effect's entry in ability.Values.
			return InternalActivate( ref context, ability, effectIndex, true );
		}
	}
}
