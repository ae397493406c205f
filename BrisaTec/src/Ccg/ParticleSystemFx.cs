/*
 * Spawns a copy of a particle system prefab under this transform when the node starts and removes
 * it when the node stops. Start configures the copy from the optional intensity, a
 * ParticleSystemConfig and any ParticleSystemScaler components here. It then plays the copy unless
 * the needed source or target is already gone. Update keeps checking that condition and asks for a
 * soft stop. The end style decides whether the copy is destroyed at once or left to finish its
 * particles before the node sets Stopped.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ParticleSystemFx : FxNode
    {
        public ParticleSystem ParticleSystemPrefab;
        
        public enum EndStyleT
        {
            HardStop,
            StopEmissionWaitForParticlesToDie,
        }

        public EndStyleT EndStyle;

        public bool StopIfSourceIsDestroyed;
        public bool StopIfTargetIsDestroyed;

        public bool SetMaxParticlesFromIntensity;

        public ParticleSystem ChildParticleSystem { get; private set; }

        /// <summary>
        /// Returns −1 for a looping main system or any looping sub-emitter, and 0 without a prefab.
        /// Otherwise it returns the main duration plus the longest sub-emitter duration; for
        /// example, 2 s with sub-emitters of 1.5 s and 0.5 s gives 3.5 s.
        /// </summary>
        public float CalculateIntrinsicDuration()
        {
            float duration = 0;      // The main particle system duration.
            if(ParticleSystemPrefab != null)
            {
                duration = ParticleSystemPrefab.main.loop ? -1 : ParticleSystemPrefab.main.duration;

                // The particle sub-emitter duration.
                float maxSubEmitterDuration = 0;
                for(int i = 0; i < ParticleSystemPrefab.subEmitters.subEmittersCount; ++i)
                {
                    var sub = ParticleSystemPrefab.subEmitters.GetSubEmitterSystem(i);
                    if(sub != null)
                    {
                        maxSubEmitterDuration = XMath.Max(
                            maxSubEmitterDuration,
                            sub.main.loop ? float.PositiveInfinity : sub.main.duration);
                    }
                }

                duration = duration < 0 || float.IsPositiveInfinity(maxSubEmitterDuration)
                           ? -1
                           : duration + maxSubEmitterDuration;
            }

            return duration;
        }

        protected override bool OnInitializeNode()
        {
            IntrinsicDuration = CalculateIntrinsicDuration();
            return true;
        }

        protected override void OnStartFx()
        {
            // Disable playOnAwake, since the Fx system takes care of deciding whether
            // to play the system or not.
            var main = ParticleSystemPrefab.main;
            // The main module writes through to the prefab, so every copy spawns without
            // auto-playing.
            main.playOnAwake = false;

            // Removes a copy left from an earlier start, so only one copy exists.
            DestroyParticleSystem();

            // Passing false keeps the prefab's local offset relative to this node.
            ChildParticleSystem = Instantiate(
                        ParticleSystemPrefab,
                        transform,
                        false);

            if(SetMaxParticlesFromIntensity)
            {
                main = ChildParticleSystem.main;
                // A missing intensity gives 0 max particles.
                main.maxParticles = FxRoot.FxParams.Intensity ?? default(int);
            }

            // See if there's a particle system configuration on the Fx
            var config = GetComponent<ParticleSystemConfig>();
            if(config != null)
            {
                config.ParticleSystem = ChildParticleSystem;
                config.Apply();
            }

            var scalers = GetComponents<ParticleSystemScaler>();
            foreach(var scaler in scalers)
            {
                scaler.ScaleOnAwake = false;
                scaler.ScaleParticleSystem = ChildParticleSystem;
                scaler.AppliedScale = 1;
                scaler.RescaleThis();
            }

            FxRoot.InjectAnimatorParams(gameObject);

            // Skipping Play keeps the copy silent when its source or target is already gone, and
            // Update then asks for the stop.
            if (!shouldStop())
            {
                ChildParticleSystem.Play();
            }
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if(hardStop && Status == StatusT.Stopping)
            {
                // A hard stop that arrives during the soft-stop wait ends that coroutine before
                // the copy is destroyed.
                StopAllCoroutines();
            }

            if (hardStop || EndStyle == EndStyleT.HardStop ||
                !gameObject.activeInHierarchy)
            {
                DestroyParticleSystem();
            }
            else if (EndStyle == EndStyleT.StopEmissionWaitForParticlesToDie)
            {
                if(ChildParticleSystem != null)
                {
                    ChildParticleSystem.Stop();
                }
                StartCoroutine(DestroySystemAfterParticlesDieCoroutine());
                // Returning false leaves the node stopping until the coroutine sets Stopped.
                return false;
            }

            return true;
        }

        public void Update()
        {
            if(shouldStop())
            {
                // Polled every frame. The two flags choose whether a lost source or target ends
                // the effect softly.
                StopFx(false);
            }
        }

        bool shouldStop()
        {
            return (StopIfSourceIsDestroyed && FxRoot.FxParams.Source.Entity == null) ||
                (StopIfTargetIsDestroyed && FxRoot.FxParams.Target.Entity == null);
        }

        private void DestroyParticleSystem()
        {
            if(ChildParticleSystem != null)
            {
                Destroy(ChildParticleSystem.gameObject);
                ChildParticleSystem = null;
            }
        }

        IEnumerator DestroySystemAfterParticlesDieCoroutine()
        {
            // IsAlive(true) includes child systems, so sub-emitter particles also keep the wait
            // going.
            while(ChildParticleSystem != null &&
                  ChildParticleSystem.IsAlive(true))
            {
                yield return 0;
            }

            DestroyParticleSystem();
            Status = StatusT.Stopped;
        }
    }
}
