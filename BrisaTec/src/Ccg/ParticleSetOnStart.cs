/*
 * At Start, runs once over the particles already alive in a ParticleSystem: it can randomize their
 * remaining lifetime, scale their velocity by a random factor and override their start color, and
 * then removes itself.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ParticleSetOnStart : MonoBehaviour
    {
        public ParticleSystem ParticleSystem;

        public bool LifetimeAffected;
        public float LifetimeMin;
        public float LifetimeMax;

        public bool VelocityMultiplierAffected;
        public float VelocityMultiplierMin;
        public float VelocityMultiplierMax;

        public bool ColorAffected;
        public Color ColorOverride;

        public void Start() 
        {
            if (ParticleSystem != null) 
            {
                // The array is sized to the live count, so only particles that exist at Start are
                // changed; particles emitted later keep the system's settings.
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[ParticleSystem.particleCount];
                ParticleSystem.GetParticles(particles);
                for (int i = 0; i < particles.Length; i++)
                {
                    if (LifetimeAffected)
                    {
                        // Each particle gets its own random draw between the min and max.
                        particles[i].remainingLifetime = Random.Range(LifetimeMin, LifetimeMax);
                    }
                    if (VelocityMultiplierAffected)
                    {
                        particles[i].velocity = particles[i].velocity*Random.Range(VelocityMultiplierMin, VelocityMultiplierMax);
                    }
                    if (ColorAffected) 
                    {
                        particles[i].startColor = ColorOverride;
                    }
                }
                ParticleSystem.SetParticles(particles, particles.Length);
            }
            // Removed even when no particle system is set, so the work never repeats.
            Destroy(this);
        }
    }
}
