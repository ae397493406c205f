// Stand-in for the Unity engine (module ParticleSystem), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
}
