/*
 * Turns an MObject into one pooled Instance whose voices are ready to play. A public Trigger
 * overload sets the position fields, and InternalTrigger resets the per-run state and calls
 * RunLogic. RunLogic gates on probability, trigger, voice limit and volume, then calls
 * RunMPlayable. RunMPlayable pushes the playable onto _soundHierarchy, picks items by play mode
 * and runs them through RunMPlayableItem, which either recurses into RunLogic for a nested MObject
 * or takes a Voice for an AudioClip. GetSourceData and AccumRtpc walk that stack from the
 * innermost level outward to merge settings. All state lives in static fields, so one trigger must
 * finish before the next one starts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Contains the core logic for playback of all MObjects and MPlayables.
    /// </summary>
    public static class MCoreLogic
    {
        /// <summary>
        /// Index of the top entry of _soundHierarchy, where -1 means the stack is empty.
        /// HierarchyAdd and HierarchyRemove keep it equal to Count - 1, and GetSourceData,
        /// AccumRtpc and RunMPlayableItem index the stack with it.
        /// </summary>
        private static int _hierarchyLevel = -1;

        /// <summary>
        /// A temporary instance to store in while resolving the playback.
        /// </summary>
        private static Instance _returnInstance = null;
        /// <summary>
        /// The ephemeral set of parameters.
        /// </summary>
        private static MInstanceParameters _parameters = null;

        /// <summary>
        /// Position state for a single trigger. The Trigger overloads write it after ResetPosition,
        /// InternalTrigger sets _forceToPoint, and FinalizeReturnInstance reads it at the end.
        /// </summary>
        private static bool _2Dplayback = false;
        private static Transform _audioParent = null;
        private static Vector3 _audioPosition = MUtil.VectorZero;
        private static bool _forceToPoint = false;

        /// <summary>
        /// Holds the list of all currently running MObjects.
        /// </summary>
        private static List<MPlayable> _soundHierarchy = null;

        /// <summary>
        /// Makes sure no undesired data makes it through to the next pass.
        /// </summary>
        internal static void ResetPosition()
        {
            _audioParent = null;
            _audioPosition = MUtil.VectorZero;
            _2Dplayback = false;
            _forceToPoint = false;
        }

        /// <summary>
        /// Makes sure no undesired data makes it through playback triggers.
        /// </summary>
        internal static void Reset()
        {
            // Clears the per-run build state but leaves the position fields alone. InternalTrigger
            // relies on this when it sets _forceToPoint before calling Reset.
            _returnInstance = null;
            _parameters = null;
            if (_soundHierarchy == null)
                _soundHierarchy = new List<MPlayable>();
            else
                _soundHierarchy.Clear();
            _hierarchyLevel = -1;
        }

        /// <summary>
        /// Use this to play an MObject, which will act on RTPC!
        /// <para/>Interpretes the MObject as an UI Sound. Stereo UI Sounds.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="parameters">Set of rtpc values to be applied to the playback only. Will apply default values if null.</param>
        /// <returns></returns>
        public static Instance Trigger2D(MObject input, MInstanceParameters parameters)
        {
            // The 2D flag has two effects: FinalizeReturnInstance drops any parent, and
            // GetSourceData sets the spatial blend to 0 at every level whose SpatialProp
            // overrides.
            ResetPosition();
            _2Dplayback = true;
            return InternalTrigger(input, parameters);
        }

        /// <summary>
        /// Use this to play an MObject, which will act on RTPC!
        /// <para/>Parents the audio Instance to the Transform. Also plays at that Transform's initial position.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="parent"></param>
        /// <param name="parameters">Set of rtpc values to be applied to the playback only. Will apply default values if null.</param>
        /// <returns></returns>
        public static Instance Trigger(MObject input, Transform parent, MInstanceParameters parameters)
        {
            ResetPosition();
            _audioParent = parent;
            // The parent's current position is kept as a fallback. When _forceToPoint later drops
            // the parent, the instance is placed at this position from trigger time and does not
            // follow the Transform.
            if (_audioParent != null)
                _audioPosition = _audioParent.position; // for calculation, the parenting starts immediately
            return InternalTrigger(input, parameters);
        }

        /// <summary>
        /// Use this to play an MObject, which will act on RTPC!
        /// </summary>
        /// <param name="input"></param>
        /// <param name="position"></param>
        /// <param name="parameters">Set of rtpc values to be applied to the playback only. Will apply default values if null.</param>
        /// <returns></returns>
        public static Instance Trigger(MObject input, Vector3 position, MInstanceParameters parameters)
        {
            ResetPosition();
            _audioParent = null;
            _audioPosition = position;
            return InternalTrigger(input, parameters);
        }

        /// <summary>
        /// Run an MObject through the logic, that will prepare an instance ready to play.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>The ready to use Instance.</returns>
        private static Instance InternalTrigger(MObject input, MInstanceParameters parameters)
        {
            // With no MObject or no MManager, nothing is built and null is returned.
            if (input == null) return null;
            if (MManager.Instance == null) return null;

            // Only the top-level playable decides whether to force playback to a point. Nested
            // playables never change this flag.
            if (input is MPlayable)
                _forceToPoint = (input as MPlayable).SpatialProp.ForceToPoint;

            Reset();
            _parameters = parameters;
            // The bool result is ignored. Success is judged by whether _returnInstance was created
            // and received voices.
            RunLogic(input);

            return FinalizeReturnInstance(input);
        }

        /// <summary>
        /// Finishes the process of preparing an instance ready to play. Applies positional data.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static Instance FinalizeReturnInstance(MObject input)
        {
            // Null here means no level was ever pushed, for example because the top-level
            // probability roll or voice-limit check failed.
            if (_returnInstance == null) return null;

            // The instance is created on the first push, before any voice exists. If every item
            // was culled or skipped, it is stopped at once and the caller gets null.
            if (_returnInstance.VoiceCount == 0)
            {
                if (MConfig.DebugMode)
                    Debug.LogWarning($"MCoreLogic: return instance \"{_returnInstance.ParentObject.name}\" has no voices!\n{input.name}");
                _returnInstance.Stop(-1f, false);
                _returnInstance = null;
                return null;
            }

            // Order of precedence: forced-point or 2D playback removes the parent; otherwise an
            // MQuadAmbience is parented to the listener so its four corners move with it;
            // otherwise the parent from the Trigger overload is kept.
            if (_forceToPoint || _2Dplayback) _audioParent = null;
            else if (input is MQuadAmbience) _audioParent = MManager.Listener.transform;

            if (_audioParent != null)
                _returnInstance.Parent = _audioParent;
            else
                _returnInstance.Position = _audioPosition;

            return _returnInstance;
        }

        #region core logic

        /// <summary>
        /// Tries to run the MObject, which has passed some validation checks.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static bool RunLogic(MObject input, float volumeFactor = 1f, float pitchFactor = 1f)
        {
            // Random.Range with int arguments excludes the upper bound, so it rolls 0..99. With
            // Probability 30, rolls 0..29 pass, which is 30 in 100. A value of 0 always fails, and
            // 100 or more skips the roll.
            if (input.Probability < 100f)
                if (Random.Range(0, 100) >= input.Probability)
                    return false; // probability check failed

            // Only MPlayable subclasses have defined behaviour, and any other MObject type is
            // rejected.
            if (!(input is MPlayable))
            {
                Debug.LogError($"Caldavo - \"{input.name}\" - undefined audio behaviour of type {input.GetType().FullName}");
                return false;
            }

            MPlayable playable = input as MPlayable;

            if (!playable.CheckTrigger)
                return false;

            if (!playable.CheckVoiceLimit)
                return false;

            // Early cull test that multiplies the incoming factor by this level's own AudioProp
            // volume when it overrides. The mixed value is used only for this test; RunMPlayable
            // receives the unmixed volumeFactor and applies GenerateVolume instead.
            float mixedVolume = volumeFactor;
            if (playable.AudioProp != null)
                if (playable.AudioProp.ParentOverride)
                    mixedVolume *= MUtil.DecibelToLinear(playable.AudioProp.Volume);
            if (mixedVolume < MManager.Config.CullingVolumeLinear)
            {
                return false;
            }

            // This closes the recursion loop RunLogic -> RunMPlayable -> RunMPlayableItem ->
            // RunLogic for nested MObjects. The stack check in HierarchyAdd is what ends cycles.
            return RunMPlayable(playable, volumeFactor, pitchFactor); // recursion
        }

        /// <summary>
        /// Tries to create the voices, which an MObject was designed to play.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="volumeFactor"></param>
        /// <param name="pitchFactor"></param>
        /// <returns></returns>
        private static bool RunMPlayable(MPlayable input, float volumeFactor = 1f, float pitchFactor = 1f)
        {
            if (input == null)
                return false;

            // HierarchyAdd fails when this playable is already on the stack, which prevents
            // endless recursion through self-reference. The entry further up the stack is its
            // own and stays for that level to pop.
            if (!HierarchyAdd(input))
            {
                return false;
            }

            // The factors multiply down the hierarchy. If an outer level generates 0.5 and an
            // inner level 0.5, the inner level's items start from 0.25.
            volumeFactor *= input.GenerateVolume;
            pitchFactor *= input.GeneratePitch;

            // The culling test uses <=, so a value exactly at the threshold is culled. The pop is
            // needed before returning so the stack stays balanced for the caller.
            if (volumeFactor <= MManager.Config.CullingVolumeLinear || pitchFactor <= MManager.Config.CullingPitch)
            {
                HierarchyRemove(input);
                return false;
            }

            // Gathered once per level and shared by every voice this level creates. The list is
            // null when no level carries RTPC.
            List<MModulationItem> mods = AccumRtpc();

            // A quad ambience builds its four corner voices first. If it also has PItems, they are
            // still run below.
            if (input is MQuadAmbience)
                RunQaudAmbience(input as MQuadAmbience, volumeFactor, pitchFactor, ref mods);

            if (input.AdvancedProp != null)
            {
                // Every level that has lead-in or follow actions adds them to the single shared
                // instance, so nested actions accumulate on that one object.
                if (_returnInstance != null)
                {
                    MPlayableItem act = input.AdvancedProp.LeadInAction;
                    if (act != null && act.Type != MPlayableType.NONE)
                        _returnInstance.AddLeadinAction(act);
                    act = input.AdvancedProp.FollowAction;
                    if (act != null && act.Type != MPlayableType.NONE)
                        _returnInstance.AddFollowAction(act);
                }
            }
            
            if (input.PItems.Count == 0)
            {
                if (MConfig.DebugMode && !(input is MQuadAmbience))
                    Debug.LogWarning(input + " has empty playlist. Can't play MPlayable without PItems.");
            }
            else
            {
                MPlayableItem pItem = null;
                // Blending starts every item of the list together. Each item may carry its own
                // trigger-time volume from its first RTPC entry.
                if (input.Playmode == MPlayMode.Blending)
                {
                    for (int i = 0; i < input.PItems.Count; i++)
                    {
                        pItem = input.PItems[i];
                        float triggerVol = 1f;
                        // Only the item's first RTPC entry counts, and only when it targets volume
                        // and is TriggerOnly, so it is evaluated once at start.
                        if (pItem.Rtpc != null)
                            if (pItem.Rtpc.Count > 0)
                                if (pItem.Rtpc[0].Output == MRtpcManager.Targets.volume)
                                {
                                    MModulationItem blendMod = pItem.Rtpc[0];
                                    if (blendMod.TriggerOnly)
                                    {
                                        // -1 marks "no value". Distance input and unknown inputs
                                        // leave it there, so triggerVol stays 1. _parameters was
                                        // assigned in EnsureReturnInstance during HierarchyAdd.
                                        float rtpcVal = -1f;
                                        switch (blendMod.Input)
                                        {
                                            case MRtpcManager.Parameters.Distance:
                                                Debug.LogWarning($"Distance RTPC for OnTrigger not yet supported!"); ;
                                                break;
                                            case MRtpcManager.Parameters.RTPC:
                                                rtpcVal = MRtpcManager.GetRtpc(blendMod.RtpcHash);
                                                break;
                                            case MRtpcManager.Parameters.Instance:
                                                rtpcVal = _parameters.InputParameter;
                                                break;
                                            case MRtpcManager.Parameters.Velocity:
                                                rtpcVal = _parameters.Velocity;
                                                break;
                                            default:
                                                break;
                                        }
                                        // A negative RTPC value skips the curve. A value of 0 or
                                        // above is mapped through the curve in decibels and then
                                        // converted to a linear gain.
                                        if (rtpcVal >= 0f)
                                        {
                                            triggerVol = MUtil.DecibelToLinear(blendMod.Curve.Evaluate(rtpcVal));
                                        }
                                    }
                                }

                        RunMPlayableItem(pItem, volumeFactor * triggerVol, pitchFactor, ref mods);
                    }
                }
                else
                {
                    // Sequence, Random and Weighted modes each play exactly one item chosen by
                    // GetNextIndex.
                    int index = GetNextIndex(input);

                    // -1 comes from an unsupported play mode. The level must still be popped
                    // before returning.
                    if (index == -1)
                    {
                        HierarchyRemove(input);
                        return false; // something fucked up
                    }

                    pItem = input.PItems[index];
                    RunMPlayableItem(pItem, volumeFactor, pitchFactor, ref mods);
                }
            }
            
            // The level is popped only after all children finished, so GetSourceData and AccumRtpc
            // saw the full chain while the children ran.
            HierarchyRemove(input);
            return true;
        }

        /// <summary>
        /// Registers the history of playback, to avoid running into the same items
        /// that were already played.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static int GetNextIndex(MPlayable input)
        {
            // Picks one index and records it in input.LastPlayed. The history is kept newest first
            // and persists on the playable across triggers.
            int pCount = input.PItems.Count;

            // A single item needs no choice, and its history is not updated.
            if (pCount == 1)
                return 0;

            if (pCount <= 0)
                return -1;

            // The last played index seeds Sequence mode. With no history it starts at -1, so the
            // first Sequence pick is 0.
            int nextIndex = -1;
            if (input.LastPlayed == null)
                input.LastPlayed = new List<int>();
            else
                if (input.LastPlayed.Count > 0)
                    nextIndex = input.LastPlayed[0];

            switch (input.Playmode)
            {
                // Advances and wraps around. With 3 items the picks run 0, 1, 2, 0.
                case MPlayMode.Sequence:
                    nextIndex += 1;
                    if (nextIndex == pCount)
                        nextIndex = 0;
                    break;
                case MPlayMode.Random:
                    // Rerolls until the index is not among the recently blocked ones. The block
                    // count is capped at pCount - 1, so with 3 items and DontRepeatLast 5 only the
                    // last 2 picks are blocked.
                    do
                    {
                        nextIndex = Random.Range(0, pCount);
                    }
                    while (!LastPlayedCheck(nextIndex, input.LastPlayed, Mathf.Min(input.DontRepeatLast, pCount - 1)));
                    break;
                case MPlayMode.Weighted:
                    // Cumulative weight search. With weights 1 and 3 the total is 4: a roll of 0
                    // lands on index 0 and rolls 1..3 land on index 1. The same repeat block as
                    // Random mode applies.
                    int totalWeight = 0;
                    for (int i = 0; i < input.PItems.Count; i++)
                    {
                        totalWeight += input.PItems[i].Weight;
                    }
                    int randIndex = -1;
                    int weightIndex = 0;
                    do
                    {
                        randIndex = Random.Range(0, totalWeight);
                        weightIndex = 0;
                        for (int i = 0; i < input.PItems.Count; i++)
                        {
                            weightIndex += input.PItems[i].Weight;
                            if (randIndex < weightIndex)
                            {
                                nextIndex = i;
                                break;
                            }
                        }
                    }
                    while (!LastPlayedCheck(nextIndex, input.LastPlayed, Mathf.Min(input.DontRepeatLast, pCount - 1)));
                    break;
                default:
                    Debug.LogError("can't " + input.Playmode + " in MPlalist!");
                    return -1;
            }

            // With a repeat block the new index goes in front and the list is trimmed to
            // DontRepeatLast entries. For example, DontRepeatLast 2 with history [1,0] and pick 2
            // gives [2,1,0], trimmed to [2,1].
            if (input.DontRepeatLast > 0)
            {
                input.LastPlayed.Insert(0, nextIndex);

                for (int i = input.LastPlayed.Count; i > input.DontRepeatLast; i--)
                {
                    input.LastPlayed.RemoveAt(i - 1);
                }
            }
            else
                if (input.LastPlayed.Count == 0)
                input.LastPlayed.Add(nextIndex);
            else
                input.LastPlayed[0] = nextIndex;

            return nextIndex;
        }

        /// <summary>
        /// Iterates over the past played indices and their count, to check if playback with this index is not continuous.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="lastPlayed"></param>
        /// <param name="dontRepeatLast"></param>
        /// <returns></returns>
        private static bool LastPlayedCheck(int index, List<int> lastPlayed, int dontRepeatLast)
        {
            // Only the first dontRepeatLast entries of the newest-first history are compared. Any
            // match rejects the index, and a value of 0 or less accepts every index.
            if (dontRepeatLast > 0)
            {
                for (int i = 0; i < lastPlayed.Count; i++)
                {
                    if (i >= dontRepeatLast)
                        return true;
                    if (index == lastPlayed[i])
                        return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Run the operation to play an MQuadAmbience.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="volumeFactor"></param>
        /// <param name="pitchFactor"></param>
        /// <param name="mods"></param>
        private static void RunQaudAmbience(MQuadAmbience input, float volumeFactor, float pitchFactor, ref List<MModulationItem> mods)
        {
            // A null clip is passed because only the merged stack settings are needed here. The
            // clip and volume are filled in per corner below.
            SourceData sData = GetSourceData(null, volumeFactor, pitchFactor);

            if (sData.Group != null)
                MManager.Mixer.AddGroup(sData.Group);
            // Fades fall back to 0.5 s in and 0.8 s out when no level sets them.
            if (sData.FadeInTime <= 0f)
                sData.FadeInTime = 0.5f;
            if (sData.FadeOutTime <= 0f)
                sData.FadeOutTime = 0.8f;

            // Exactly four corners are built, in the order FL, FR, RL, RR, each with its matching
            // VoiceOffset.
            for (int i = 0; i < 4; i++)
            {
                Voice v = MManager.Pool.Voices.Get();

                MPlayableItem pItem = null;

                switch (i)
                {
                    case 0:
                        pItem = input.FL;
                        v.Offset = VoiceOffset.Fl;
                        break;
                    case 1:
                        pItem = input.FR;
                        v.Offset = VoiceOffset.Fr;
                        break;
                    case 2:
                        pItem = input.RL;
                        v.Offset = VoiceOffset.Rl;
                        break;
                    case 3:
                        pItem = input.RR;
                        v.Offset = VoiceOffset.Rr;
                        break;
                    default:
                        break;
                }

                // A corner whose content is not an AudioClip gets its pooled voice stopped, and
                // that corner is skipped while the others continue.
                sData.Clip = pItem.Content as AudioClip;

                if (sData.Clip == null)
                {
                    Debug.LogWarning($"Null element detected at index {i} in the MQuadAmbience {input.name}");
                    v.Stop(-1f);
                    continue;
                }

                // Each corner's item volume is applied on top of the level factor and replaces the
                // TriggerVolume set by GetSourceData.
                sData.TriggerVolume = volumeFactor * MUtil.DecibelToLinear(pItem.Volume);
                v.SetSourceProperty(sData);
                v.ParentObject = input;

                // _returnInstance exists here because HierarchyAdd created it before this method
                // ran.
                _returnInstance.AddVoice(v, mods);

                if (sData.Group != null)
                    sData.Group.AddVoice(v);
            }

            // The instance keeps the smallest priority value seen.
            if (_returnInstance.Priority > sData.Priority)
                _returnInstance.Priority = sData.Priority;
        }

        /// <summary>
        /// Run the operation to play an MPlayableItem.
        /// </summary>
        /// <param name="pItem"></param>
        /// <param name="volumeFactor"></param>
        /// <param name="pitchFactor"></param>
        /// <param name="mods"></param>
        /// <returns></returns>
        private static bool RunMPlayableItem(MPlayableItem pItem, float volumeFactor, float pitchFactor, ref List<MModulationItem> mods)
        {
            if (pItem == null || pItem.Content == null)
            {
                if (MConfig.DebugMode)
                    Debug.LogWarning("Caldavo - PlayableItem was empty.");
                return false;
            }

            // The item's decibel volume is folded into the factor before branching. A nested
            // MObject therefore inherits it through volumeFactor.
            float pitVol = MUtil.DecibelToLinear(pItem.Volume);
            volumeFactor = pitVol * volumeFactor;
            if (MConfig.VerboseLogging)
            {
                if (volumeFactor < MManager.Config.CullingVolumeLinear)
                    Debug.Log($"MPlayableItem \"{pItem.Content.name}\" playing below culling threshold volume! (ignore for blending)");
            }

            switch (pItem.Type)
            {
                case MPlayableType.MObject:
                    // volumeFactor already holds the item volume.
                    return RunLogic(pItem.Content as MObject, volumeFactor, pitchFactor);
                case MPlayableType.AudioClip:
                    AudioClip clip = pItem.Content as AudioClip;
                    if (clip == null)
                    {
                        Debug.LogError($"MCore Logic - could not cast MPlayableItem to AudioClip");
                        return false;
                    }

                    // The pooled voice has to be stopped on every later failure path so it does
                    // not stay taken.
                    Voice voice = MManager.Pool.Voices.Get();
                    if (voice == null)
                    {
                        Debug.LogError($"MCore Logic - could not aquire a Voice!");
                        return false;
                    }

                    // Normally already created by HierarchyAdd; this call only creates it if it is
                    // still missing.
                    if (_returnInstance == null)
                        if (!EnsureReturnInstance(clip))
                        {
                            Debug.LogError($"MCore Logic - could not ensure a return Instance! {pItem.Name}");
                            voice.Stop(-1f);
                            return false;
                        }

                    SourceData sData = GetSourceData(clip, volumeFactor, pitchFactor);

                    // Latest possible start point. With PlayOffsetTime 1.5 and PlayOffsetRange 1
                    // on a 2 s clip, it is 2.5 and exceeds the clip length.
                    float totalTime = sData.PlayOffsetTime + sData.PlayOffsetRange;

                    // A non-looping clip that could be started past its end is skipped; its voice goes back
                    // to the pool.
                    if (!sData.Loop && totalTime > clip.length)
                    {
                        if (MConfig.DebugMode)
                            Debug.LogWarning($"{_soundHierarchy[_hierarchyLevel].name} can seek up to {sData.PlayOffsetTime + sData.PlayOffsetRange} past it's clip length{clip.length}");
                        voice.Stop(-1f);
                        return false;
                    }

                    if (sData.Group != null)
                        sData.Group.AddVoice(voice);
                    voice.SetSourceProperty(sData);
                    // The voice is owned by the playable at the top of the stack, which is the
                    // playable whose list holds this clip.
                    voice.ParentObject = _soundHierarchy[_hierarchyLevel];

                    _returnInstance.AddVoice(voice, mods);

                    return true;
                case MPlayableType.NONE:
                default:
                    Debug.LogError($"MPlayabelItem of invalid type! {pItem.Type}");
                    return false;
            }
        }

        /// <summary>
        /// Adds an MPlayable to the hierarchy, returning false, if it is already continously running.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static bool HierarchyAdd(MPlayable input)
        {
            // A linear search of the active chain. Any playable already running higher up is
            // refused, which stops self-nesting.
            if (_soundHierarchy.Contains(input))
                return false;

            _hierarchyLevel += 1;
            _soundHierarchy.Add(input);

            // The first successful push creates the instance for the whole run. Later pushes just
            // return true.
            return EnsureReturnInstance(input);
        }

        /// <summary>
        /// Finishes the passes to build the retrun instance from the MObject/MPlayable.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static bool EnsureReturnInstance(UnityEngine.Object input)
        {
            // One instance per trigger run: all voices from every level are added to it.
            if (_returnInstance != null)
                return true;

            if (input is MPlayable || input is AudioClip)
            {
                _returnInstance = MManager.Pool.Instances.Get();
                _returnInstance.TimeStamp = MTimer.Timestamp;
                // Parameters passed by the caller are applied to the new instance. Otherwise they
                // are read back from it and stored, so blending RTPC can read InputParameter and
                // Velocity.
                if (_parameters == null)
                    _parameters = MRtpcManager.GetInstanceParameters(_returnInstance);
                else
                    MRtpcManager.SetInstanceParameters(_returnInstance, _parameters);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes an MPlayable from the hirarchy. Adjusts the parent in the return instance.
        /// </summary>
        /// <param name="input"></param>
        private static void HierarchyRemove(MPlayable input)
        {
            if (input == null) return;
            // Popping a playable that is not on the stack is a no-op, so _hierarchyLevel stays in
            // step.
            if (!_soundHierarchy.Contains(input)) return;

            // The level being popped becomes the instance's ParentObject. After the outermost pop,
            // it is the playable that was triggered.
            if (_returnInstance != null)
                _returnInstance.ParentObject = _soundHierarchy[_hierarchyLevel];

            _soundHierarchy.Remove(input);
            _hierarchyLevel -= 1;
        }

        /// <summary>
        /// Figures out the SourceData by iterating over the hierarchy.
        /// </summary>
        /// <param name="clip"></param>
        /// <param name="volumeFactor"></param>
        /// <param name="pitchFactor"></param>
        /// <returns></returns>
        private static SourceData GetSourceData(AudioClip clip, float volumeFactor, float pitchFactor)
        {
            // Merges settings from the innermost level (i = _hierarchyLevel) outward. Group,
            // spatial, advanced and start-offset blocks come from the first level that has one.
            // Loop, HRTF and bypass flags are ORed. Spatial blend is multiplied, and priority
            // takes the minimum.
            SourceData sData = new SourceData(null, 1f, 1f);

            sData.Clip = clip;
            sData.TriggerVolume = volumeFactor;
            sData.TriggerPitch = pitchFactor;

            bool hasSpatial = false;
            bool hasAdvanced = false;
            bool hasStart = false;

            MAudioProp aProp = null;
            MSpatialProp sProp = null;
            MAdvancedProp advProp = null;

            MSpatialMode spMode = MSpatialMode.spatial;

            // Starts at the highest byte value, so any advanced override with a lower or equal
            // priority replaces it.
            byte priority = 0xFF;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                // The output group comes from the innermost level that has one. If that group
                // yields no mixer group, the next outer group can still supply it.
                if (_soundHierarchy[i].OutputGroup != null)
                {
                    if (sData.Group == null)
                    {
                        sData.Group = _soundHierarchy[i].OutputGroup;
                        sData.MixerGroup = sData.Group.GetGroup();
                    }
                    else if (sData.MixerGroup == null)
                    {
                        sData.MixerGroup = _soundHierarchy[i].OutputGroup.GetGroup();
                    }
                }

                aProp = _soundHierarchy[i].AudioProp;
                if (aProp != null)
                {
                    if (aProp.ParentOverride)
                    {
                        if (!sData.Loop && aProp.Looping)
                            sData.Loop = true;
                        // Each overriding level overwrites the mixer group while walking outward,
                        // so the outermost AudioProp mixer group wins over the output group.
                        if (aProp.MixerGroup != null)
                            sData.MixerGroup = aProp.MixerGroup;
                    }
                }
                aProp = null;

                sProp = _soundHierarchy[i].SpatialProp;
                if (sProp != null)
                {

                    if (sProp.ParentOverride)
                    {
                        if (!hasSpatial)
                        {
                            hasSpatial = true;

                            // Spatial mode, pan, rolloff and distances come only from the
                            // innermost overriding SpatialProp. The blend and 2D handling below
                            // still run for every overriding level.
                            spMode = sProp.spatialMode;

                            sData.Pan = sProp.Pan;
                            sData.PanDepth = sProp.PanDepth;

                            sData.Rolloff = sProp.RollOff;

                            sData.MinDistance = sProp.MinDistance;
                            sData.MaxDistance = sProp.MaxDistance;
                        }

                        // 2D playback zeroes the blend only at levels whose SpatialProp overrides.
                        if (_2Dplayback)
                        {
                            spMode = MSpatialMode.channel;
                            sData.SpatialBlend = 0f;
                        }
                        else
                        {
                            // Once the blend is 0 it stays 0, because multiplication happens only
                            // while it is above 0. Two levels with 0.5 each scale it by 0.25.
                            if (spMode == MSpatialMode.channel || spMode == MSpatialMode.flat)
                                sData.SpatialBlend = 0f;
                            else
                                if (sData.SpatialBlend > 0f)
                                sData.SpatialBlend *= sProp.SpatialBlend;

                            if (!sData.Hrtf)
                                sData.Hrtf = sProp.Hrtf;

                            // A custom curve is taken from the first overriding level that has
                            // one, but only while rolloff is Custom.
                            if (sData.Rolloff == MAttenuation.Rolloff.Custom && sData.RolloffCurve == null && sProp.CustomRollOff != null)
                                sData.RolloffCurve = sProp.CustomRollOff;
                        }
                    }
                }
                sProp = null;

                advProp = _soundHierarchy[i].AdvancedProp;
                if (advProp != null)
                {
                    if (advProp.ParentOverride)
                    {
                        if (!hasAdvanced)
                        {
                            hasAdvanced = true;
                            // Judged on the blend accumulated up to this level. Doppler and spread
                            // are applied only above Threshold2D.
                            bool isSpatial = sData.SpatialBlend > MManager.Config.Threshold2D;

                            if (isSpatial)
                            {
                                sData.Doppler = advProp.DopplerLevel;
                                sData.Spread = advProp.Spread;
                            }

                            sData.ReverbZoneMix = advProp.ReverbZoneMix;

                            if (advProp.Lpf)
                            {
                                sData.LpfFreq = advProp.LpfFrequency;
                                sData.LpfQ = advProp.LpfQ;
                            }

                            if (advProp.Hpf)
                            {
                                sData.HpfFreq = advProp.HpfFrequency;
                                sData.HpfQ = advProp.HpfQ;
                            }

                            if (advProp.Occlusion)
                            {
                                sData.Occlusion = advProp.Occlusion;
                                sData.OcclusionRadius = advProp.OcclusionRadius;
                                sData.AffectVolume = advProp.AffectVolume;
                                sData.DetectionSize = advProp.DetectionSize;
                                sData.UpdateRate = advProp.UpdateRate;
                            }

                            if (advProp.Reverse)
                                sData.Reverse = advProp.Reverse;
                        }

                        // Checked at every overriding advanced level, so the lowest priority value
                        // in the chain wins.
                        if (advProp.Priority <= priority)
                            priority = advProp.Priority;

                        // Bypass flags accumulate: once any level sets one, it stays set.
                        if (!sData.BypassFx) sData.BypassFx = advProp.BypassFx;
                        if (!sData.BypassEarFx) sData.BypassEarFx = advProp.BypassListenerFx;
                        if (!sData.BypassEarPause) sData.BypassEarPause = advProp.IgnoreListenerPause;
                        if (!sData.BypassEarVolume) sData.BypassEarVolume = advProp.IgnoreListenerVolume;

                        // The fade time and its curve come from the innermost level that sets one.
                        if (advProp.FadeInTime > 0f && sData.FadeInTime <= 0f)
                        {
                            sData.FadeInTime = advProp.FadeInTime;
                            sData.FadeInCurve = advProp.FadeInCurve;
                        }

                        if (advProp.FadeOutTime > 0f && sData.FadeOutTime <= 0f)
                        {
                            sData.FadeOutTime = advProp.FadeOutTime;
                            sData.FadeOutCurve = advProp.FadeOutCurve;
                        }

                        // The start offset comes from the innermost level that sets a non-zero
                        // time or range, and both values are taken together.
                        if (!hasStart)
                        {
                            if (advProp.PlayOffsetTime > 0f || advProp.PlayOffsetRange > 0f)
                            {
                                hasStart = true;
                                sData.PlayOffsetTime = advProp.PlayOffsetTime;
                                sData.PlayOffsetRange = advProp.PlayOffsetRange;
                            }
                        }
                    }
                }
                advProp = null;
            }

            sData.Priority = priority;

            // Final clamps keep values in valid ranges; for example, an LPF frequency of 0 becomes
            // 10.
            sData.SpatialBlend = Mathf.Clamp01(sData.SpatialBlend);
            sData.Pan = Mathf.Clamp(sData.Pan, -1f, 1f);
            sData.PanDepth = Mathf.Clamp01(sData.PanDepth);

            // Custom rolloff without a curve falls back to Linear.
            if (sData.Rolloff == MAttenuation.Rolloff.Custom && sData.RolloffCurve == null)
                sData.Rolloff = MAttenuation.Rolloff.Linear;

            sData.Doppler = Mathf.Clamp01(sData.Doppler);
            sData.Spread = Mathf.Clamp(sData.Spread, 0f, 360f);

            sData.ReverbZoneMix = Mathf.Clamp(sData.ReverbZoneMix, 0.0f, 1.1f); // NOTE Unity has a weird concept of Rev Zone > 1. We don't care.
            
            sData.LpfFreq = Mathf.Clamp(sData.LpfFreq, 10f, 22000f);
            sData.LpfQ = Mathf.Clamp(sData.LpfQ, 0f, 10f);
            sData.HpfFreq = Mathf.Clamp(sData.HpfFreq, 10f, 22000f);
            sData.HpfQ = Mathf.Clamp(sData.HpfQ, 0f, 10f);

            sData.FadeInTime = Mathf.Clamp(sData.FadeInTime, 0f, 120f);
            sData.FadeOutTime = Mathf.Clamp(sData.FadeOutTime, 0f, 120f);

            return sData;
        }

        /// <summary>
        /// Accumulates all RTPC by iteratin over the hierarchy.
        /// </summary>
        /// <returns></returns>
        private static List<MModulationItem> AccumRtpc()
        {
            // Walks inward-out and collects each level's RtpcProp items. For each outer level it
            // also adds the RTPC of the item that points to the next inner playable. For a stack
            // [A, B], the order is B.RtpcProp, A.RtpcProp, then the RTPC of A's item holding B.
            // The RTPC on an item that holds a clip is not part of this list.
            List<MModulationItem> outMods = new List<MModulationItem>();
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                MPlayable hEntry = _soundHierarchy[i];
                if (hEntry.RtpcProp != null)
                {
                    outMods.AddRange(hEntry.RtpcProp.Items);
                }

                if (i != _hierarchyLevel)
                {
                    MPlayable underEntry = _soundHierarchy[i + 1];
                    for (int j = 0; j < hEntry.PItems.Count; j++)
                    {
                        // Only the first item whose content is the inner playable counts.
                        if (hEntry.PItems[j].Content == underEntry)
                        {
                            outMods.AddRange(hEntry.PItems[j].Rtpc);
                            break;
                        }
                    }
                }
            }
            // Null instead of an empty list when nothing was collected.
            if (outMods.Count > 0)
                return outMods;
            return null;
        }
        #endregion
    }
}
