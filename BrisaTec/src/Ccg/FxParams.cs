/*
 * FxEntity describes one end of an effect, source or target, either through a GameObject or Entity
 * whose transform is re-read lazily, or through a fixed player index and pose. FxParams bundles a
 * source, a target, an optional intensity and an auto-destroy flag. Getters on FxEntity call
 * resolve, which refreshes at most once per frame by comparing against Time.frameCount. The first
 * resolve after construction, or after the GameObject changes, also records the Initial pose
 * values.
 */
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class FxEntity
	{
		[SerializeField] private GameObject gameObject;

		[SerializeField] private int playerIdx = -1;
		[SerializeField] private Vector3 position;
		[SerializeField] private Vector3 eulerAngles;
		[SerializeField] private Vector3 scale;

		[SerializeField] private Vector3 initialPosition;
		[SerializeField] private Vector3 initialEulerAngles;
		[SerializeField] private Vector3 initialScale;

		public GameObject GameObject
		{
			get { return gameObject; }
			set
			{
				if ( gameObject != value )
				{
					gameObject = value;
					// Resetting to -1 makes the following resolve run at once and capture a fresh
					// initial pose for the new object.
					resolveFrameCount = -1;
					resolve();
				}
			}
		}

		/// <summary>
		/// Only resolve assigns this, from the GameObject's Entity component; when the GameObject
		/// is null the previous value is left as it was.
		/// </summary>
		private Entity entity;

		//--------------------------------------------------------------------------
		public FxEntity() {}
		public FxEntity( GameObject gameObject )
		{
			this.gameObject = gameObject;
			resolve();
		}
		public static implicit operator FxEntity( GameObject gameObject ) { return new FxEntity( gameObject ); }

		public FxEntity( Entity entity )
		{
			gameObject = entity != null ? entity.gameObject : null;
			resolve();
		}
		public static implicit operator FxEntity( Entity entity ) { return new FxEntity( entity ); }

		public FxEntity( int playerIdx, Transform transform )
		{
			this.playerIdx = playerIdx;
			// With a null transform, position and angles fall back to zero and scale falls back to
			// one.
			position = transform != null ? transform.position : Vector3.zero;
			eulerAngles = transform != null ? transform.eulerAngles : Vector3.zero;
			scale = transform != null ? transform.lossyScale : Vector3.one;
			resolve();
		}

		public FxEntity( int playerIdx, Vector3 position, Vector3 eulerAngles, Vector3 scale )
		{
			this.playerIdx = playerIdx;
			this.position = position;
			this.eulerAngles = eulerAngles;
			this.scale = scale;
			resolve();
		}

		// Set this player iff no gameObject used to determine this data.
		public int PlayerIdx
		{
			get
			{
				resolve();
				return playerIdx;
			}
		}

		public Entity Entity
		{
			get { return entity; }
			set { GameObject = value != null ? value.gameObject : null; }
		}

		public Vector3 Position
		{
			get
			{
				resolve();
				return position;
			}
		}

		public Vector3 EulerAngles
		{
			get
			{
				resolve();
				return eulerAngles;
			}
		}

		public Vector3 Scale
		{
			get
			{
				resolve();
				return scale;
			}
		}
		
		public Vector3 InitialPosition
		{
			get
			{
				resolve();
				return initialPosition;
			}
		}

		public Vector3 InitialEulerAngles
		{
			get
			{
				resolve();
				return initialEulerAngles;
			}
		}

		public Vector3 InitialScale
		{
			get
			{
				resolve();
				return initialScale;
			}
		}

		//--------------------------------------------------------------------------
		private int resolveFrameCount = -1;		// To prevent unnecessary resolves every time params values are queried.

		private void resolve()
		{
			// For example, reading Position and then Scale in the same frame performs the
			// transform reads only once.
			if ( resolveFrameCount == Time.frameCount )
				return;

			if ( gameObject != null )
			{
				entity = gameObject.GetComponent<Entity>();

				position = gameObject.transform.position;
				eulerAngles = gameObject.transform.eulerAngles;
				scale = gameObject.transform.lossyScale;
			}

			// A resolved entity's player index overrides any index given to a constructor.
			if ( entity != null && entity.IEntity != null )
				playerIdx = entity.IEntity.PlayerIdx;

			if ( entity != null )
			{
				// Cards and creatures take their pose from the first child Animation rather than
				// the root transform; if none is found, Verify fails and the root values remain.
				if ( entity is Card || entity is Creature )
				{
					var animation = entity.GetComponentInChildren<Animation>();

					if ( XDebug.Verify( animation != null ) )
					{
						position = animation.transform.position;
						eulerAngles = animation.transform.eulerAngles;
						scale = animation.transform.lossyScale;
					}
				}
				else if ( entity is Player )
				{
					var player = entity as Player;

					if ( player != null )
					{
						position = player.Portrait.portraitImage.transform.position;
						eulerAngles = player.Portrait.portraitImage.transform.eulerAngles;
						scale = player.Portrait.portraitImage.transform.lossyScale;
					}
				}
			}

			// Only the first resolve stores the Initial values; later frames update just the
			// current pose.
			if ( resolveFrameCount == -1 )
			{
				initialPosition = position;
				initialEulerAngles = eulerAngles;
				initialScale = scale;
			}

			resolveFrameCount = Time.frameCount;
		}
	}


	[Serializable]
	public class FxParams
	{
		//--------------------------------------------------------------------------
		public FxParams() { Source = new FxEntity(); Target = new FxEntity(); }

		public FxParams( FxEntity source = null, FxEntity target = null, int? intensity = null )
		{
			// Missing endpoints are replaced with empty FxEntity instances, so this constructor
			// leaves neither Source nor Target null.
			Source = source != null ? source : new FxEntity();
			Target = target != null ? target : new FxEntity();
			Intensity = intensity;
		}

		//--------------------------------------------------------------------------
		public FxEntity Source;
		public FxEntity Target;
		/// <summary>
		/// The value is kept as a flag plus an int in serialized fields. Because the getter maps a
		/// missing intensity to 0, it never returns null.
		/// </summary>
		public int? Intensity { get { return HasIntensity ? IntensityValue : 0; } set { HasIntensity = value != null; IntensityValue = value ?? 0; } }
		public bool AutoDestroyOnEnd = true;

		[SerializeField] private bool HasIntensity;
		[SerializeField] private int IntensityValue;
	}
}
