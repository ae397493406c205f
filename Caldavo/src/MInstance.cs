/*
 * Models one playing occurrence of a sound object as a pooled Instance that owns a set of Voices
 * and moves between playing, virtualized (mute or limited), paused and stopped states.
 * PlayInternal, Virtualize, Pause and Stop hand the instance to MManager.Pool.Instances, whose Put
 * and Set methods move it between lists and set its State. Stop returns it to the pool, and Reset
 * wipes it for reuse under the same InstanceID. Lead-in actions play before the instance's own
 * voices, which are held back until LeadinWait seconds have passed, and follow actions fire when
 * it stops without a fade. InstancePool keeps the lists, and MHandleExtension forwards handle
 * calls to the instance a handle points at.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Audio;

namespace Caldavo
{
    /// <summary>
    /// Instances are created by InstancePool.Get, which assigns the id, and are reused after Stop,
    /// so any reference kept past Stop may point at a later, unrelated playback.
    /// </summary>
    public class Instance
    {
        #region Members
        /// <summary>
        /// Created on demand by PlayInternal. Reset points the handle at null, so a handle kept by
        /// a caller no longer reaches this object once it is recycled.
        /// </summary>
        public MHandle Handle;
        /// <summary>
        /// Current state of the instance.
        /// </summary>
        public EntityState State
        {
            get;
            // Written by InstancePool's Put and Set methods and by Reset, so state and pool list
            // membership change together.
            internal set;
        }
        /// <summary>
        /// Every instance object will get an id. Note the ID will be reused for pooled instances, so only rely on this Id during runtime!
        /// </summary>
        public uint InstanceID
        {
            get;
            private set;
        }
        /// <summary>
        /// Start time taken from MTimer.Timestamp on a fresh play, but not when resuming. -1 means
        /// not started. Age and the lead-in deadline (TimeStamp + LeadinWait) are measured from it.
        /// </summary>
        public float TimeStamp = -1;
        /// <summary>
        /// A marker used for prioritising instances. Values range from 0 (highest priority) to 255 (lowest priority). 
        /// Priority numbers overlap to ensure that MaxHX can manage different objects/instances with equal priority.
        /// </summary>
        public byte Priority = 128;
        // Position
        public Vector3 Position
        {
            get
            {
                return _position;
            }
            set
            {
                // Any assignment marks the position as usable, even when the value is unchanged
                // and the early return below is taken.
                HasPosition = true;
                if (value == _position)
                {
                    return;
                }
                _position = value;
            }
        }
        /// <summary>
        /// if false, the instance position won't be updated and can't produce any voices.
        /// </summary>
        public bool HasPosition;
        /// <summary>
        /// if true, the instance position will be updated from the transform.
        /// </summary>
        public bool IsParented;
        /// <summary>
        /// The object this instance was triggered from. It is used for culling lists, instance
        /// limits in CanBeActive and mixer routing in PlayAction, and the culling blocks check it
        /// for null.
        /// </summary>
        public MObject ParentObject;
        /// <summary>
        /// Called by UpdatePosition after the parented position is refreshed. Returning ERROR makes
        /// UpdatePosition fail, and callers then stop the instance.
        /// </summary>
        internal PositionAction PositioningOverride;
        /// <summary>
        /// Result of positioning callbacks. It is also used as the pending-HRTF flag, where
        /// UpdateRequested tells UpdateVoices to push the requested state to the voices.
        /// </summary>
        public enum FunctionResult
        {
            ERROR = -1,
            NONE,
            NoActionNeeded,
            UpdateRequested
        }
        public delegate FunctionResult PositionAction(Instance inst, Vector3 position);
        /// <summary>
        /// Matches the PositionAction signature, does nothing and reports that no action is needed.
        /// </summary>
        public FunctionResult FakePositionOverride(Instance inst, Vector3 position)
        {
            return FunctionResult.NoActionNeeded;
        }
        /// <summary>
        /// Followed by UpdatePosition while IsParented is true. Set through Parent.
        /// </summary>
        public Transform Transform;
        private Vector3 _position;
        // RTPC
        public Dictionary<Voice, List<MModulationItem>> Rtpcs;
        // Voices
        public HashedList<Voice> Voices;
        private bool _requestedHrtfState;
        public float Age
        {
            get
            {
                // Seconds since playback started, so a TimeStamp of 10 read at timer 12.5 gives
                // 2.5. Before the first play TimeStamp is -1, so Age reads one more than the
                // timer.
                return MTimer.Timestamp - TimeStamp;
            }
        }
        internal double Distance
        {
            get
            {
                // A stored distance set through the setter or SetDistance wins when it is zero or
                // more. A negative value such as -1 falls back to the listener distance computed
                // from Position.
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                if (_params != null && _params.Distance >= 0)
                {
                    return _params.Distance;
                }
                else
                {
                    return MListener.GetDistance(Position);
                }
            }
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                // Like the setters below, this stores the value in the instance's
                // MInstanceParameters entry and sets IsDirty, rather than holding it on the
                // instance.
                _params.Distance = value;
                _params.IsDirty = true;
            }
        }
        /// <summary>
        /// Write-only. UpdateVoiceContext copies only Distance to voices, while PlayAction passes
        /// Volume and Pitch to triggered clips and hands the whole parameter set to triggered
        /// objects.
        /// </summary>
        public float InputParameter
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.InputParameter = value;
                _params.IsDirty = true;
            }
        }
        public float Velocity
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.Velocity = value;
                _params.IsDirty = true;
            }
        }
        /// <summary>
        /// Read by InstanceExtension.Play and added to the parent object's own delay before
        /// playback starts.
        /// </summary>
        public float Delay
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.Delay = value;
                _params.IsDirty = true;
            }
        }
        public float Volume
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.Volume = value;
                _params.IsDirty = true;
            }
        }
        internal float Pitch
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.Pitch = value;
                _params.IsDirty = true;
            }
        }
        internal float Pan
        {
            set
            {
                MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
                _params.Pan = value;
                _params.IsDirty = true;
            }
        }
        /// <summary>
        /// Assigning a transform attaches the instance and snaps Position to it, which also sets
        /// HasPosition. Assigning null only detaches and keeps the last position.
        /// </summary>
        internal Transform Parent
        {
            get
            {
                return Transform;
            }
            set
            {
                Transform = value;
                if (Transform != null)
                {
                    IsParented = true;
                    Position = value.position;
                }
                else
                {
                    IsParented = false;
                }
            }
        }
        /// <summary>
        /// Only records the request. The next UpdateVoices pass applies it to each voice and then
        /// clears the flag.
        /// </summary>
        public bool Hrtf
        {
            set
            {
                _requestedHrtfState = value;
                _hrtfUpdateNeeded = FunctionResult.UpdateRequested;
            }
        }
        internal int VoiceCount
        {
            get
            {
                return Voices.Count;
            }
        }
        /// <summary>
        /// -1 means no seek is pending. A stored seek is handed to every voice in the next
        /// UpdateVoices pass and then reset, so a seek to exactly -1 cannot be requested.
        /// </summary>
        private float _requestedSeekPosition = -1;
        internal float PlaybackPosition
        {
            set
            {
                _requestedSeekPosition = value;
            }
        }
        private FunctionResult _hrtfUpdateNeeded = FunctionResult.NoActionNeeded;
        #endregion
        #region Public State Methods
        /// <summary>
        /// True while lead-in content plays and the instance's own voices are held back.
        /// UpdateVoices clears it once TimeStamp + LeadinWait has been reached.
        /// </summary>
        public bool LeadinActive;
        /// <summary>
        /// Consumed by the next fresh PlayInternal. Each entry is played once and removed.
        /// </summary>
        private List<MPlayableItem> LeadInActions = new List<MPlayableItem>();
        /// <summary>
        /// Played and removed by Stop when it runs without a fade and without bypassFollowActions.
        /// </summary>
        private List<MPlayableItem> FollowActions = new List<MPlayableItem>();

        /// <summary>
        /// Reset runs here while Handle is still null, which works because SetInstance returns at
        /// once for a null handle.
        /// </summary>
        internal Instance(uint id)
        {
            InstanceID = id;
            Reset();
        }

        /// <summary>
        /// Starts or resumes playback. Returns the handle, or null when the instance was stopped
        /// instead or a resume found no voices. The checks run in order: the position must be
        /// usable, then instance limits are checked, then voices start. A paused, mute or limited
        /// instance resumes its existing voices without touching TimeStamp. Any other state is a
        /// fresh start, which stamps TimeStamp, fires the lead-in actions and asks UpdateVoices to
        /// play each voice. If nothing ends up playing, the instance is muted and still keeps its
        /// handle.
        /// </summary>
        public MHandle PlayInternal(float fadeTime = -1, double scheduledTime = -1)
        {
            if (Handle == null)
            {
                Handle = new MHandle(this);
            }

            // A lost or rejected position stops the instance, and Stop also returns it to the
            // pool.
            if (!UpdatePosition())
            {
                Stop();
                return null;
            }

            // Ends in the Limited state through Virtualize(false), and another instance may have
            // been virtualized or stopped inside CanBeActive.
            if(!CanBeActive())
            {
                // don't play/update voices - good virtualisation check
                Virtualize(false);
                return Handle;
            }

            if (State == EntityState.Paused || State == EntityState.Mute || State == EntityState.Limited)
            {
                if (VoiceCount <= 0)
                {
                    Debug.LogError("Can't play Instance without voices \"" + ParentObject.name + "\"");
                    return null;
                }

                for (int i = Voices.Count - 1; i >= 0; i--)
                {
                    if(Voices[i] != null)
                    {
                        Voices[i].Play(fadeTime, scheduledTime);
                    }
                }

                // The voices were already told to play above, so playCall is false here. A false
                // result means no voice is playing, nor limited while the instance is limited.
                if (!UpdateVoices(false, fadeTime, scheduledTime))
                {
                    Virtualize(true);
                    return Handle;
                }
            }
            else
            {
                TimeStamp = MTimer.Timestamp;

                // An action whose content is the parent object is refused, so an object cannot
                // lead into itself, but it is still removed from the queue.
                for (int i = LeadInActions.Count - 1; i >= 0; i--)
                {
                    if (LeadInActions[i].Content != ParentObject)
                    {
                        PlayAction(LeadInActions[i], true);
                        LeadinActive = true;
                    }
                    else
                    {
                        Debug.LogError("Instance can't play it's ParentObject " + ParentObject + " as LeadinAction!");
                    }
                    LeadInActions.RemoveAt(i);
                }

                if (!UpdateVoices(true, fadeTime, scheduledTime))
                {
                    Virtualize(true);
                    return Handle;
                }
                // UpdateVoices may have removed every voice as stopped, and then there is nothing
                // to keep alive.
                if (Voices.Count == 0)
                {
                    Stop();
                    return null;
                }
            }

			if( MManager.Config.EnableCulling && ParentObject != null ) {
				ParentObject.inActiveInstances.Remove( this );
				ParentObject.activeInstances.Add( this );
			}

            // Moves the instance to the pool's active list and sets State to Playing, which is
            // what UpdateInstances walks each frame.
            MManager.Pool.Instances.SetPlaying(this);
            return Handle;
        }

        /// <summary>
        /// Keeps the instance alive but silent. Lead-in voices are stopped outright and LeadinWait
        /// is zeroed, while other voices are virtualized with the same flag. mute true ends in
        /// State Mute and false in Limited, and both place the instance in the pool's inactive
        /// list, which UpdateInstances retries each frame.
        /// </summary>
        public void Virtualize(bool mute)
        {
            LeadinWait = 0;

            // instance only works right with the inverted loop
            for (int i = Voices.Count - 1; i >= 0; i--)
            {
                if (Voices[i] != null)
                {
                    Voice _voice = Voices[i];
                    if (_voice.IsLeadinVoice)
                    {
                        _voice.Stop(0);
                    }
                    else
                    {
                        _voice.Virtualize(mute);
                    }
                }
            }

            // Stopping the lead-in voices may leave none, and then the instance is stopped instead
            // of parked.
            if (Voices.Count == 0)
            {
                Stop();
                return;
            }

            // if instance is virtualized when deactivating
            if (MManager.Config.EnableCulling && ParentObject != null)
            {
                ParentObject.inActiveInstances.Add(this);
                ParentObject.activeInstances.Remove(this);
            }

            if (mute)
            {
                MManager.Pool.Instances.SetMute(this);
            }
            else
            {
                MManager.Pool.Instances.SetLimited(this);
            }
        }

        /// <summary>
        /// Pauses the voices and parks the instance in the paused list. It leaves both culling
        /// lists, since paused counts as neither active nor inactive there. PlayInternal later
        /// resumes it through its resume branch.
        /// </summary>
        public void Pause(float fadeTime = -1)
        {
            for (int i = Voices.Count - 1; i >= 0; i--)
            {
                Voices[i].Pause(fadeTime);
            }

            if (MManager.Config.EnableCulling && ParentObject != null)
            {
                ParentObject.activeInstances.Remove(this);
                ParentObject.inActiveInstances.Remove(this);
            }

            MManager.Pool.Instances.SetPaused(this);
        }

        /// <summary>
        /// Set while Stop runs, so that RemoveVoice does not call Stop again when the last voice
        /// leaves.
        /// </summary>
        bool isStopping;
        /// <summary>
        /// Stops the voices, optionally forcing a fade-out curve. Follow actions play only when
        /// fadeTime is negative and bypassFollowActions is false, so a fade time of 0 counts as
        /// fading. Follow content merges its voices into this instance, so if the voice list is not
        /// empty afterwards the instance stays alive and Stop returns early. Otherwise the instance
        /// leaves the culling lists, goes back to the pool's available stack and is reset.
        /// </summary>
        public void Stop(float fadeTime = -1, bool bypassFollowActions = false, MUtil.EasingCurve? fadeOutCurve = null)
        {
            // set global stopping flag
            isStopping = true;

            HashedList<Voice> _voices = Voices;
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                if (_voices[i] != null)
                {
                    if (fadeOutCurve.HasValue) _voices[i].FadeOutCurve = fadeOutCurve.Value;
                    _voices[i].Stop(fadeTime);
                }
            }

            // handle follow actions after voices have stopped playing - only for non-fading instances1
            if (fadeTime < 0 && !bypassFollowActions)
            {
                // play action changes voice count
                for (int i = FollowActions.Count - 1; i >= 0; i--)
                {
                    PlayAction(FollowActions[i]);

                    FollowActions.RemoveAt(i);
                }

                // if new voices are created, wait for them to finish
                if (_voices.Count > 0)
                {
                    // reset global stopping flag
                    isStopping = false;
                    return;
                }
            }

            // if instance is virtualized when deactivating
            if (MManager.Config.EnableCulling && ParentObject != null)
            {
                ParentObject.inActiveInstances.Remove(this);
                ParentObject.activeInstances.Remove(this);
            }

            // Put clears the list membership and sets State to Stopped, and Reset then detaches
            // the handle, parent, RTPC registration and voices.
            MManager.Pool.Instances.Put(this);
            Reset();
        }
        #endregion
        #region Internal State Methods
        /// <summary>
        /// Returns the instance to its defaults for reuse while keeping InstanceID. Lists and
        /// dictionaries are cleared instead of replaced, apart from their creation on the first
        /// call from the constructor.
        /// </summary>
        protected void Reset()
        {
            TimeStamp = -1;
            Priority = 128;
            State = EntityState.Stopped;
            isStopping = false;

            Handle.SetInstance(null);
            Handle = null;

            // Unlike the other culling blocks, this one also checks Config for null.
            if (
                MManager.Config != null &&
                MManager.Config.EnableCulling &&
                ParentObject != null
            )
            {
                ParentObject.inActiveInstances.Remove(this);
                ParentObject.activeInstances.Remove(this);
            }
            ParentObject = null;

            Transform = null;

            Position = MUtil.VectorZero;
            HasPosition = false;
            IsParented = false;

            PositioningOverride = null;

            LeadinActive = false;
            LeadinWait = 0;

            if (Rtpcs == null)
            {
                Rtpcs = new Dictionary<Voice, List<MModulationItem>>();
            }
            else
            {
                Rtpcs.Clear();
            }

            // RTPC unregistration is skipped while the application is quitting or when no RTPC
            // manager exists.
            if (!MManager.ApplicationIsQuitting)
            {
                if(MRtpcManager.Instance != null)
                {
                    MRtpcManager.Instance.RemoveInstance(this);
                }
            }

            // Voices is null only on the first Reset, the one made by the constructor.
            if (Voices == null)
            {
                Voices = new HashedList<Voice>(4);
            }
            else
            {
                for (int i = Voices.Count - 1; i >= 0; i--)
                {
                    Voice v = Voices[i];
                    if (v != null)
                    {
                        RemoveVoice(v);
                    }
                }

                Voices.Clear();
            }

            LeadInActions.Clear();
            FollowActions.Clear();
        }

        /// <summary>
        /// Returns false when there is no usable position. That covers an instance never
        /// positioned, one whose parent transform is cleared or destroyed (which also clears
        /// HasPosition) and one whose override reports ERROR. A parented instance copies the
        /// transform position on each call.
        /// </summary>
        public bool UpdatePosition()
        {
            if (!HasPosition)
            {
                return false;
            }

            if (IsParented)
            {
                if (Transform == null)
                {
                    HasPosition = false;
                    return false;
                }
                if (Transform.position != Position)
                {
                    Position = Transform.position;
                }
            }

            // update positioning override
            if (PositioningOverride != null)
            {
                if (PositioningOverride(this, Position) == FunctionResult.ERROR)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Makes one pass over the voices and returns whether any voice is playing, or limited
        /// while the instance is limited. Callers mute the instance on false. Null entries are
        /// pruned. Pending seek and HRTF requests reach each remaining voice before the lead-in
        /// skip and are cleared after the pass. With playCall true, each voice not yet playing is
        /// started.
        /// </summary>
        public bool UpdateVoices(bool playCall = false, float fadeTime = -1, double scheduledTime = -1)
        {
            bool _leadinRemoved = false;
            if (LeadinActive)
            {
                // The lead-in ends when the timer reaches the deadline. With TimeStamp 5 and
                // LeadinWait 1.2, a pass at 6.3 sets _leadinRemoved, and that pass then starts the
                // held main voices.
                _leadinRemoved = (TimeStamp + LeadinWait) <= MTimer.Timestamp;
                if(_leadinRemoved) {
                    LeadinActive = false;
                }
            }

            MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
            bool _hasNonLeadInVoice = false;

            for (int i = Voices.Count - 1; i >= 0; i--)
            {
                Voice _voice = Voices[i];
                if (_voice == null)
                {
                    Voices.RemoveAt(i);
                    continue;
                }

                if (_requestedSeekPosition != -1)
                {
                    _voice.PlaybackPosition = _requestedSeekPosition;
                }

                if (_hrtfUpdateNeeded == FunctionResult.UpdateRequested)
                {
                    Voices[i].Hrtf = _requestedHrtfState;
                }

                // While a lead-in plays, main voices not yet playing are skipped entirely: they
                // get no context update, no start and no removal.
                if (LeadinActive && !_voice.IsLeadinVoice && _voice.State != EntityState.Playing)
                {
                    continue;
                }

                UpdateVoiceContext(_voice, _params);
                if (playCall || (_leadinRemoved && !_voice.IsLeadinVoice))
                {
                    if (_voice.State != EntityState.Playing)
                    {
                        // The voice gets the instance's start time and a link back, so its removal
                        // comes through RemoveVoice. Its context is refreshed again right before
                        // Play.
                        _voice.TimeStamp = TimeStamp;
                        _voice.InstanceUnsubscription = RemoveVoice;
                        _voice.ParentInstance = this;
                        UpdateVoiceContext(_voice, _params);
                        _voice.Play(fadeTime, scheduledTime);
                    }
                }

                // A voice reporting Stopped is detached. If it was the last one, RemoveVoice stops
                // the instance unless Stop is already running.
                if (_voice.State == EntityState.Stopped)
                {
                    _voice.Stop();
                    RemoveVoice(_voice);
                }
                else if (_voice.State == EntityState.Playing || (State == EntityState.Limited && _voice.State == EntityState.Limited))
                {
                    // Set for any playing voice, lead-in voices included.
                    _hasNonLeadInVoice = true;
                }
            }
            _requestedSeekPosition = -1;
            _hrtfUpdateNeeded = FunctionResult.NoActionNeeded;

            return _hasNonLeadInVoice;
        }


        /// <summary>
        /// checks limits and decides whether this Instance can become an active one.
        /// </summary>
        public bool CanBeActive()
        {
            // Returns false when the parent playable is at its instance limit. If this instance is
            // itself the limiting one, nothing else changes. Otherwise the limiting instance is
            // virtualized under the two Virtualize behaviours or stopped under IgnoreNew and
            // StopOldest, and this instance still reports false. A behaviour value not listed
            // falls through to true.
            MPlayable parent = ParentObject as MPlayable;
            if (parent != null && parent.HasReachedInstanceLimit(this))
            {
                Instance limitingInstance = parent.GetLimitingInstance(this);
                if (limitingInstance == this)
                {
                    return false;
                }

                switch (parent.AdvancedProp.VoiceLimitBehaviour)
                {
                    case MUtil.VoiceLimitBehaviour.VirtualizeNew:
                    case MUtil.VoiceLimitBehaviour.VirtualizeOldest:
                        limitingInstance.Virtualize(false);
                        return false;
                    case MUtil.VoiceLimitBehaviour.IgnoreNew:
                    case MUtil.VoiceLimitBehaviour.StopOldest:
                        limitingInstance.Stop();
                        return false;
                }
            }
            return true;
        }

        public void AddLeadinAction(MPlayableItem action)
        {
            // Refuses the parent object as lead-in content and logs an error. Accepted actions
            // wait for the next fresh PlayInternal.
            if (action.Content == ParentObject)
            {
                Debug.LogError("Don't add an Instance's ParentObject " + ParentObject + " as LeadinAction!");
                return;
            }

            LeadInActions.Add(action);
        }

        public void AddFollowAction(MPlayableItem action)
        {
            // Follow actions have no self-check. They play when Stop runs without a fade.
            FollowActions.Add(action);
        }

        public void SetPositioningOverride(PositionAction action)
        {
            PositioningOverride = action;
        }

        /// <summary>
        /// Absorbs another instance. Input's handle is redirected here and, through SetInstance,
        /// becomes this instance's Handle. Input's queued lead-in and follow actions move over, and
        /// each voice moves here with its modulation list, flagged as lead-in when isLeadinInstance
        /// is set. Once input loses its last voice, RemoveVoice stops it and returns it to the pool
        /// unless it was already stopping.
        /// </summary>
        public void MergeInstance(Instance input, bool isLeadinInstance = false)
        {
            if (input == null)
            {
                return;
            }

            if (input == this)
            {
                Debug.LogWarning("Can't merge Instance with itself!");
                return;
            }
            // managed by update otherwise, since it's only active if it has voices
            if (input.Handle != null)
            {
                input.Handle.SetInstance(this);
            }

            if (input.LeadInActions != null)
            {
                for (int i = input.LeadInActions.Count - 1; i >= 0; i--)
                {
                    AddLeadinAction(input.LeadInActions[i]);
                }
            }
            input.LeadInActions.Clear();

            if (input.FollowActions != null)
            {
                for (int i = input.FollowActions.Count - 1; i >= 0; i--)
                {
                    AddFollowAction(input.FollowActions[i]);
                }
            }
            input.FollowActions.Clear();

            if (input.LeadinActive)
            {
                Debug.LogError("check this out");
                LeadinActive = true;
                // The deadline is rebased onto this instance's TimeStamp. With TimeStamp 3, input
                // TimeStamp 4 and LeadinWait 2, the new wait is 3, so the deadline is 6.
                LeadinWait = input.TimeStamp + LeadinWait - TimeStamp;
            }

            // Runs backwards because input.RemoveVoice shrinks input's list. mods is read first
            // because RemoveVoice deletes input's Rtpcs entry.
            for (int i = input.VoiceCount - 1; i >= 0; i--)
            {
                Voice _voice = input.Voices[i];
                List<MModulationItem> mods = null;
                input.Rtpcs.TryGetValue(_voice, out mods);
                input.RemoveVoice(_voice);
                AddVoice(_voice, mods);
                _voice.IsLeadinVoice = isLeadinInstance;
            }
        }
        
        public void AddVoice(Voice voice, List<MModulationItem> mods = null)
        {
            // The voice gets a link back and its modulation list is recorded, replacing any
            // earlier entry for the same voice. It is registered with the RTPC manager under
            // InstanceID before joining the list.
            voice.InstanceUnsubscription = RemoveVoice;
            voice.ParentInstance = this;
            Rtpcs[voice] = mods;
            MRtpcManager.Instance.AddVoice(voice, ref mods, InstanceID);
            Voices.Add(voice);
        }
        #endregion
        /// <summary>
        /// Picks the voice expected to last longest. A looping voice beats a non-looping one,
        /// otherwise the larger TimeRemaining wins, and the scan stops once a looping voice is
        /// chosen. For remaining times 3, 5, 2 in list order, the scan from the end picks 5. With
        /// no voices it returns null.
        /// </summary>
        internal Voice GetLongestVoice()
        {
            int voiceIndex = -1;
            for (int i = Voices.Count - 1; i >= 0; i--)
            {
                if (voiceIndex == -1)
                {
                    voiceIndex = i;
                    float tr = Voices[i].TimeRemaining;
                }
                else if (Voices[i].Loop && !Voices[voiceIndex].Loop || Voices[i].TimeRemaining > Voices[voiceIndex].TimeRemaining)
                {
                    voiceIndex = i;
                    float tr = Voices[i].TimeRemaining;
                }

                if (Voices[voiceIndex].Loop)
                {
                    break;
                }
            }

            if (voiceIndex < 0)
            {
                return null;
            }

            return Voices[voiceIndex];
        }


        /// <summary>
        /// This function is called from a voice to remove itself from an instance [also called .ParentInstance] - managed by callbacks
        /// </summary>
        /// <param name="voice"></param>
        private void RemoveVoice(Voice voice)
        {
            // Also used by Reset, UpdateVoices and MergeInstance. Each call drops the voice's
            // Rtpcs entry and unregisters it from the RTPC manager.
            voice.InstanceUnsubscription = null;
            Voices.Remove(voice);
            if (Rtpcs.ContainsKey(voice))
            {
                Rtpcs.Remove(voice);
            }
            MRtpcManager.Instance.RemoveVoice(voice);
            // if instance is deactivated by removing its voices, stop it (IsStopping occurs when an instance is stopped)
            if (Voices.Count == 0 && !isStopping)
            {
                Stop();
            }
        }

        /// <summary>
        /// Seconds after TimeStamp during which main voices are held back. PlayAction only ever
        /// raises it, while Virtualize and Reset zero it.
        /// </summary>
        public float LeadinWait;

        /// <summary>
        /// Copies the instance position to the voice, plus the distance override when it is not -1.
        /// Other parameters are not copied here.
        /// </summary>
        private void UpdateVoiceContext(Voice voice, MInstanceParameters _parameters)
        {
            voice.Position = Position;

            if (_parameters == null)
            {
                return;
            }

            if (_parameters.Distance != -1)
            {
                voice.Distance = _parameters.Distance;
            }
        }

        /// <summary>
        /// Plays a queued action in this instance's context. An AudioClip is triggered with the
        /// instance's volume and pitch, routed to the parent's output group or else its mixer
        /// group, and added directly as a voice. An MPlayable is triggered at the parent transform
        /// or the position, given this instance's parameters and merged in. Lead-in content is not
        /// passed to PlayInternal here but extends LeadinWait, while follow content is played
        /// before the merge.
        /// </summary>
        private void PlayAction(MPlayableItem action, bool leadin = false)
        {
            MInstanceParameters _params = MRtpcManager.GetInstanceParameters(this);
            AudioClip clip = action.Content as AudioClip;
            MPlayable obj;
            if (clip != null)
            {
                MPlayable _parent = ParentObject as MPlayable;
                AudioMixerGroup group = _parent.OutputGroup != null ? _parent.OutputGroup.GetGroup() : null;
                if(group == null)
                {
                    group = _parent.AudioProp.MixerGroup;
                }

                Voice instVoice = clip.Trigger(
                    volume: _params.Volume,
                    pitch: _params.Pitch,
                    loop: false,
                    spatialBlend: _parent.SpatialProp.SpatialBlend,
                    mixerGroup: group
                );
                AddVoice(instVoice, null);
            }
            else if ((obj = action.Content as MPlayable) != null)
            {
                // This also needs to be declared to get the right overload
                Instance inst = null;
                if (Parent != null)
                {
                    inst = MCoreLogic.Trigger(obj, Parent, _params);
                    if (inst == null)
                    {
                        return;
                    }
                }
                else
                {
                    inst = MCoreLogic.Trigger(obj, Position, _params);
                    if (inst == null)
                    {
                        return;
                    }
                }

                MRtpcManager.SetInstanceParameters(inst, MRtpcManager.GetInstanceParameters(this));

                if (leadin)
                {
                    Voice _voice = inst.GetLongestVoice();
                    Voice _thisVoice = GetLongestVoice();

                    // The wait is the lead-in clip's length minus the larger of its fade-out and
                    // this instance's longest-voice fade-in, floored at 0. A 3 s clip with a 0.5 s
                    // fade-out and a 1 s fade-in gives 2 s, and because LeadinWait only grows,
                    // several lead-ins wait for the longest.
                    float _dif = _voice.Clip.length;
                    float _fadeTime = _voice.FadeOutTime;

                    if (_thisVoice != null)
                    {
                        _dif = Mathf.Max(0, _dif - Mathf.Max(_fadeTime, _thisVoice.FadeInTime));
                    }
                    if (_dif > LeadinWait)
                    {
                        LeadinWait = _dif;
                    }
                }
                else
                {
                    inst.PlayInternal();
                }

                MergeInstance(inst, leadin);
            }
        }
    }

    public static class InstanceExtension
    {
        /// <summary>
        /// Public entry point. A null instance gives null, and without a parent object there is no
        /// delay, so PlayInternal runs at once with the given fade and schedule. A positive delay,
        /// such as a 0.2 s parameter delay plus a 0.3 s object delay giving 0.5 s, returns a handle
        /// now and does not forward fadeTime or scheduledTime.
        /// </summary>
        public static MHandle Play(this Instance obj, float fadeTime = -1, double scheduledTime = -1)
        {
            if (obj == null)
            {
                return null;
            }
            // The caller's delay and the object's own delay hold the start back; MObject.Delay
            // plays the instance once they have passed.
            float delay = obj.ParentObject == null ? 0 : MRtpcManager.GetInstanceParameters(obj).Delay + obj.ParentObject._delayTime;
            if (delay > 0)
            {
                MDelay.Instance.StartCoroutine(obj.ParentObject.Delay(delay, obj));
                return obj.Handle ?? new MHandle(obj);
            }
            return obj.PlayInternal(fadeTime, scheduledTime);
        }
    }


    /// <summary>
    /// Keeps reusable instances on a stack and sorts live ones into active (Playing), inactive
    /// (Mute or Limited) and paused lists. Each transition removes the instance from the other
    /// lists before adding it and then sets State. An instance from Get belongs to no list until a
    /// Set method is called. The list properties expose the underlying lists, which is why callers
    /// walk them backwards while stopping.
    /// </summary>
    public class InstancePool
    {
        public int AvailableCount { get { return _available.Count; } }
        public List<Instance> Active { get { return _active.Elements; } }
        public List<Instance> Inactive { get { return _inactive.Elements; } }
        public List<Instance> Paused { get { return _paused.Elements; } }
        public uint CreatedObjects {get; private set;}

        private Stack<Instance> _available;
        private HashedList<Instance> _active;
        private HashedList<Instance> _inactive;
        private HashedList<Instance> _paused;

        public InstancePool()
        {
            _available = new Stack<Instance>(32);
            _active = new HashedList<Instance>(32);
            _inactive = new HashedList<Instance>(32);
            _paused = new HashedList<Instance>(32);
        }

        public Instance Get()
        {
            if (_available.Count > 0)
            {
                return _available.Pop();
            }

            // IDs start at 1 and grow by one per new instance, while popped instances keep the ID
            // they were created with.
            return new Instance(++CreatedObjects);
        }

        public void Put(Instance obj)
        {
            _active.Remove(obj);
            _paused.Remove(obj);
            _inactive.Remove(obj);
            obj.State = EntityState.Stopped;
            
            // Stopped instances are kept for reuse, with culling on or off.
            if (!_available.Contains(obj))
            {
                _available.Push(obj);
            }
        }

        public void SetPlaying(Instance obj)
        {
            _inactive.Remove(obj);
            _paused.Remove(obj);
            _active.Add(obj);
            obj.State = EntityState.Playing;
        }

        public void SetMute(Instance obj)
        {
            _active.Remove(obj);
            _paused.Remove(obj);
            _inactive.Add(obj);
            obj.State = EntityState.Mute;
        }

        public void SetLimited(Instance obj)
        {
            _active.Remove(obj);
            _paused.Remove(obj);
            _inactive.Add(obj);
            obj.State = EntityState.Limited;
        }

        public void SetPaused(Instance obj)
        {
            _active.Remove(obj);
            _inactive.Remove(obj);
            _paused.Add(obj);
            obj.State = EntityState.Paused;
        }
    }

    public static partial class MHandleExtension
	{
        /// <summary>
        /// Points the handle at inst and, when inst is not null, makes the handle inst's Handle.
        /// Passing null detaches it, and a null handle is ignored, which Reset relies on.
        /// </summary>
        internal static void SetInstance(this MHandle handle, Instance inst)
        {
            if(handle == null) { return; }
            handle._instance = inst;
            if (inst != null)
            {
                inst.Handle = handle;
            }
        }

        /// <summary>
        /// Merges input's instance into this handle's instance, and does nothing unless both
        /// handles currently point at an instance.
        /// </summary>
        public static void MergeHandle(this MHandle handle, MHandle input)
        {
            if (handle == null) { return; }
            if (!handle.HasInstance) { return; }

            if (!input.HasInstance) { return; }

            handle._instance.MergeInstance(input._instance);
        }

        public static void SeekTo(this MHandle handle, float seekPosition)
        {
            if (handle == null) { return; }
            if (!handle.HasInstance) { return; }
            // Deferred: the seek is stored and applied to the voices in the next UpdateVoices
            // pass.
            handle._instance.PlaybackPosition = seekPosition;
        }

        public static void SetDistance(this MHandle handle, double distance)
        {
            if (handle == null) { return; }
            if (!handle.HasInstance) { return; }
            // A negative distance makes the instance fall back to the listener distance.
            handle._instance.Distance = distance;
        }

        public static void SetPriority(this MHandle handle, byte priority)
        {
            if (handle == null) { return; }
            if (!handle.HasInstance) { return; }
            handle._instance.Priority = priority;
        }
        public static byte GetPriority(this MHandle handle)
        {
            // With no instance, 255 is returned, the lowest priority.
            if (handle == null) { return 255; }
            if (!handle.HasInstance) { return 255; }
            return handle._instance.Priority;
        }
    }
}
