// Stand-in for the Unity engine (module Animation), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animation : Behaviour { }
    public class AnimationClip : Object { }
    public class AnimationState { }
    public struct AnimatorStateInfo { }
    public class StateMachineBehaviour : ScriptableObject { }
    public class RuntimeAnimatorController : Object { }
    public class AnimationEvent { }
    public class AnimatorControllerParameter { }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
}
