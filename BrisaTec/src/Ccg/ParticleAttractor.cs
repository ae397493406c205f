/*
 * Pulls the live particles of a particle system toward a target on each frame, using a spring
 * force and a damping term whose strengths are chosen per particle, and ends each particle's life
 * once it comes within a minimum distance of its goal. Start calls Initialize to size the particle
 * buffer before Update reads particles into it, adjusts their velocities and writes them back.
 * When TargetRadius is nonzero, each particle is aimed at the nearest point on a ring around the
 * target instead of at the target itself.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg{
	public class ParticleAttractor:MonoBehaviour{
		public ParticleSystem ParticleSystem;
		public Transform Target;
		public float TargetRadius;
		public float SpringConstantMin;
		public float SpringConstantMax;
		public float DampingMin;
		public float DampingMax;
		public float TargetDistanceMin;
		public bool SizeAsMass;
		ParticleSystem.Particle[] particles;

		private void Start(){
			Initialize();
		}

		public void Initialize(){
			if(!XDebug.Verify(ParticleSystem != null, "ParticleAttractor: {0}", gameObject.name))
				return;
			// The buffer is only regrown, never shrunk, so a later call after maxParticles rises
			// still keeps GetParticles from truncating.
			if(particles == null || particles.Length < ParticleSystem.main.maxParticles)
				particles = new ParticleSystem.Particle[ParticleSystem.main.maxParticles];
		}

		public void Update(){
			if(ParticleSystem.ExistsInScene()){
				// The seed 0 is overwritten with each particle's randomSeed in RandomRange, so a
				// particle gets the same spring constant and damping on every frame.
				Rng rng = new Rng(0);
				int count = ParticleSystem.GetParticles(particles);
				if(count > 0){
					if(Mathf.Approximately(TargetRadius, 0))
						for(int i = 0;i<count;i++)
							UpdateParticle(rng, ref particles[i], Target.position);
					else{
						// The ring lies in the plane perpendicular to the line from the target
						// toward the particle system.
						Vector3 center2particle = ParticleSystem.transform.position-Target.position;
						for(int i = 0;i<count;i++){
							Vector3 pt = PointClosestToCircle(Target.position, center2particle.normalized, TargetRadius, particles[i].position);
							UpdateParticle(rng, ref particles[i], pt);
						}
					}
					ParticleSystem.SetParticles(particles, count);
				}
			}
		}

		void UpdateParticle(Rng rng, ref ParticleSystem.Particle particle, Vector3 targetPosition){
			// In local simulation space, particle positions are relative to the system's
			// transform, so the world-space target is converted to match.
			if(ParticleSystem.main.simulationSpace == ParticleSystemSimulationSpace.Local)
				targetPosition = ParticleSystem.transform.InverseTransformPoint(targetPosition);
			Vector3 offset = particle.position-targetPosition;
			if(offset.sqrMagnitude > TargetDistanceMin*TargetDistanceMin){
				float springConstant = RandomRange(rng, particle.randomSeed, SpringConstantMin, SpringConstantMax);
				Vector3 force = -offset*springConstant*Time.deltaTime;
				float damping = RandomRange(rng, particle.randomSeed, DampingMin, DampingMax);
				Vector3 dampingForce = -particle.velocity*damping*Time.deltaTime;
				particle.velocity += force;
				// When damping would exceed the speed, velocity is zeroed so the particle stops
				// instead of reversing.
				if(particle.velocity.sqrMagnitude < dampingForce.sqrMagnitude)
					particle.velocity = Vector3.zero;
				else
					particle.velocity += dampingForce;
			} else
				particle.remainingLifetime = 0;
		}

		/// <summary>
		///   Return a point on the circle that is closest to the given point.
		/// </summary>
		/// <param name="circleCenter"> The circle's center. </param>
		/// <param name="circleNormal"> The circle's normal. </param>
		/// <param name="circleRadius"> The circle's radius. </param>
		/// <param name="p"> The point. </param>
		/// <returns> A point on the circle that is closest to the given point. </returns>
		static Vector3 PointClosestToCircle(Vector3 circleCenter, Vector3 circleNormal, float circleRadius, Vector3 p){
			Vector3 center2p = p-circleCenter;
			Vector3 projected = center2p-circleNormal*(Vector3.Dot(circleNormal, center2p));
			// A point on the ring's axis has no nearest ring point, so any direction in the ring's
			// plane is used; crossing with the axis less aligned to the normal keeps the result
			// nonzero.
			if(projected == Vector3.zero){
				if(Mathf.Abs(circleNormal.x) < Mathf.Abs(circleNormal.y))
					projected = Vector3.Cross(circleNormal, Vector3.right);
				else
					projected = Vector3.Cross(circleNormal, Vector3.up);
			}
			// For example, projected (3,4,0) with magnitude 5 and radius 2 gives center plus
			// (1.2,1.6,0).
			return projected*circleRadius/projected.magnitude+circleCenter;
		}

		static float RandomRange(Rng rng, uint seed, float min, float max){
			rng.seed = seed;
			// Returns min plus a value generated from the span max-min.
			return min+rng.GenerateSingle(max-min);
		}
	}
}
