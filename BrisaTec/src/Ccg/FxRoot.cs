/*
 * FxRoot sits at the top of an fx hierarchy and turns designer settings into a timeline whose
 * origin is its own begin time, which is forced to zero. During initialization it resolves a
 * contact time and then a release time. Each is measured either from itself or from a referenced
 * fx that is already initialized, and a failure in either fails initialization. On start it
 * records the game time, can move itself under a scene object found by name, and copies chosen
 * values from FxParams into matching animator parameters beneath it. Static helpers load a prefab
 * from "FxPrefabs/", instantiate it and can start it, and a stopped root destroys its game object
 * when its FxParams ask for auto destroy.
 */
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [DisallowMultipleComponent]
    public class FxRoot : FxGroup
    {
        #region Data Definitions
        /// <summary>
        /// An anchor plus an offset in seconds, resolved by resolveContactTime into ContactTime.
        /// ReferenceFx is read only by the two Reference anchors, and both Self anchors ignore it.
        /// </summary>
        [Serializable]
        public struct ContactTimePointT
        {
            public enum Type
            {
                SelfEndTime,
                SelfBeginTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
            }

            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// Same shape as ContactTimePointT, with an extra ContactTime anchor. That anchor is why
        /// release time has to be resolved after contact time.
        /// </summary>
        [Serializable]
        public struct ReleaseTimePointT
        {
            public enum Type
            {
                ContactTime,
                SelfBeginTime,
                SelfEndTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
            }

            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// Each flag makes InjectAnimatorParams write one animator parameter whose name is the same
        /// as the flag's field name. Animators that have no parameter of that name are left
        /// untouched.
        /// </summary>
        [Serializable]
        public class AnimatorParameterInjectionsType
        {
            [Tooltip("Inject (int)Intensity = FxParams.Intensity")]
            public bool Intensity = false;
            [Tooltip("Inject (bool) SourceLeftLane = FxParams.Source is leftmost lane")]
            public bool SourceLeftLane = false;
            [Tooltip("Inject (bool) SourceRightLane = FxParams.Source is rightmost lane")]
            public bool SourceRightLane = false;
            [Tooltip("Inject (bool) TargetLeftLane = FxParams.Target is leftmost lane")]
            public bool TargetLeftLane = false;
            [Tooltip("Inject (bool) TargetRightLane = FxParams.Target is rightmost lane")]
            public bool TargetRightLane = false;
        }
        #endregion

        /// <summary>
        /// Assigned at runtime rather than serialized. InjectAnimatorParams reads it whenever any
        /// injection flag is set, so it has to be assigned before the fx starts in that case.
        /// </summary>
        [NonSerialized] public FxParams FxParams = null;

        [Tooltip("The contact time specifies when game state changes are applied, e.g. when target creature's health is reduced.")]
        public ContactTimePointT ContactTimePoint;

        [Tooltip("The release time specifies when subsequent effects can start.")]
        public ReleaseTimePointT ReleaseTimePoint;

        [Tooltip("The name of an object to reparent this fx to upon start. You can use / to specify a path.")]
        public string ReparentTarget;

        [Tooltip("Only set this when a programmer tells you to - uses original targets of an effect instead of redirected targets")]
        public bool UseOriginalTargets;

        [Tooltip("Choose whether to block the source entity during the fx presentation sequence. Setting this to false can allow fx on the source to overlap with other fx on the source.")]
        public bool BlockSourceEntity = true;

        [Tooltip("Skips playing the fx if the effect has the following results.")]
        [SkipActivationOnResult]
        public ActivationResultType SkipActivationOnResult = ActivationResultType.DefaultFailed;

        [Tooltip("Parameters to be injected into every animator within this object or it's descendents.")]
        public AnimatorParameterInjectionsType AnimatorParameterInjections;

        /// <summary>
        /// Both values are seconds relative to this root's begin time of zero. OnInitialize fills
        /// them in through resolveContactTime and resolveReleaseTime.
        /// </summary>
        public float ContactTime { get; set; }
        public float ReleaseTime { get; set; }
        /// <summary>
        /// Holds Time.time from the moment OnStartFx ran, and stays zero until then.
        /// </summary>
        public float StartGameTime { get; private set; } = 0f;
        /// <summary>
        /// Elapsed game seconds since start, or zero when the fx is not running or StartGameTime is
        /// still zero. Example: started at 12.5 and read at 14.0 gives 1.5.
        /// </summary>
        public float FxTime { get { return (IsRunning && StartGameTime != 0) ? Time.time - StartGameTime : 0f; } }

        #region Animator Parameter Hashes

        /// <summary>
        /// Hashed once for the class. injectAnimatorParameter compares these values with
        /// AnimatorControllerParameter.nameHash and passes them to the setters, so names are never
        /// rehashed per call.
        /// </summary>
        private static int AnimParamHashIntensity = Animator.StringToHash("Intensity");
        private static int AnimParamHashSourceLeftLane = Animator.StringToHash("SourceLeftLane");
        private static int AnimParamHashSourceRightLane = Animator.StringToHash("SourceRightLane");
        private static int AnimParamHashTargetLeftLane = Animator.StringToHash("TargetLeftLane");
        private static int AnimParamHashTargetRightLane = Animator.StringToHash("TargetRightLane");
        #endregion

        #region FxGroup
        /// <summary>
        /// The start time is stamped before the base start runs. Reparenting happens next, and
        /// animator injection last, on this object's hierarchy at its new location.
        /// </summary>
        protected override void OnStartFx()
        {
            StartGameTime = Time.time;

            base.OnStartFx();
            if (!string.IsNullOrEmpty(ReparentTarget))
            {
                // GameObject.Find matches only active objects, either by name or by a
                // "/"-separated path. When nothing matches, the fx logs a warning and stays where
                // it was.
                GameObject newParent = GameObject.Find(ReparentTarget);
                if (newParent == null)
                {
                    XDebug.LogWarning("Could not find new parent {0} for fx {1}.", ReparentTarget, name);
                }
                else
                {
                    // With worldPositionStays false, the local position, rotation and scale are
                    // kept, so they become offsets from the new parent.
                    gameObject.transform.SetParent(newParent.transform, false);
                }
            }
			InjectAnimatorParams(gameObject);
        }

        /// <summary>
        /// The animators array is passed by ref to every injection so that the hierarchy search
        /// runs at most once per call, and only if some flag asks for injection. Intensity is
        /// skipped when FxParams.Intensity is null. Each lane flag writes true only for an exact
        /// Left or Right constraint. A source constrained to neither side therefore gets false for
        /// both SourceLeftLane and SourceRightLane.
        /// </summary>
        public void InjectAnimatorParams(GameObject parentObject)
        {
            Animator[] animators = null;

            if (AnimatorParameterInjections.Intensity && FxParams.Intensity != null)
            {
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashIntensity, FxParams.Intensity.Value);
            }

            if(AnimatorParameterInjections.SourceLeftLane)
            {
                bool isSourceLeftLane = (FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Left);
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashSourceLeftLane, isSourceLeftLane);
            }

            if(AnimatorParameterInjections.SourceRightLane)
            {
                bool isSourceRightLane = (FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Right);
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashSourceRightLane, isSourceRightLane);
            }

            if(AnimatorParameterInjections.TargetLeftLane)
            {
                bool isTargetLeftLane = (FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Left);
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashTargetLeftLane, isTargetLeftLane);
            }

            if(AnimatorParameterInjections.TargetRightLane)
            {
                bool isTargetRightLane = (FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Right);
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashTargetRightLane, isTargetRightLane);
            }
        }

        /// <summary>
        /// Fills the shared animator array on first use, then sets the parameter with the matching
        /// hash on each animator. The setter is picked from the boxed value's runtime type: bool,
        /// int or float. A value of any other type finds its parameter but sets nothing. The type
        /// check goes through XDebug.Verify, and the setter call follows it whatever Verify
        /// returns.
        /// </summary>
        private void injectAnimatorParameter(GameObject parentObject, ref Animator[] animators, int animParamHash, object value)
        {
            if (animators == null)
            {
                // GetComponentsInChildren includes the object itself but skips inactive children
                // by default. The ?? fallback gives the loop below a non-null array.
                animators = parentObject.GetComponentsInChildren<Animator>() ?? new Animator[0];
            }

            foreach(Animator animator in animators)
            {
                // Animators that are null or report no parameters are skipped rather than
                // searched.
                if (animator?.parameters != null)
                {
                    foreach (AnimatorControllerParameter param in animator.parameters)
                    {
                        if (param.nameHash == animParamHash)
                        {
                            if (value is bool)
                            {
                                XDebug.Verify(param.type == AnimatorControllerParameterType.Bool, "Animator parameter needs to be bool type in fx {0}", name);
                                animator.SetBool(animParamHash, (bool)value);
                            }
                            else if (value is int)
                            {
                                XDebug.Verify(param.type == AnimatorControllerParameterType.Int, "Animator parameter needs to be int type in fx {0}", name);
                                animator.SetInteger(animParamHash, (int)value);
                            }
                            else if (value is float)
                            {
                                XDebug.Verify(param.type == AnimatorControllerParameterType.Float, "Animator parameter needs to be float type in fx {0}", name);
                                animator.SetFloat(animParamHash, (float)value);
                            }

                            // Only the first parameter with this hash is set on each animator, and
                            // the outer loop still moves on to the remaining animators.
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Static Utilities
        /// <summary>
        /// Returns null, without starting anything, when loading or instantiation fails. Otherwise
        /// it returns the new instance already started with fxParams.
        /// </summary>
        public static FxRoot PlayFromResource(string name, FxParams fxParams)
        {
            FxRoot fx = CreateFromResource(name);
            if (fx)
            {
                fx.StartFx(fxParams);
            }
            return fx;
        }

        /// <summary>
        /// Same as PlayFromResource, but it instantiates a given prefab and can place the instance
        /// under parent.
        /// </summary>
        public static FxRoot PlayFromPrefab(FxRoot fxPrefab, FxParams fxParams, Transform parent = null)
        {
            FxRoot fx = CreateFromPrefab(fxPrefab, parent);
            if (fx)
            {
                fx.StartFx(fxParams);
            }
            return fx;
        }

        /// <summary>
        /// Returns null when the prefab cannot be loaded, with GetPrefabOrWarn having already
        /// logged the path.
        /// </summary>
        public static FxRoot CreateFromResource(string name)
        {
            FxRoot fxPrefab = GetPrefabOrWarn(name);
            return (fxPrefab == null) ? null : CreateFromPrefab(fxPrefab);
        }

        /// <summary>
        /// An empty or null name returns null before any load is attempted. Otherwise it loads the
        /// GameObject at "FxPrefabs/&lt;name&gt;" and returns its FxRoot component. For example,
        /// "Slash" loads "FxPrefabs/Slash". The result is null when nothing is loaded or the loaded
        /// object has no FxRoot.
        /// </summary>
        public static FxRoot GetPrefab(string name)
        {
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(name)))
            {
                return null;
            }

            GameObject gameObject = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(getPrefabPath(name));
            return gameObject?.GetComponent<FxRoot>();
        }

        public static FxRoot GetPrefabOrWarn(string name)
        {
            FxRoot fxPrefab = GetPrefab(name);
            if (fxPrefab == null)
            {
                XDebug.LogWarning("Could not load fx resource " + getPrefabPath(name));
            }
            return fxPrefab;
        }

        private static string getPrefabPath(string name)
        {
            return "FxPrefabs/" + name;
        }

        /// <summary>
        /// Instantiate copies the whole prefab object and returns the FxRoot on the copy. A null
        /// parent leaves the copy at the scene root.
        /// </summary>
        public static FxRoot CreateFromPrefab(FxRoot fxPrefab, Transform parent = null)
        {
            if (!XDebug.VerifyWarn(fxPrefab != null))
            {
                return null;
            }
            FxRoot fx = Instantiate<FxRoot>(fxPrefab, parent);
            if (fx == null)
            {
                XDebug.LogWarning("Failed to create fxRoot from prefab: {0}", fxPrefab.name);
            }
            return fx;
        }
        #endregion

        #region Initialization
        /// <summary>
        /// The base group initializes first, and BeginTime is then pinned to zero so every resolved
        /// time is relative to this root. The &amp;&amp; runs contact resolution first, because a
        /// ContactTime anchor for release reads its result, and it skips release entirely when
        /// contact fails.
        /// </summary>
        protected override bool OnInitialize(FxRoot fxRoot)
        {
            if (!base.OnInitialize(fxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }

            BeginTime = 0f;

            return resolveContactTime() && resolveReleaseTime();
        }

        /// <summary>
        /// Self anchors resolve without looking at ReferenceFx. The null and status checks apply
        /// only to the two Reference anchors. End anchors fail on an infinite duration, since there
        /// is no end time to offset. Example: Duration 2.0, SelfEndTime and delta -0.5 give
        /// ContactTime 1.5. A reference BeginTime of 0.3 with delta 0.2 gives 0.5. Any other enum
        /// value returns false.
        /// </summary>
        private bool resolveContactTime()
        {
            if (ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfBeginTime)
            {
                ContactTime = ContactTimePoint.TimeDelta;
                return true;
            }
            else if (ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfEndTime)
            {
                if (IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Contact time is infinite.", name);
                    return false;
                }
                ContactTime = Duration + ContactTimePoint.TimeDelta;
                return true;
            }
            else if (ContactTimePoint.ReferenceFx == null)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Contact time refers to null fx.", name);
                return false;
            }
            else if (ContactTimePoint.ReferenceFx.Status != FxBase.StatusT.Initialized)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Contact time refers to uninitialized fx.", name);
                return false;
            }
            else if (ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxBeginTime)
            {
                ContactTime = ContactTimePoint.ReferenceFx.BeginTime + ContactTimePoint.TimeDelta;
                return true;
            }
            else if (ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxEndTime)
            {
                if (ContactTimePoint.ReferenceFx.IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Contact time is infinite.", name);
                    return false;
                }
                ContactTime = ContactTimePoint.ReferenceFx.EndTime + ContactTimePoint.TimeDelta;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors resolveContactTime, plus the ContactTime anchor, which reads the
        /// already-resolved ContactTime. Example: ContactTime 1.5 and delta 0.25 give ReleaseTime
        /// 1.75. Negative deltas are not clamped, so a release before zero is possible.
        /// </summary>
        private bool resolveReleaseTime()
        {
            if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ContactTime)
            {
                ReleaseTime = ContactTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfBeginTime)
            {
                ReleaseTime = ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfEndTime)
            {
                if (IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Release time is infinite.", name);
                    return false;
                }
                ReleaseTime = Duration + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.ReferenceFx == null)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Release time refers to null fx.", name);
                return false;
            }
            else if (ReleaseTimePoint.ReferenceFx.Status != FxBase.StatusT.Initialized)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Release time refers to uninitialized fx.", name);
                return false;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxBeginTime)
            {
                ReleaseTime = ReleaseTimePoint.ReferenceFx.BeginTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxEndTime)
            {
                if (ReleaseTimePoint.ReferenceFx.IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Release time is infinite.", name);
                    return false;
                }
                ReleaseTime = ReleaseTimePoint.ReferenceFx.EndTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            return false;
        }
        #endregion

        #region FxGroup

        /// <summary>
        /// Runs the base stop handling first, then destroys the entire game object, children
        /// included, when AutoDestroyOnEnd is set.
        /// </summary>
        protected override void OnStopped()
        {
            base.OnStopped();

            if (FxRoot.FxParams.AutoDestroyOnEnd)
            {
                Destroy(gameObject);
            }
        }
        #endregion
    }
}
