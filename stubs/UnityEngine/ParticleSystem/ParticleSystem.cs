// Stand-in for the Unity engine (module ParticleSystem): a particle system that holds its module settings and the particles emitted into it; nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    [Serializable]

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            /// <summary>
            /// Only constant mode exists here: curveMultiplier reads and writes the same value as
            /// constant, and so rateOverTimeMultiplier replaces the whole rate. In Unity, a
            /// MinMaxCurve also has curve modes, and the multiplier scales the curve separately
            /// from the constant.
            /// </summary>
            public float curveMultiplier { get => constant; set => constant = value; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public uint randomSeed { get; set; }
        }

        internal sealed class Data
        {
            public bool loop = true, playOnAwake = true, startSize3D, emission = true, colorBySpeed;
            public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, gravity, shapeRadius = 1f, shapeLength = 5f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white), speedColor = new MinMaxGradient(Color.white);
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Vector3 shapeScale = Vector3.one;
            public List<ParticleSystem> subEmitters = new List<ParticleSystem>();
            public Data Copy() { var c = (Data)MemberwiseClone(); c.subEmitters = new List<ParticleSystem>(subEmitters); return c; }
        }
        internal Data m_Data = new Data();
        /// <summary>
        /// Particles here never age, move or die on their own, unlike Unity, which simulates them
        /// each frame. After Stop with StopEmitting, IsAlive therefore stays true for as long as
        /// emitted particles remain, until SetParticles drops them or a StopEmittingAndClear clears
        /// them.
        /// </summary>
        readonly List<Particle> m_Particles = new List<Particle>();
        bool m_Playing, m_Emitting;

        public struct MainModule
        {
            readonly Data d; internal MainModule(Data d) { this.d = d; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.space; set => d.space = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public float startLifetimeMultiplier { get => d.startLifetime; set => d.startLifetime = value; }
            public float startSpeedMultiplier { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSizeMultiplier { get => d.startSize; set => d.startSize = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public float startSizeXMultiplier { get => d.startSizeX; set => d.startSizeX = value; }
            public float startSizeYMultiplier { get => d.startSizeY; set => d.startSizeY = value; }
            public float startSizeZMultiplier { get => d.startSizeZ; set => d.startSizeZ = value; }
            public float gravityModifierMultiplier { get => d.gravity; set => d.gravity = value; }
        }
        public struct EmissionModule
        {
            readonly Data d; internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get => d.emission; set => d.emission = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public float rateOverTimeMultiplier { get => d.rateOverTime.constant; set => d.rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => d.rateOverDistance.constant; set => d.rateOverDistance = value; }
        }
        public struct ShapeModule
        {
            readonly Data d; internal ShapeModule(Data d) { this.d = d; }
            public float radius { get => d.shapeRadius; set => d.shapeRadius = value; }
            public float length { get => d.shapeLength; set => d.shapeLength = value; }
            public Vector3 scale { get => d.shapeScale; set => d.shapeScale = value; }
        }
        public struct ColorBySpeedModule
        {
            readonly Data d; internal ColorBySpeedModule(Data d) { this.d = d; }
            public bool enabled { get => d.colorBySpeed; set => d.colorBySpeed = value; }
            public MinMaxGradient color { get => d.speedColor; set => d.speedColor = value; }
        }
        public struct SubEmittersModule
        {
            readonly Data d; internal SubEmittersModule(Data d) { this.d = d; }
            public int subEmittersCount => d.subEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => d.subEmitters[index];
        }
        public MainModule main => new MainModule(m_Data);
        public EmissionModule emission => new EmissionModule(m_Data);
        public ShapeModule shape => new ShapeModule(m_Data);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(m_Data);
        public SubEmittersModule subEmitters => new SubEmittersModule(m_Data);

        public bool isEmitting => m_Emitting;
        public int particleCount => m_Particles.Count;
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) { p.m_Playing = true; p.m_Emitting = p.m_Data.emission; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren)) { p.m_Emitting = false; p.m_Playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear(); }
        }
        public bool IsAlive(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) if (p.m_Playing || p.m_Particles.Count > 0) return true; return false; }
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_Data.maxParticles; i++)
                m_Particles.Add(new Particle { position = m_Data.space == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, remainingLifetime = m_Data.startLifetime, startLifetime = m_Data.startLifetime, startColor = m_Data.startColor.color, startSize = m_Data.startSize, randomSeed = (uint)Random.Range(0, int.MaxValue) });
        }
        public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, m_Particles.Count); m_Particles.CopyTo(0, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles, int size) { m_Particles.Clear(); for (int i = 0; i < size && i < particles.Length; i++) if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]); }
        internal override void EngineOnEnable() { if (m_Data.playOnAwake && !m_Playing) Play(false); }
        internal override void EngineCloned(Object source) { m_Data = m_Data.Copy(); }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }
}
