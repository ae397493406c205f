/*
 * Overrides selected parts of a ParticleSystem (start color, renderer mesh, renderer material),
 * each gated by its own Apply flag, and runs both at Awake and whenever inspector values change.
 * Awake falls back to a ParticleSystem on the same object, and Apply does nothing while none is
 * set.
 */
namespace BrisaTec.Util
{
	using UnityEngine;

	using Object = UnityEngine.Object;

	public class ParticleSystemConfig : MonoBehaviour
	{
		public ParticleSystem ParticleSystem;

		public bool ApplyStartColor;
		public Color StartColor;

		public bool ApplyMesh;
		public Mesh Mesh;

		public bool ApplyMaterial;
		public Material Material;

		public void Awake()
		{
			if (ParticleSystem == null)
			{
				ParticleSystem = GetComponent<ParticleSystem>();
			}
			Apply();
		}

		public void OnValidate()
		{
			Apply();
		}

		public void Apply()
		{
			if (ParticleSystem == null)
			{
				return;
			}
			
			if (ApplyStartColor)
			{
				var main = ParticleSystem.main;
				main.startColor = StartColor;
			}

			// Mesh and material live on the renderer component, not on the ParticleSystem, so they
			// are skipped when no renderer exists.
			var renderer = ParticleSystem.GetComponent<ParticleSystemRenderer>();
			if (renderer != null)
			{
				if (ApplyMesh)
				{
					renderer.mesh = Mesh;
				}
				if (ApplyMaterial)
				{
					renderer.material = Material;
				}
			}
		}
	}
}
