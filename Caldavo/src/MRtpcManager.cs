using System.Collections.Generic;
using Caldavo.RTPC;
using UnityEngine;
namespace Caldavo {
    /// <summary>
    /// Maps parameter changes to the voices that use them and recomputes each such voice's volume,
    /// pitch and filter cutoffs. Only one instance is live at a time, held in Instance.
    /// </summary>
    public class MRtpcManager {
        public static MRtpcManager Instance { get; private set; }
        ParamStore _parameters;
        RelationStore _relations;
        Dictionary<string, int> _hashCache = new Dictionary<string, int>();
        HashSet<Voice> _updatedVoices = new HashSet<Voice>();
        /// <summary>
        /// A second construction logs an error and leaves the object with null stores, so it must
        /// not be used.
        /// </summary>
        public MRtpcManager() {
            if (Instance != null && Instance != this) {
                Debug.LogError("MRtpcManager singleton error!");
                return;
            }
            Instance = this;
            _parameters = new ParamStore();
            _relations = new RelationStore();
        }
        internal void Quit() {
            Instance = null;
            _parameters = null;
            _relations = null;
        }
        /// <summary>
        /// Only voices linked to parameters marked dirty since the last call are recomputed. A
        /// voice reached through several dirty parameters is updated once per call.
        /// </summary>
        public void Update() {
            var dirty = _parameters.GetDirtyClearFlags();
            if (dirty == null) {
                return;
            }
            _updatedVoices.Clear();
            for (int i = 0; i < dirty.Count; i++) {
                var voices = _relations.GetVoices(dirty[i]);
                if (voices != null) {
                    for (int j = 0; j < voices.Count; j++) {
                        var voice = voices[j];
                        if (_updatedVoices.Add(voice)) {
                            UpdateVoice(voice);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Combines the modulators into final values. Volume and pitch multiply together. The
        /// low-pass takes the lowest cutoff and the high-pass the highest, so the most restrictive
        /// one wins.
        /// </summary>
        void UpdateVoice(Voice voice) {
            var mods = _relations.GetMods(voice);
            bool putTrigger = false;
            var trigger = _relations.GetTrigger(voice);
            // The first update after a voice is added creates its trigger values; trigger-only
            // modulators are applied only on that pass.
            if (trigger == null) {
                putTrigger = true;
                // 1, 1, 22000 Hz and 10 Hz are the neutral values: full volume, no pitch change
                // and filters fully open.
                trigger = new TriggerRTPCValues() { Volume = 1, Pitch = 1, Lpf = 22000, Hpf = 10 };
                _relations.SetTrigger(voice, trigger);
            }
            float voicePitch = 1;
            float voiceLin = 1;
            float voiceLpf = 22000;
            float voiceHpf = 10;
            if (voice.ParentInstance == null) {
                Debug.LogError("MVoice \"" + voice.ParentObject.name + "\" did not have an MInstance assigned!");
                return;
            }
            var parameters = GetInstanceParameters(voice.ParentInstance);
            if (mods != null) {
                for (int i = 0; i < mods.Count; i++) {
                    var item = mods[i];
                    // Modulators are skipped when they are trigger-only and this is not the first
                    // pass.
                    if (!item.TriggerOnly || putTrigger) {
                        // -1 marks an input that produced no value. An input that really returns
                        // -1 is skipped in the same way.
                        float value = -1;
                        switch (item.Input) {
                            case Parameters.RTPC:
                                RtpcValue rtpcSetting = _parameters.GetValue(_parameters.GetKey(item.RtpcHash)) as RtpcValue;
                                if (rtpcSetting == null) {
                                    continue;
                                } else {
                                    value = rtpcSetting.GetValue();
                                }
                                break;
                            case Parameters.Instance:
                                value = parameters.InputParameter;
                                break;
                            case Parameters.Velocity:
                                value = parameters.Velocity;
                                break;
                            case Parameters.Distance:
                                // Maps distance into 0..1 between the voice's min and max distance
                                // before the curve is evaluated.
                                value = MMath.InverseLerp(parameters.Distance, voice.MinDistance, voice.MaxDistance);
                                break;
                            default:
                                if(MConfig.VerboseLogging) {
                                    Debug.Log("invalid MModulationItem.Input - " + item.Input);
                                }
                                continue;
                        }
                        if (value != -1) {
                            var val = item.Curve.Evaluate(value);
                            switch (item.Output) {
                                case Targets.volume:
                                    // The curve output is in decibels for volume and in semitones
                                    // for pitch. Each is turned into a linear factor before
                                    // multiplying, so 0 dB and 0 st both give 1.
                                    val = MUtil.DecibelToLinear(val);
                                    if (item.TriggerOnly) {
                                        trigger.Volume *= val;
                                    } else {
                                        voiceLin *= val;
                                    }
                                    break;
                                case Targets.pitch:
                                    val = MUtil.St2pitch(val);
                                    if (item.TriggerOnly) {
                                        trigger.Pitch *= val;
                                    } else {
                                        voicePitch *= val;
                                    }
                                    break;
                                case Targets.lpf:
                                    if (item.TriggerOnly) {
                                        if (val < trigger.Lpf) {
                                            trigger.Lpf = val;
                                        }
                                    } else {
                                        if (val < voiceLpf) {
                                            voiceLpf = val;
                                        }
                                    }
                                    break;
                                case Targets.hpf:
                                    if (item.TriggerOnly) {
                                        if (val > trigger.Hpf) {
                                            trigger.Hpf = val;
                                        }
                                    } else {
                                        if (val > voiceHpf) {
                                            voiceHpf = val;
                                        }
                                    }
                                    break;
                            }
                            // Once volume or pitch falls below the culling thresholds, the
                            // remaining modulators are not evaluated.
                            if (trigger.Volume < MManager.Config.CullingVolumeLinear || trigger.Pitch <= MManager.Config.CullingPitch) {
                                if (MConfig.VerboseLogging) {
                                    Debug.LogWarning("Trigger RTPC value crossed in-audibility threshhold!");
                                }
                                break;
                            } else if (voiceLin < MManager.Config.CullingVolumeLinear || voicePitch <= MManager.Config.CullingPitch)
                                break;
                            // Trigger-only modulators are removed after being applied once, so
                            // later updates keep their frozen result in the trigger values.
                            if(item.TriggerOnly || item.Input == Parameters.NONE) {
                                _relations.RemoveVoiceMod(voice, item);
                            }
                        }
                    }
                }
            }
            if (putTrigger) {
                _relations.SetTrigger(voice, trigger);
            }
            // The instance's own volume, pitch and cutoffs are applied last, on top of the
            // modulator results.
            voiceLin = voiceLin * trigger.Volume * parameters.Volume;
            voicePitch = voicePitch * trigger.Pitch * parameters.Pitch;
            voiceLpf = Mathf.Min(voiceLpf, Mathf.Min(trigger.Lpf, parameters.LpfCutoff));
            voiceHpf = Mathf.Max(voiceHpf, Mathf.Max(trigger.Hpf, parameters.HpfCutoff));
            voice.SetRealTimeParameters(voiceLin, voicePitch, voiceLpf, voiceHpf);
        }
        /// <summary>
        /// Gets the MInstanceParameters object for the given instance. The difference between this and 
        /// MManager.Instance would be that you should generally use MManager.Instance for gameplay 
        /// parameter changes that apply to the calling code, and this to change the contents of other 
        /// instances which don't belong to the calling code. For example, unit vs unit pitch modulation 
        /// could be handled in the common code that has reference to both instances, updating both the 
        /// sender's and reciever's RTPC.
        /// </summary>
        /// <param name="instance">The instance to fetch from</param>
        /// <returns>MInstanceParameters used to access that instance's RTPC.</returns>
        public static MInstanceParameters GetInstanceParameters(Instance instance) {
            // Returns null when no manager exists. When the instance has no entry yet, one is
            // created with -1, -1 and stored.
            if (Instance == null || instance == null) {
                return null;
            }
            var key = Instance._parameters.GetKey(instance.InstanceID);
            var val = Instance._parameters.GetValue(key) as MInstanceParameters;
            if (val == null) {
                val = new MInstanceParameters(-1, -1);
                Instance._parameters.SetValue(key, val);
            }
            return val;
        }
        /// <summary>
        /// Copies the contents of the given MInstanceParameters to the given instance. Note that you 
        /// should generally use this sparingly as it creates some garbage.
        /// </summary>
        /// <param name="instance">The instance to set the values on</param>
        /// <param name="parameters">MInstanceParameters instance to copy values from</param>
        public static void SetInstanceParameters(Instance instance, MInstanceParameters parameters) {
            if (Instance == null || instance == null) {
                return;
            }
            var instanceParams = GetInstanceParameters(instance);
            instanceParams.Set(parameters);
        }
        /// <summary>
        /// Gets the relative value of the given RTPC name. Note that if the RTPC has not been previously 
        /// initialized, this will return 0 rather than the default 1.
        /// </summary>
        /// <param name="rtpcName">The RTCP ID</param>
        /// <returns>The relative value</returns>
        public static float GetRtpc(string rtpcName) {
            return GetRtpc(GetHash(rtpcName));
        }
        /// <summary>
        /// Gets the relative value of the given RTPC hash. Note that if the RTPC has not been previously 
        /// initialized, this will return 0 rather than the default 1.
        /// </summary>
        /// <param name="hash">The RTCP hash</param>
        /// <returns>The relative value</returns>
        public static float GetRtpc(int hash) {
            // Returns -1 when there is no manager, which differs from the 0 returned for an
            // unknown parameter.
            if (Instance == null) {
                return -1;
            }
            var val = Instance._parameters.GetValue(Instance._parameters.GetKey(hash)) as RtpcValue;
            if (val != null) {
                return val.GetValue();
            }
            return 0;
        }
        /// <summary>
        /// Gets the hash of the given parameter name.
        /// </summary>
        /// <param name="rtpcName">The RTCP ID</param>
        /// <returns>The RTCP hash</returns>
        public static int GetHash(string rtpcName) {
            // Null or empty names hash to 0. Names hashed with no manager running are not cached.
            int result = 0;
            if (!string.IsNullOrEmpty(rtpcName)) {
                if (Instance == null) {
                    result = Animator.StringToHash(rtpcName);
                } else {
                    if (!Instance._hashCache.TryGetValue(rtpcName, out result)) {
                        result = Animator.StringToHash(rtpcName);
                        Instance._hashCache.Add(rtpcName, result);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Sets the relative value of the given RTPC name. Note that you should generally try and avoid using this from 
        /// outside audio scripts as it comes with a lot of garbage.
        /// </summary>
        /// <param name="parameter">The RTCP to identify by name</param>
        /// <param name="value">The new relative value</param>
        public static void SetRtpc(string parameter, float value) {
            SetRtpc(GetHash(parameter), value);
        }
        /// <summary>
        /// Sets the relative value of the given RTPC hash. Note that you should generally try to avoid using this from 
        /// outside audio scripts as it comes with a lot of garbage.
        /// </summary>
        /// <param name="hash">The RTCP to identify by hash</param>
        /// <param name="value">The new relative value</param>
        public static void SetRtpc(int hash, float value) {
            if (Instance == null) {
                return;
            }
            var key = Instance._parameters.GetKey(hash);
            var val = Instance._parameters.GetValue(key) as RtpcValue;
            // The first set creates the value, so later readers and AddVoice share that same
            // object.
            if (val == null) {
                val = new RtpcValue(hash);
                val.SetValue(value);
                Instance._parameters.SetValue(key, val);
            } else {
                val.SetValue(value);
            }
        }
        /// <summary>
        /// Adds a voice + modulator list to the internal database. This should only be done by the MInstance class.
        /// </summary>
        /// <param name="voice">The channel to add</param>
        /// <param name="mods">A list of modulators</param>
        /// <param name="instanceID">The array of Parameter objects to keep tabs on</param>
        public void AddVoice(Voice voice, ref List<MModulationItem> mods, uint instanceID) {
            // Uses the static Instance rather than this object, so it needs the singleton to be
            // set.
            var instanceParam = _parameters.GetValue(Instance._parameters.GetKey(instanceID));
            List<MValue> parameters = new List<MValue>(1);
            if (instanceParam != null) {
                parameters.Add(instanceParam);
            }
            if (mods != null) {
                MKey key = null;
                MValue p = null;
                for (int i = 0; i < mods.Count; i++) {
                    // A value is created for every RTPC input the voice depends on, so changes to
                    // parameters that were never set still reach the voice.
                    if (mods[i].Input == Parameters.RTPC) {
                        key = Instance._parameters.GetKey(mods[i].RtpcHash);
                        p = _parameters.GetValue(key);
                        if (p == null) {
                            p = new RtpcValue(mods[i].RtpcHash);
                            _parameters.SetValue(key, p);
                        }
                        parameters.Add(p);
                    }
                }
            }
            _relations.AddVoice(voice, ref mods, ref parameters);
            // Runs an update right away so a new voice starts with its correct values and its
            // trigger-only modulators applied.
            UpdateVoice(voice);
        }
        /// <summary>
        /// Should only be called from internal MSource/Voice handler code and not manually used since it can 
        /// break normal functionality. If an exception occurs in the code where you use it, it could mean 
        /// the tail-end of the Voice code didn't run properly.
        /// </summary>
        /// <param name="voice"></param>
        public void RemoveVoice(Voice voice) {
            _relations.RemoveVoice(voice);
            // Resets the voice to neutral values so a reused voice carries no earlier modulation.
            voice.SetRealTimeParameters(1, 1, 22000, 10);
        }
        /// <summary>
        /// Should only be called from internal MManager IGL code.
        /// </summary>
        /// <param name="instance">The unique instance to remove</param>
        public void RemoveInstance(Instance instance) {
            var key = _parameters.GetValue(Instance._parameters.GetKey(instance.InstanceID));
            var param = key as MInstanceParameters;
            if (param == null) {
                return;
            }
            // Clears the instance's values before the store drops the relation.
            param.Set(null);
            _relations.RemoveValue(param);
        }
        public enum Parameters {
            NONE,
            Instance,
            RTPC,
            Velocity,
            Distance
        }
        public enum Targets {
            volume,
            pitch, 
            lpf,
            hpf
        }
    }
}
