/*
 * Pulls the particles of a referenced ParticleSystemFx, and optionally those of its first two
 * sub-emitters, toward this transform. Start requires that particle node to have already started
 * and to be running. It then adds ParticleAttractor components to this GameObject and copies the
 * tuning fields into each. Stop either destroys the attractors at once or keeps them working until
 * the main system holds no particles, and only then sets Stopped.
 */
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ParticleAttractorFx : FxNode
    {
        [Tooltip("The particle system to affect")]
        public ParticleSystemFx ParticleSystemFx;

        [Tooltip("How hard to pull particles towards the target.")]
        public float SpringConstantMin = 4;
        /// <summary>
        /// Each min/max pair is copied unchanged into every attractor.
        /// </summary>
        public float SpringConstantMax = 4;

        [Tooltip("How much to slow down the particles the faster they move.\n" +
            "Set to \"SqRt(4*SpringConstant)\" to reach the target without vibrating.")]
        public float DampingMin = 4;
        public float DampingMax = 4;

        [Tooltip("Attract to a radius around the target.")]
        public float TargetRadius;

        [Tooltip("If the particles come within this radius of the target, they will be destroyed.")]
        public float TargetDistanceMin = 1;

        public bool SizeAsMass;
        public bool AttractSubemitter0;
        public bool AttractSubemitter1;
        public bool ExcludeMainParticleSystem;

        public ParticleSystemFx.EndStyleT EndStyle =
            ParticleSystemFx.EndStyleT.StopEmissionWaitForParticlesToDie;

        /// <summary>
        /// Child system of the particle node, grabbed at start. It stays null when start returns
        /// early, and stop then finishes at once.
        /// </summary>
        ParticleSystem ParticleSystem;
        /// <summary>
        /// Main attractor, added once and reused across starts until DestroyAttractor removes it.
        /// </summary>
        ParticleAttractor ParticleAttractor;
        Coroutine WaitForParticlesToDieCoroutine;

        /// <summary>
        /// Attractors for sub-emitter systems, added on each start that asks for them and cleared
        /// by DestroyAttractor.
        /// </summary>
        List<ParticleAttractor> Subattractors;

        protected override bool OnInitializeNode()
        {
            if(ParticleSystemFx == null) 
            {
                XDebug.LogError("ParticleAttractorFx " + GameObjectUtil.HierarchyPath(gameObject) + ": has no particle system");
                return false;
            }
            // Mirrors the particle node's estimate, so a looping system gives this node the same
            // −1.
            IntrinsicDuration = ParticleSystemFx.CalculateIntrinsicDuration();
            return true;
        }

        protected override void OnStartFx()
        {
            // Make sure our particle system is initialized.
            if(!XDebug.Verify(ParticleSystemFx != null))
                return;
            // An Initializing or Initialized status means the particle node has not run its start
            // yet, so its child system does not exist.
            if(ParticleSystemFx.Status == StatusT.Initializing ||
               ParticleSystemFx.Status == StatusT.Initialized)
            {
                XDebug.LogError(
                    "ParticleAttractorFx: particle system {0} must start before the attractor {1}.",
                    GameObjectUtil.HierarchyPath(ParticleSystemFx.gameObject),
                    GameObjectUtil.HierarchyPath(gameObject));
                return;
            }

            // There is nothing to attract when the particle node is not running.
            if(!ParticleSystemFx.IsRunning)
            {
                return;
            }

            // Grab the particle system.
            ParticleSystem = ParticleSystemFx.ChildParticleSystem;
            if(!XDebug.Verify(ParticleSystem != null))
                return;

            // Add the main attractor component to the main particle system.
            if(!ExcludeMainParticleSystem)
            {
                if(ParticleAttractor == null)
                {
                    ParticleAttractor = gameObject.AddComponent<ParticleAttractor>();
                }

                InitializeParticleAttractor(ParticleAttractor, ParticleSystem);
            }

            // Add the optional subemitter attractors, if subemitters are desired.
            InitializeSubemitter(0, AttractSubemitter0);
            InitializeSubemitter(1, AttractSubemitter1);
        }

        private void InitializeSubemitter(int index, bool isAttracted)
        {
            // Attaches only when the flag is set and a sub-emitter exists at that index. For
            // example, index 1 is skipped on a system with one sub-emitter.
            if ((index >= 0 && ParticleSystem.subEmitters.subEmittersCount > index) && isAttracted)
            {
                ParticleSystem subEmitterSystem = ParticleSystem.subEmitters.GetSubEmitterSystem(index);
                if (subEmitterSystem != null)
                {
                    ParticleAttractor attractor = gameObject.AddComponent<ParticleAttractor>();
                    InitializeParticleAttractor(attractor, subEmitterSystem);
                    XList.GetAndCreateIfNull(ref Subattractors).Add(attractor);
                }
            }
        }

        private void InitializeParticleAttractor(ParticleAttractor particleAttractor, ParticleSystem particleSystem)
        {
            particleAttractor.SpringConstantMin = SpringConstantMin;
            particleAttractor.SpringConstantMax = SpringConstantMax;
            particleAttractor.DampingMin = DampingMin;
            particleAttractor.DampingMax = DampingMax;
            particleAttractor.Target = transform;
            particleAttractor.TargetRadius = TargetRadius;
            particleAttractor.TargetDistanceMin = TargetDistanceMin;
            particleAttractor.SizeAsMass = SizeAsMass;
            particleAttractor.ParticleSystem = particleSystem;
            particleAttractor.Initialize();
            // Disabled so Unity does not call its Update. This node's Update drives it instead,
            // and only while Started or Stopping.
            particleAttractor.enabled = false;
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if(ParticleSystem != null)
            {
                if(hardStop || EndStyle == ParticleSystemFx.EndStyleT.HardStop)
                {
                    DestroyAttractor();
                }
                else if(EndStyle == ParticleSystemFx.EndStyleT.StopEmissionWaitForParticlesToDie)
                {
                    this.SafeStartSingleCoroutine(
                        ref WaitForParticlesToDieCoroutine,
                        WaitForParticlesToDie());
                    // Returning false leaves the node stopping. WaitForParticlesToDie sets Stopped
                    // once the particles are gone.
                    return false;
                }
            }

            return true;
        }

        public void Update()
        {
            switch(Status)
            {
            case StatusT.Started:
            case StatusT.Stopping:
                if (ParticleAttractor != null)
                {
                    ParticleAttractor.Update();
                }

                // Update the optional subemitter attractors, if subemitters are desired.
                if(Subattractors != null)
                {
                    foreach(var sub in Subattractors)
                    {
                        sub.Update();
                    }
                }
                break;
            }
        }

        private void DestroyAttractor()
        {
            if(ParticleAttractor != null)
            {
                Destroy(ParticleAttractor);
                ParticleAttractor = null;
            }

            if(Subattractors != null)
            {
                foreach(var sub in Subattractors)
                {
                    Destroy(sub);
                }
                Subattractors = null;
            }
        }

        IEnumerator WaitForParticlesToDie()
        {
            // Only the main system's particle count is checked, and a destroyed system also ends
            // the wait.
            while(ParticleSystem != null && ParticleSystem.particleCount > 0)
            {
                yield return 0;
            }

            DestroyAttractor();
            // Clearing the handle lets a later stop start a fresh wait.
            WaitForParticlesToDieCoroutine = null;
            Status = StatusT.Stopped;
        }
    }
}
