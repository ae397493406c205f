/*
 * Drives a particle system from the lerp toggle. Colour and alpha writes go to the main module's
 * start colour and to every live particle. Each update can also start or stop emission as the
 * conversion proportion crosses the start and stop points. Alpha writes go through the Color
 * setter, so the module and the live particles change together.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    [RequireComponent(typeof(ParticleSystem))]
    public class LerpToggleParticleSystem : LerpToggleTransformBase {

        public bool EmissionAffected = true;

        [Tooltip("The conversion proportion at which the particle system starts emitting when enabling.")]
        public float EmissionStartPoint = 0.01f;

        [Tooltip("The conversion proportion at which the particle system stops emitting when disabling.")]
        public float EmissionStopPoint = 0.01f;

        public ParticleSystemStopBehavior EmissionStopBehavior = ParticleSystemStopBehavior.StopEmitting;

        private ParticleSystem myParticleSystem;

        /// <summary>
        /// Awake fills the field. This getter fetches the component on first use if a property is
        /// read before Awake runs.
        /// </summary>
        private ParticleSystem cachedParticleSystem {
            get {
                if (myParticleSystem == null) {
                    myParticleSystem = GetComponent<ParticleSystem>();
                }
                return myParticleSystem;
            }
        }

        /// <summary>
        /// A buffer reused for reading and writing live particles. It is reallocated only when
        /// maxParticles changes.
        /// </summary>
        private ParticleSystem.Particle[] particles;

        public void Awake() {
            myParticleSystem = GetComponent<ParticleSystem>();
        }

        protected override Color Color {
            get {
                return cachedParticleSystem.main.startColor.color;
            }
            set {
                // The main module and its start colour are structs, so the colour is edited on
                // copies and assigned back. Existing particles keep their own start colour, which
                // is why SetParticlesColor is called.
                var particleSystemMainModule = cachedParticleSystem.main;
                var startColor = particleSystemMainModule.startColor;
                startColor.color = value;
                particleSystemMainModule.startColor = startColor;
                SetParticlesColor(value);
            }
        }

        protected override float Alpha {
            get {
                return cachedParticleSystem.main.startColor.color.a;
            }
            set {
                // Keeps the current RGB and replaces only alpha. For example, (1, 0.5, 0, 1) with
                // alpha 0.3 becomes (1, 0.5, 0, 0.3).
                var newColor = cachedParticleSystem.main.startColor.color;
                newColor.a = value;
                Color = newColor;
            }
        }

        protected override void UpdateAffected() {
            base.UpdateAffected();
            if (EmissionAffected) {
                if (cachedParticleSystem.isEmitting) {
                    // Both the current and the target proportion must be below the stop point.
                    // With a stop point of 0.01, a proportion of 0.005 and a target of 0 stops
                    // emission. A proportion of 0.005 and a target of 1 keeps emitting.
                    if (ConversionProportion < EmissionStopPoint && TargetConversion < EmissionStopPoint) {
                        cachedParticleSystem.Stop(true, EmissionStopBehavior);
                    }
                }
                else {
                    // Emission starts only when both the current and the target proportion exceed
                    // the start point, so a fade heading down does not restart it.
                    if (ConversionProportion > EmissionStartPoint && TargetConversion > EmissionStartPoint) {
                        cachedParticleSystem.Play(true);
                    }
                }
            }
        }

        private void SetParticlesColor(Color color) {
            var maxParticles = cachedParticleSystem.main.maxParticles;
            if (particles == null || particles.Length != cachedParticleSystem.main.maxParticles) {
                particles = new ParticleSystem.Particle[maxParticles];
            }
            // GetParticles returns the live count, and only that many entries are recoloured and
            // written back.
            var numParticlesAlive = cachedParticleSystem.GetParticles(particles);
            for (var i = 0; i < numParticlesAlive; i++) {
                particles[i].startColor = color;
            }
            cachedParticleSystem.SetParticles(particles, numParticlesAlive);
        }
    }
}
