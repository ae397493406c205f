/*
 * Scales a particle system and every particle system below it in the hierarchy by a factor,
 * multiplying the module values that the ScaleParams flags select. RescaleThis turns the wanted
 * scale into a factor relative to AppliedScale. Rescale then walks the hierarchy depth-first,
 * collecting the systems and a snapshot of their current values into two parallel lists, and
 * RescaleImpl writes each snapshot times the factor back. The snapshot is the current state, so
 * each call compounds on the last, and AppliedScale tracks the running total.
 */
namespace BrisaTec.Util
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;

	public class ParticleSystemScaler : MonoBehaviour
	{
		/// <summary>
		///  Reference to Particle System
		/// </summary>
		public ParticleSystem ScaleParticleSystem;

		public bool ScaleOnAwake;

		/// <summary>
		/// Wanted total scale. RescaleThis applies only the change from AppliedScale to this value.
		/// </summary>
		public float scale = 1;
		public float AppliedScale
		{
			get { return appliedScale; }
			set { appliedScale = value; }
		}

		/// <summary>
		/// Scale already baked into the particle systems. It starts at 1, so the values found at
		/// first are treated as unscaled.
		/// </summary>
		private float appliedScale = 1;
		/// <summary>
		/// Inspector switches for the modules to scale. By default these are start speed, start
		/// size, gravity and shape.
		/// </summary>
		public ScaleParams scaleParams = ScaleParams.Default();
		

		public void Awake()
		{
			// Scaling happens here only when the flag is set; otherwise other code must call
			// RescaleThis.
			if (ScaleOnAwake)
			{
				RescaleThis();
			}
		}

		public void RescaleThis()
		{
			if (ScaleParticleSystem == null)
			{
				ScaleParticleSystem = GetComponent<ParticleSystem>();
			}

			// Example: AppliedScale 2 and scale 3 give factor 1.5, so values that were already
			// doubled end up tripled.
			var scaleFactor = scale / AppliedScale;

			Rescale(ScaleParticleSystem, scaleParams, scaleFactor);

			// Recorded after rescaling so that the next call's ratio is taken from this new
			// baseline.
			AppliedScale = scale;
		}

		/// <summary>
		/// Automatically scale the particle system and all children.
		/// </summary>
		/// <param name="particleSystem">particle system which will be scaled</param>
		/// <param name="scaleParams">scale params</param>
		/// <param name="scaleFactor">scale factor</param>
		public static void Rescale(ParticleSystem particleSystem, ScaleParams scaleParams, float scaleFactor)
		{
			// Skips the hierarchy walk for a factor near 1, for instance when scale already equals
			// AppliedScale.
			if (Mathf.Approximately(scaleFactor, 1))
			{
				return;
			}

			var particleSystems = new List<ParticleSystem>();
			var initialScaleValues = new List<ScaleValues>();
			// Both lists are filled in the same order, so index i in each refers to the same
			// system.
			CollectParticleSystemsAndInitialScaleValues(particleSystem.gameObject, particleSystems, initialScaleValues);
			RescaleImpl(particleSystems, scaleParams, initialScaleValues, scaleFactor);
		}

		private static void CollectParticleSystemsAndInitialScaleValues(GameObject childGameObject, List<ParticleSystem> particleSystems, List<ScaleValues> initialScaleValues)
		{
			// Every ParticleSystem on this object gets its snapshot before the recursion into
			// children, which gives a parent-first, depth-first order.
			var childParticleSystem = childGameObject.GetComponents<ParticleSystem>();
			foreach (var ps in childParticleSystem)
			{
				initialScaleValues.Add(GetScaleValues(ps));
			}

			particleSystems.AddRange(childParticleSystem);

			for (var i = 0; i < childGameObject.transform.childCount; i++)
			{
				CollectParticleSystemsAndInitialScaleValues(childGameObject.transform.GetChild(i).gameObject, particleSystems, initialScaleValues);
			}
		}

		private static void RescaleImpl(List<ParticleSystem> particleSystems, ScaleParams scaleParams, List<ScaleValues> initialScaleValues, float scaleFactor)
		{
			for (var i = 0; i < particleSystems.Count; i++)
			{
				// Relies on the two lists having equal length and matching order, as
				// CollectParticleSystemsAndInitialScaleValues builds them.
				SetScaleValues(particleSystems[i], scaleParams, initialScaleValues[i], scaleFactor);
			}
		}

		private static ScaleValues GetScaleValues(ParticleSystem particleSystem)
		{
			ScaleValues scaleValues;
			scaleValues.startSpeedMultiplier = particleSystem.main.startSpeedMultiplier;
			scaleValues.startLifetimeMultiplier = particleSystem.main.startLifetimeMultiplier;
			scaleValues.startSizeMultiplier = particleSystem.main.startSizeMultiplier;
			scaleValues.startSizeYMultiplier = particleSystem.main.startSizeYMultiplier;
			scaleValues.startSizeZMultiplier = particleSystem.main.startSizeZMultiplier;
			// Emission rates are stored as the curve multipliers of their MinMaxCurves, so scaling
			// keeps the curve shapes.
			scaleValues.emissionRateOverTime = particleSystem.emission.rateOverTime.curveMultiplier;
			scaleValues.emissionRateOverDistance = particleSystem.emission.rateOverDistance.curveMultiplier;
			scaleValues.gravityModifierMultiplier = particleSystem.main.gravityModifierMultiplier;
			scaleValues.maxParticles = particleSystem.main.maxParticles;
			scaleValues.shapeBox = particleSystem.shape.scale;
			scaleValues.shapeLength = particleSystem.shape.length;
			scaleValues.shapeRadius = particleSystem.shape.radius;

			return scaleValues;
		}

		private static void SetScaleValues(ParticleSystem particleSystem, ScaleParams scaleParams, ScaleValues scaleValues, float factor)
		{
			// The module structs are handles into the particle system, so setting properties on
			// these locals changes the system itself.
			var main = particleSystem.main;
			var emission = particleSystem.emission;

			if (scaleParams.scaleStartSpeed)
			{
				main.startSpeedMultiplier = scaleValues.startSpeedMultiplier * factor;
			}

			if (scaleParams.scaleStartLifetime)
			{
				main.startLifetimeMultiplier = scaleValues.startLifetimeMultiplier * factor;
			}

			// Chooses between per-axis and uniform size multipliers, depending on whether the
			// system uses 3D start size.
			if (scaleParams.scaleStartSize)
			{
				// Each axis is set from its own multiplier read in GetScaleValues.
				if (main.startSize3D)
				{
					main.startSizeXMultiplier = scaleValues.startSizeMultiplier * factor;
					main.startSizeYMultiplier = scaleValues.startSizeYMultiplier * factor;
					main.startSizeZMultiplier = scaleValues.startSizeZMultiplier * factor;
				}
				else
				{
					main.startSizeMultiplier = scaleValues.startSizeMultiplier * factor;
				}
			}


			if (scaleParams.scaleEmissionRateOverTime)
			{
				emission.rateOverTimeMultiplier = scaleValues.emissionRateOverTime * factor;
			}

			if (scaleParams.scaleEmissionRateOverDistance)
			{
				emission.rateOverDistanceMultiplier = scaleValues.emissionRateOverDistance * factor;
			}

			if (scaleParams.scaleGravityModifier)
			{
				main.gravityModifierMultiplier = scaleValues.gravityModifierMultiplier * factor;
			}


			if (scaleParams.scaleMaxParticles)
			{
				// The cast truncates toward zero: 100 particles times 0.55 gives 55, and 3 times
				// 0.3 gives 0.
				main.maxParticles = (int)(scaleValues.maxParticles * factor);
			}

			// Box scale, length and radius are all scaled together, whatever shape type is in use.
			if (scaleParams.scaleShape)
			{
				var shape = particleSystem.shape;

				shape.scale = scaleValues.shapeBox * factor;
				shape.length = scaleValues.shapeLength * factor;
				shape.radius = scaleValues.shapeRadius * factor;
			}
		}


		/// <summary>
		/// Serializable so the struct appears in the inspector as a set of per-module switches.
		/// </summary>
		[Serializable]
		public struct ScaleParams
		{
			public bool scaleStartSpeed;
			public bool scaleStartLifetime;
			public bool scaleStartSize;
			public bool scaleEmissionRateOverTime;
			public bool scaleEmissionRateOverDistance;
			public bool scaleGravityModifier;
			public bool scaleMaxParticles;
			public bool scaleShape;

			public static ScaleParams Default()
			{
				return new ScaleParams
				{
					scaleStartSpeed = true,
					scaleStartLifetime = false,
					scaleStartSize = true,
					scaleEmissionRateOverTime = false,
					scaleEmissionRateOverDistance = false,
					scaleGravityModifier = true,
					scaleMaxParticles = false,
					scaleShape = true
				};
			}
		}

		/// <summary>
		/// Snapshot of one system's values, taken before any writes so that each factor applies to
		/// the pre-call state.
		/// </summary>
		private struct ScaleValues
		{
			public float startSpeedMultiplier;
			public float startLifetimeMultiplier;
			public float startSizeMultiplier;
			public float startSizeYMultiplier;
			public float startSizeZMultiplier;
			public float emissionRateOverTime;
			public float emissionRateOverDistance;
			public float gravityModifierMultiplier;
			public int maxParticles;
			public Vector3 shapeBox;

			public float shapeLength;
			public float shapeRadius;
		}
	}
}
