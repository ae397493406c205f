using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public class FxPersistentParamOverride : FxNode
	{
		// If the fx spawns an entity that indexes itself after the fx which spawns it then the next update loop will destroy it and this script will continue spawning more until 
		// the game freezes.  Due to this to compensate for one example this class has this InstanceLimit to prevent the issue until such as more elegant solution is worked out.
		public int InstanceLimit = 100;

		//--------------------------------------------------------------------------
		protected virtual FxEntity GetSource( FxRoot fxRoot ) { return fxRoot.FxParams.Source; }
		protected virtual FxEntity GetTarget( FxRoot fxRoot ) { return fxRoot.FxParams.Target; }

		protected virtual int? GetIntensity( FxRoot fxRoot ) { return fxRoot.FxParams.Intensity; }

		public string PrefabName;

		private FxRoot SpawnedFx;

		private static int InstanceCount;

		private static readonly GUID TargetAbilityGuid = new GUID( 443141045780009599ul );

		private const int LaneIndexValueIndex = 1;


		//--------------------------------------------------------------------------
		protected override bool OnInitialize( FxRoot fxRoot )
		{
			if ( !base.OnInitialize( fxRoot ) )
			{
				XDebug.LogWarning( "Failed to initialize base" );
				return false;
			}

			// At the cap, initialization fails and nothing is spawned.
			if ( InstanceCount >= InstanceLimit )
			{
				XDebug.LogWarning( "Attempt to create {0}. InstanceCount: {1}, InstanceLimit: {2}", this, InstanceCount, InstanceLimit );
				return false;
			}

			var fxParams = new FxParams( GetSource( fxRoot ), GetTarget( fxRoot ), GetIntensity( fxRoot ) );
			SpawnedFx = FxRoot.PlayFromResource( PrefabName, fxParams );

			// Only successful spawns are counted, so the matching decrement in OnStopFx keeps the
			// count balanced.
			if ( SpawnedFx != null )
				InstanceCount++;

			return true;
		}

		protected override void OnStartFx() {}

		protected override bool OnStopFx( bool hardStop )
		{
			if ( SpawnedFx != null )
			{
				SpawnedFx.StopFx( hardStop );
				// Cleared so a second stop does not decrement the shared count again.
				SpawnedFx = null;

				InstanceCount--;
			}

			return true;
		}
	}
}
