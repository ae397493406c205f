/*
 * Picks the target for a spawned persistent fx when the fx source is a PlayerModifier. It looks
 * through that modifier's abilities for a live one with a fixed GUID and evaluates the ability's
 * value at index 2 as an integer instance id. The entity with that id becomes the target. If the
 * source is not a PlayerModifier, no matching ability exists, or any lookup fails with a warning,
 * it falls back to the base target, the fx params target.
 */
using BrisaTec.Util;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public class FxImperativeBell : FxPersistentParamOverride
	{
		//--------------------------------------------------------------------------
		private static readonly GUID TargetAbilityGuid = new GUID( 823115443571267222ul );
		private const int AbilityValueIndex = 2;

		//--------------------------------------------------------------------------
		protected override FxEntity GetTarget( FxRoot fxRoot )
		{
			var sourcePlayerModifier = fxRoot.FxParams.Source.Entity as PlayerModifier;

			if ( sourcePlayerModifier != null )
			{
				foreach ( var ability in sourcePlayerModifier.Abilities.GetAbilities( sourcePlayerModifier.CardData ) )
				{
					if ( ability.Data.guid != TargetAbilityGuid || !ability.IsAlive )
						continue;

					if ( !ability.Values.IsValidIdx( AbilityValueIndex ) )
					{
						XDebug.LogWarning( "Failed to ImperativeBell target iid from values. values index: {0} is invalid", AbilityValueIndex );
						break;
					}

					var entity = GameController.Instance.SGame.GetEntity( sourcePlayerModifier.Iid );

					if ( entity == null )
					{
						XDebug.LogWarning( "Failed to ImperativeBell ssourcePlayerModifier from iid: {0}", sourcePlayerModifier.Iid );
						break;
					}

					var context = new SActivationContext( GameController.Instance.SGame, entity );
					// The value is evaluated in a context built from the game-state entity that
					// has the modifier's own iid. The integer result is cast to uint to form the
					// IID that is looked up.
					var targetIid = ability.Values[AbilityValueIndex].EvaluateInteger( ref context );
					var target = GameController.Instance.TryGetObject<Entity>( new IID( (uint)targetIid ) );

					if ( target != null )
					{
						return new FxEntity( target );
					}
					else
					{
						XDebug.LogWarning( "Failed to ImperativeBell target from iid: {0}", targetIid );
						break;
					}
				}
			}

			return base.GetTarget( fxRoot );
		}		
	}
}
