/*
 * Moves each live particle along a chain of cubic Bezier segments defined by ParticleSplineNode
 * objects, according to the particle's age. Each node gives a position, a Time along the path, and
 * Before and After handles. Every frame, in edit mode too, Update reads the particles, caps each
 * one's remaining life at the last node's Time, finds the segment for its age and writes the new
 * position back.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof(ParticleSystem))]
    [DisallowMultipleComponent]
    [ExecuteInEditMode]
    public class ParticleSpline : MonoBehaviour
    {
        public List<ParticleSplineNode> Nodes;

        // Fields
        private ParticleSystem ParticleSystem;
        /// <summary>
        /// Buffer reused across frames and reallocated only when the maximum particle count grows.
        /// </summary>
        private ParticleSystem.Particle[] Particles;

        private void Start()
        {
            ParticleSystem = GetComponent<ParticleSystem>();
        }

        private void Update()
        {
            // At least two nodes are needed to form a segment.
            if(Nodes != null && Nodes.Count > 1 && ParticleSystem != null) 
            {
                if(Particles == null || Particles.Length < ParticleSystem.main.maxParticles) 
                {
                    Particles = new ParticleSystem.Particle[ParticleSystem.main.maxParticles];
                }

                int count = ParticleSystem.GetParticles(Particles);
                for (int i = 0; i < count; i++)
                {
                    // Capping remaining lifetime at the last node's Time means no particle
                    // outlives the end of the path.
                    Particles[i].remainingLifetime = Mathf.Min(Particles[i].remainingLifetime, Nodes[Nodes.Count - 1].Time);
                    // Age is measured from the shorter of start lifetime and path length; with
                    // startLifetime 5, last node Time 3 and remaining 2, the age is 1.
                    float particleLife = Mathf.Min(Particles[i].startLifetime, Nodes[Nodes.Count - 1].Time) - Particles[i].remainingLifetime;
                    int startNodeIndex = 0;
                    // The scan stops at the second-to-last node so startNodeIndex + 1 is always a
                    // valid index; with node Times 0, 1, 3 and age 1.5 it stops at index 1.
                    while (startNodeIndex < Nodes.Count - 2 && Nodes[startNodeIndex+1] != null && particleLife > Nodes[startNodeIndex+1].Time)
                    {
                        startNodeIndex++;
                    }
                    // Fraction through the segment: age 1.5 between Times 1 and 3 gives 0.25.
                    // Consecutive node Times must differ, or the division gives an infinite or NaN
                    // fraction.
                    float amt = (particleLife - Nodes[startNodeIndex].Time)/(Nodes[startNodeIndex + 1].Time - Nodes[startNodeIndex].Time);

                    // Convert points local to the particle system, we do it this way
                    // so that the particles don't get local->world->local space changes 
                    // when in local simulation mode
                    if (ParticleSystem.main.simulationSpace == ParticleSystemSimulationSpace.Local)
                    {
                        Particles[i].position = Bezier.Bezier3(amt,
                            ParticleSystem.transform.InverseTransformPoint(Nodes[startNodeIndex].transform.position),
                            ParticleSystem.transform.InverseTransformPoint(Nodes[startNodeIndex].After.transform.position),
                            ParticleSystem.transform.InverseTransformPoint(Nodes[startNodeIndex + 1].Before.transform.position),
                            ParticleSystem.transform.InverseTransformPoint(Nodes[startNodeIndex + 1].transform.position));
                    }
                    else
                    {
                        // In world simulation space the nodes' world positions are used as they
                        // are.
                        Particles[i].position = Bezier.Bezier3(amt, 
                            Nodes[startNodeIndex].transform.position, 
                            Nodes[startNodeIndex].After.transform.position, 
                            Nodes[startNodeIndex + 1].Before.transform.position, 
                            Nodes[startNodeIndex + 1].transform.position);
                    }
                }

                // Only the first count entries, the live particles, are written back.
                ParticleSystem.SetParticles(Particles, count);
            }
        }
    }

    /// <summary>
    /// One point on the path: its transform is the point, After is the outgoing handle toward the
    /// next node, Before is the incoming handle from the previous one, and Time is the particle age
    /// in seconds at which particles reach it.
    /// </summary>
    [DisallowMultipleComponent]
    public class ParticleSplineNode : MonoBehaviour
    {
        public Transform Before;
        public Transform After;
        public float Time;
    }
}
