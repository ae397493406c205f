/*
 * Starts music objects on a beat grid timed by MTimer.DspTime. Set defines tempo, measure length,
 * start time and intro offset. Update advances one beat once its timestamp has passed and starts a
 * pending object when the beat reaches ScheduleIndex. Schedule either plays at once, when nothing
 * is playing or the tempo differs, or waits for a beat where the next item's intro ends on a
 * measure boundary. Play fades out other handles, builds a new instance through SetupPlayback and
 * queues the same object's following item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    public class MusicSchedule
    {

        /// <summary>
        /// Carries the intro beats and PlayNext value of the item just set up, which Play uses to
        /// retime the grid and compute the next ScheduleIndex.
        /// </summary>
        private struct Syncs
        {
            public int intro;
            public int next;
        }

        private int _bpm;
        private int _beatsPerMeasure;
        private double _startTime;

        private int _index;
        private int _offset;

        public double BeatLength { get; private set; }
        /// <summary>
        /// Beats counted after the intro: with _offset 2, raw beat 5 is Index 3.
        /// </summary>
        public int Index { get { return _index - _offset; } }
        /// <summary>
        /// At 120 bpm BeatLength is 0.5 s, so raw beat 4 starts 2 s after _startTime.
        /// </summary>
        public double TimeStamp { get { return _startTime + _index * BeatLength; } }
        /// <summary>
        /// Downbeats are counted from Index, so intro beats shift them.
        /// </summary>
        public bool IsDownbeat { get { return Index % _beatsPerMeasure == 0; } }

        public MusicObject Playing { get; private set; }

        public List<MHandle> Handles { get; private set; }
        public MusicObject Scheduled { get; private set; }

        public int ScheduleIndex { get; private set; }

        public static MusicSchedule Instance { get; private set; }

        public MusicSchedule()
        {
            if (Instance == null)
            {
                Instance = this;
            }

            Handles = new List<MHandle>(4);
        }

        public void Update()
        {
            // A zero BeatLength means the grid is off, and finished handles are not pruned either.
            if (BeatLength == 0)
            {
                return;
            }

            // Iterating backwards keeps indices valid while finished handles are removed.
            for (int i = Handles.Count - 1; i >= 0; i--)
            {
                if (!Handles[i].IsPlaying())
                {
                    Handles.RemoveAt(i);
                }
            }

            double stamp = MTimer.DspTime;

            // Only one beat is advanced per call, so a late call catches up over later frames.
            if (TimeStamp > stamp)
            {
                return;
            }

            _index++;

            // A pending object starts only on an exact match with ScheduleIndex; Play then clears
            // the schedule.
            if (Scheduled != null && _index == ScheduleIndex)
            {
                Play(Scheduled);
            }
        }

        public void Set(int bpm, int measure, double start = 0, int intro = 0)
        {
            // Bpm 0 switches the grid off; _index and _startTime are left as they were.
            if (bpm == 0)
            {
                _bpm = 0;
                BeatLength = 0;
                _beatsPerMeasure = 0;
                _offset = 0;

                return;
            }

            _bpm = bpm;
            BeatLength = 60.0 / bpm;
            _beatsPerMeasure = measure;

            _index = 0;
            _offset = intro;

            // A start that is unset or already past is moved 0.1 s ahead of the DSP clock: with
            // DspTime 10.0, _startTime becomes 10.1.
            if (start <= 0 || start < MTimer.DspTime)
            {
                start = MTimer.DspTime + 0.1;
            }

            _startTime = start;
        }

        public static void Stop()
        {
            if (Instance != null)
            {
                Instance.Stop(3.5f);
            }
        }

        public void Stop(float fadeTime)
        {
            // Handles are faded out only while MManager exists, but the list is cleared either
            // way.
            if (MManager.Instance != null)
            {
                for (int i = Handles.Count - 1; i >= 0; i--)
                {
                    Handles[i].Stop(fadeTime);
                }
            }

            Handles.Clear();
            ClearSchedule();
        }

        private void ClearSchedule()
        {
            Scheduled = null;
            ScheduleIndex = -1;
        }

        public void Schedule(MusicObject obj)
        {
            // With nothing playing or a different tempo there is no shared grid, so the object
            // starts immediately.
            if (null == Playing || obj.MusicProp.Bpm != _bpm)
            {
                Play(obj);
                return;
            }

            Scheduled = obj;

            if (ScheduleIndex > Index && obj != Playing)
            {
                int intro = Scheduled.PItems[Scheduled.NextIndex].IntroBeats;
                int scheduleIndex = _index;

                // Searches forward from the current raw beat for a beat where the intro plus
                // _offset reaches a multiple of the measure. With measure 4, _index 5, intro 1 and
                // _offset 0, it stops at 7, so the body begins on beat 8.
                while (_beatsPerMeasure != 0 && ((scheduleIndex + intro + _offset) % _beatsPerMeasure) != 0)
                {
                    scheduleIndex++;
                }
                ScheduleIndex = scheduleIndex;
            }

            // A cleared schedule (-1) or one due on the current beat starts now; otherwise Update
            // starts it later.
            if (ScheduleIndex < 0 || ScheduleIndex == _index)
            {
                Play(Scheduled);
            }
        }

        private void Play(MusicObject obj)
        {
            ClearSchedule();

            if (Playing != obj)
            {
                // Stop clears Handles, so the new handle from SetupPlayback ends up alone at
                // position 0.
                this.Stop(3.5f);
            }

            Playing = obj;
            Syncs s = SetupPlayback();
            if (_bpm != Playing.MusicProp.Bpm || _beatsPerMeasure != Playing.MusicProp.Measure)
            {
                // Set restarts the grid at the current beat's timestamp with this item's intro as
                // offset and resets _index to 0.
                Set(Playing.MusicProp.Bpm, Playing.MusicProp.Measure, TimeStamp, s.intro);
            }

            if (Playing.NextIndex < Playing.PItems.Count)
            {
                MPlayableItem next = Playing.PItems[Playing.NextIndex];
                // With _index 0, intro 2, PlayNext 8 and a following intro of 1, ScheduleIndex is
                // 9, putting the following item's body on beat 10.
                ScheduleIndex = _index + s.intro + s.next - next.IntroBeats;
            }

            Handles[0].Play(-1, TimeStamp);

            if(s.next >= 0 && Playing.NextIndex < Playing.PItems.Count)
            {
                // For the same object Schedule skips the measure search, so the ScheduleIndex
                // above stays and Update starts it.
                Schedule(Playing);
            }
        }

        private Syncs SetupPlayback(int index = -1)
        {
            // Each call creates a new runtime MPlayable named after the music object and routed to
            // the configured MX group.
            var outputProp = ScriptableObject.CreateInstance<MPlayable>();
            outputProp.name = "MUS_" + Playing.name;
            outputProp.AdvancedProp = new MAdvancedProp
            {
                Priority = 0,
                VirtualizationBehaviour = MUtil.VirtualizationBehaviour.Virtualize
            };
            outputProp.OutputGroup = MManager.Config.MX;

            Instance instance = MManager.Pool.Instances.Get();
            instance.Position = MUtil.VectorZero;
            instance.ParentObject = outputProp;

            Handles.Insert(0, new MHandle(instance));

            index = index >= 0 ? index : Playing.NextIndex;
            MPlayableItem item = Playing.PItems[index];
            Playing.NextIndex++;

            Syncs syncs = new Syncs
            {
                intro = item.IntroBeats,
                next = item.PlayNext
            };

            // Reaching the end wraps NextIndex to LoopStart; a negative LoopStart leaves it at
            // Count, which stops Play from queuing more.
            if (Playing.LoopStart >= 0 && Playing.NextIndex >= Playing.PItems.Count)
            {
                Playing.NextIndex = Playing.LoopStart;
            }

            switch (item.Type)
            {
                case MPlayableType.NONE:
                    break;

                case MPlayableType.AudioClip:

                    var voice = (item.Content as AudioClip).Trigger(MUtil.DecibelToLinear(item.Volume), 1f, false, 0f);
                    if (voice == null)
                    {
                        Debug.LogWarning("Caldavo: SetupPlayback with AudioClip: voice == null");
                        break;
                    }
                    // Fade-in spans one beat and fade-out 2.3 beats, both taken from the current
                    // tempo.
                    voice.FadeInTime = (float)BeatLength;
                    voice.FadeInCurve = MUtil.EasingCurve.easeOutQuad;
                    voice.FadeOutCurve = MUtil.EasingCurve.easeInQuad;
                    voice.FadeOutTime = (float)(BeatLength * 2.3f);

                    voice.Group = outputProp.OutputGroup;
                    voice.ParentObject = outputProp;

                    if (voice.Group != null)
                    {
                        // Adding the voice subscribes the group to the mixer; GetGroup then
                        // resolves the Unity bus through output groups.
                        voice.Group.AddVoice(voice);
                        voice.MixerGroup = voice.Group.GetGroup();
                    }

                    instance.AddVoice(voice);
                    break;

                case MPlayableType.MObject:
                    Debug.Log("Caldavo: additional testing needed for MusicObjects triggering MObjects");
                    Instance childInstance = (item.Content as MObject).Trigger2D(new MInstanceParameters(-1, -1) { Volume = MUtil.DecibelToLinear(item.Volume) });
                    // The child instance's content is merged into the instance owned by the new
                    // handle.
                    instance.MergeInstance(childInstance);
                    break;
            }

            return syncs;
        }
    }
}
