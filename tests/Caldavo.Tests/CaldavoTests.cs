/*
 * Exercises the Caldavo audio system through its public API inside a stepped engine loop. Each
 * test builds sounds, containers, mixer groups, music objects and components from generated clips,
 * plays them, and advances time with EngineLoop. It then asserts on voice state, volume, pitch,
 * pan, distance and pool counts. Helpers at the top build clips and playables and convert seconds
 * into 0.02 s engine steps. The engine and manager keep static state, so every test tears down and
 * re-initializes in its constructor and Dispose, and the assembly attribute turns off parallel
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Caldavo;
using Caldavo.Extended;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Caldavo.Tests
{
    // Each test starts a fresh engine and audio system; the engine and Caldavo keep static state.
    public class CaldavoTests : IDisposable
    {
        /// <summary>
        /// The config the live manager was initialized with; tests change its fields mid-test
        /// (FlatMaxDistance, MuteGameOnFocusLost) and the asserts show the manager reads the new
        /// values.
        /// </summary>
        readonly MConfig cfg;

        /// <summary>
        /// Quits any manager and resets the loop before initializing, so the test starts from
        /// nothing. Initialize must succeed here, and one step runs the loop once before the test
        /// body plays anything.
        /// </summary>
        public CaldavoTests()
        {
            MManager.Quit();
            EngineLoop.Reset();
            cfg = ScriptableObject.CreateInstance<MConfig>();
            Assert.True(MSetup.Initialize(cfg, new GameObject("Ear")));
            EngineLoop.Step();
        }

        /// <summary>
        /// SyncronizationTime is static and MusicOnBeatGrid points it at a lambda, so it is cleared
        /// here so later tests do not inherit it.
        /// </summary>
        public void Dispose() { MTimer.SyncronizationTime = null; MManager.Quit(); EngineLoop.Reset(); }

        /// <summary>
        /// Sample count is 44100 * sec, truncated by the cast, at 44100 Hz mono; for example, 0.2 s
        /// gives 8820 samples.
        /// </summary>
        static AudioClip Clip(float sec, string name = "c") => AudioClip.Create(name, (int)(44100 * sec), 1, 44100, false);

        /// <summary>
        /// Wraps each argument in an MPlayableItem in argument order; Sequence mode in Containers
        /// relies on that order.
        /// </summary>
        static T Playable<T>(params UnityEngine.Object[] items) where T : MPlayable
        {
            var p = ScriptableObject.CreateInstance<T>();
            foreach (var i in items) p.PItems.Add(new MPlayableItem(i));
            return p;
        }

        static MSound Sound(params UnityEngine.Object[] items) => Playable<MSound>(items);
        static MSound Loop(float sec = 1f) { var s = Sound(Clip(sec)); s.AudioProp.Looping = true; return s; }
        /// <summary>
        /// Creates AdvancedProp on first use, so repeated calls edit the same object.
        /// </summary>
        static MAdvancedProp Adv(MPlayable p) => p.AdvancedProp ?? (p.AdvancedProp = new MAdvancedProp());
        /// <summary>
        /// Rounds to whole 0.02 s steps: 1.1 s runs 55 steps and 0.3 s runs 15.
        /// </summary>
        static void Seconds(float s) => EngineLoop.Run(Mathf.RoundToInt(s / 0.02f));
        static Voice V(MHandle h) => h.GetLongestVoice();
        static float Vol(Voice v) => v.Source.Source.volume;
        static object Internal(object o, string name) => o.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void StartUpAndShutDown()
        {
            Assert.True(MManager.Instance != null && MManager.Listener != null);
            Assert.NotNull(MManager.Pool);
            Assert.Same(MRtpcManager.Instance, MManager.RtpcManager);
            Assert.NotNull(MManager.Mixer);
            // No voice has been taken yet, so every configured voice is still free.
            Assert.Equal(cfg.MaxVoiceCount, MManager.Pool.Sources.Available);
            var quiet = Sound(Clip(1));
            quiet.AudioProp.Volume = cfg.CullingVolume - 1;
            Assert.Null(quiet.Play2D()); // under the culling volume
            // A second Initialize while a manager lives returns false.
            Assert.False(MSetup.Initialize(cfg));
            // Viewport x 3 lies far outside the screen, so the distance clamps to FlatMaxDistance.
            Assert.Equal(cfg.FlatMaxDistance, MFlatPanning.ViewportToDistance(new Vector2(3, 0.5f)));
            MManager.Quit();
            // After Quit, Instance and the RTPC manager are gone, and Play2D returns null instead
            // of throwing.
            Assert.True(MManager.Instance == null);
            Assert.Null(MRtpcManager.Instance);
            Assert.Null(Sound(Clip(1)).Play2D());

            // a restart in the same engine session: the old manager steps nothing, the new config counts
            var cfg2 = ScriptableObject.CreateInstance<MConfig>();
            // Differs from the first config, so the assert below shows the new config is the one
            // in use.
            cfg2.FlatMaxDistance = 60;
            Assert.True(MSetup.Initialize(cfg2, new GameObject("Ear2")));
            Assert.Equal(60f, MFlatPanning.ViewportToDistance(new Vector2(3, 0.5f)));
            var s = Sound(Clip(2));
            Adv(s).FadeInTime = 0.5f;
            var v = V(s.Play2D());
            // Ten steps of 0.02 s is 0.2 s into a 0.5 s fade-in: 0.2 / 0.5 gives 0.4.
            EngineLoop.Run(10);
            Assert.Equal(0.4f, Vol(v), 3);
            new GameObject("Second").AddComponent<MManager>(); // refused: destroys itself, not the live manager
            // The live manager and its pool survive the refused duplicate, and playback still
            // works.
            Assert.True(MManager.Instance != null && MManager.Pool != null);
            Assert.NotNull(Sound(Clip(1)).Play2D());
        }

        [Fact]
        public void PlayAndControlHandle()
        {
            var s = Sound(Clip(1f));
            var h = s.Play2D();
            var v = V(h);
            Assert.True(h.IsPlaying());
            Assert.Equal(EntityState.Playing, v.State);
            // A 2D play uses spatial blend 0.
            Assert.Equal(0f, v.Source.SpatialBlend);
            h.SetVolume(0.5f);
            h.SetPitch(1.5f);
            // The seek takes effect after one step, so the position lands just past 0.5 s.
            h.SeekTo(0.5f);
            EngineLoop.Step();
            Assert.Equal(0.5f, Vol(v), 3);
            Assert.Equal(1.5f, v.Source.Pitch, 3);
            Assert.InRange(v.PlaybackPosition, 0.49f, 0.6f);
            h.Pause();
            Assert.Equal(EntityState.Paused, h.GetInstance().State);
            // Pausing releases the voice's source while the voice itself stays.
            Assert.Null(v.Source);
            // Time spent paused does not advance playback; Play on the handle resumes it and
            // returns the same handle.
            Seconds(1f);
            Assert.Same(h, h.Play());
            Assert.Equal(EntityState.Playing, v.State);
            // The clip resumes at about 0.5 s into its 1 s, so 0.6 s more runs it past the end.
            Seconds(0.6f);
            Assert.False(h.IsPlaying());
            Assert.Equal(EntityState.Stopped, v.State);

            var h3 = s.Play(new Vector3(0, 0, 10));
            v = V(h3);
            Assert.Equal(1f, v.Source.SpatialBlend);
            // At distance 10 the expected distance volume is 1 - 9/49, about 0.816, and the source
            // volume equals it.
            Assert.Equal(1f - 9f / 49f, v.DistanceVolume, 3);
            Assert.Equal(v.DistanceVolume, Vol(v), 3);
            h3.Stop();
            Assert.False(h3.IsPlaying());
            // Stopping h3 leaves no active source, so the first voice was also released when it
            // ended.
            Assert.Equal(0, MManager.Pool.Sources.Active);

            var starter = new GameObject("Starter").AddComponent<MAudioOnStart>();
            starter.AudioEvent = s;
            starter.Play2D = true;
            starter.VolumeAttenuation = -6;
            EngineLoop.Step();
            // The component plays on its first step; -6 dB is about 0.501 linear.
            Assert.Equal(MUtil.DecibelToLinear(-6), Vol(V(starter.Handle)), 3);

            var caster = new GameObject("Caster").AddComponent<MCaster>();
            caster.AddObject(s);
            EngineLoop.Step();
            var added = Sound(Clip(1f));
            // Adding a sound to a caster that already holds one must still let that sound play.
            caster.AddObject(added); // at run time, beside a sound it already holds
            caster.Play(added);
            Assert.True(caster.Sounds[added].Single().IsPlaying());
        }

        [Fact]
        public void Containers()
        {
            AudioClip a = Clip(1, "a"), b = Clip(1, "b"), c = Clip(1, "c");
            Func<MPlayable, string> play = p => V(p.Play2D()).Clip.name;

            var seq = Playable<MContainer>(a, b, c);
            seq.Playmode = MPlayMode.Sequence;
            // Sequence wraps around: four plays give a, b, c, a.
            Assert.Equal("abca", string.Concat(Enumerable.Range(0, 4).Select(_ => play(seq))));

            var rnd = Playable<MContainer>(a, b, c);
            rnd.DontRepeatLast = 3; // at least the item count: the pick must still end
            // With the default play mode and a repeat window equal to the item count, every run of
            // three plays yields three distinct clips.
            for (int i = 0; i < 3; i++)
                Assert.Equal(3, Enumerable.Range(0, 3).Select(_ => play(rnd)).Distinct().Count());

            var wgt = Playable<MContainer>(a, b);
            wgt.Playmode = MPlayMode.Weighted;
            wgt.PItems[0].Weight = 0;
            // An item with weight 0 is never picked.
            Assert.All(Enumerable.Range(0, 5), _ => Assert.Equal("b", play(wgt)));
            wgt.PItems[0].Weight = 1;
            wgt.DontRepeatLast = 2;
            // With two items and a repeat window of 2, two consecutive plays never give the same
            // clip.
            Assert.NotEqual(play(wgt), play(wgt));

            // Blending starts every item at once, including a nested sound, and each item's -6 dB
            // volume reaches its voice.
            var nested = Playable<MContainer>(Sound(a), b);
            nested.Playmode = MPlayMode.Blending;
            nested.PItems.ForEach(i => i.Volume = -6);
            var blended = nested.Play2D().GetInstance().Voices.Elements;
            EngineLoop.Step();
            Assert.Equal("ab", string.Concat(blended.Select(v => v.Clip.name).OrderBy(n => n)));
            Assert.All(blended, v => Assert.Equal(MUtil.DecibelToLinear(-6), Vol(v), 3));

            var self = Playable<MContainer>(a);
            self.PItems.Insert(0, new MPlayableItem(self));
            self.Playmode = MPlayMode.Blending;
            Assert.Equal("a", play(self)); // the self-reference is refused, the clip after it plays
            var other = Playable<MContainer>(self, b);
            self.PItems.Add(new MPlayableItem(other)); // a cycle through another container
            // Queries that walk the container tree still finish despite the cycle self → other →
            // self; other's length comes from the 1 s clip b.
            Assert.False(self.IsLooping);
            Assert.Equal(1f, other.Length);

            var randomVolume = Sound(a);
            randomVolume.AudioProp.Volume = -6;
            // With ParentOverride and RandomizeVolume on, a range of 3 above -6 dB keeps the
            // volume between -6 and -3 dB.
            randomVolume.AudioProp.ParentOverride = randomVolume.AudioProp.RandomizeVolume = true;
            randomVolume.AudioProp.RandomVolumeRange = 3;
            Assert.InRange(Vol(V(randomVolume.Play2D())), MUtil.DecibelToLinear(-6), MUtil.DecibelToLinear(-3));

            var never = Sound(a);
            never.Probability = 0;
            // Probability 0 never plays and returns no handle.
            Assert.Null(never.Play2D());

            var cool = Sound(a);
            Adv(cool).Cooldown = 1f;
            Assert.NotNull(cool.Play2D());
            // Inside the 1 s cooldown a second play is refused; after 1.1 s (55 steps) it plays
            // again.
            Assert.Null(cool.Play2D());
            Seconds(1.1f);
            Assert.NotNull(cool.Play2D());
        }

        [Fact]
        public void FadesActionsAndDelays()
        {
            var inner = Sound(Clip(2f));
            Adv(inner).FadeInTime = 0.5f;
            Adv(inner).FadeInCurve = MUtil.EasingCurve.easeInQuad;
            var s = Playable<MContainer>(inner);
            Adv(s).FadeInTime = 1f; // the inner level sets both time and curve
            var v = V(s.Play2D());
            // The fade starts from silence.
            Assert.Equal(0f, Vol(v));
            Seconds(0.2f);
            Assert.Equal(0.16f, Vol(v), 3); // easeInQuad 0.4^2, linear would give 0.4
            Seconds(0.4f);
            // By 0.6 s the inner 0.5 s fade is done, so the volume is 1.
            Assert.Equal(1f, Vol(v));
            // The source is kept before Stop because the voice reports Stopped at once while the
            // source keeps sounding through the fade.
            var src = v.Source;
            Assert.True(s.Stop(MUtil.StopMode.all, 0.5f, MUtil.EasingCurve.easeInQuad));
            Assert.Equal(EntityState.Stopped, v.State);
            Seconds(0.2f);
            Assert.InRange(src.Source.volume, 0.75f, 0.9f); // easeInQuad: 1 - 0.4^2, linear would give 0.6
            Seconds(0.4f);
            // After 0.6 s the 0.5 s fade-out has finished and the source no longer plays.
            Assert.False(src.IsPlaying);

            AudioClip lead = Clip(0.2f, "lead"), main = Clip(0.2f, "main"), follow = Clip(0.2f, "follow");
            var m = Sound(main);
            // Lead and follow are actions around main; each clip is 0.2 s, so the timeline runs
            // lead 0–0.2, main 0.2–0.4 and follow 0.4–0.6.
            m.SetActions(new MPlayableItem(Sound(lead)), new MPlayableItem(Sound(follow)));
            var h = m.Play2D();
            Func<string> playing = () => string.Join(",", h.GetInstance().Voices.Elements.Where(x => x.State == EntityState.Playing).Select(x => x.Clip.name));
            Assert.Equal("lead", playing());
            Seconds(0.3f);
            Assert.Equal("main", playing());
            Seconds(0.2f);
            Assert.Equal("follow", playing());
            Seconds(0.3f);
            // By 0.8 s all three have ended.
            Assert.False(h.IsPlaying());

            var d = Sound(Clip(2f));
            d.PlaybackDelay = 0.1f;
            var hd = d.Play2D(delayTime: 0.2f);
            // A delayed play still returns a handle at once.
            Assert.NotNull(hd);
            Seconds(0.2f);
            // Not yet playing at 0.2 s but playing at 0.4 s, which is consistent with the 0.1 s
            // property delay and the 0.2 s call delay adding up to 0.3 s.
            Assert.False(hd.IsPlaying());
            Seconds(0.2f);
            Assert.True(hd.IsPlaying());
        }

        [Fact]
        public void LimitsAndMixerGroups()
        {
            var capped = Sound(Clip(1));
            Adv(capped).MaxVoices = 2;
            Adv(capped).VoiceLimitBehaviour = MUtil.VoiceLimitBehaviour.IgnoreNew;
            Assert.NotNull(capped.Play2D());
            Assert.NotNull(capped.Play2D());
            // With IgnoreNew, the third play over a limit of 2 is refused and returns null.
            Assert.Null(capped.Play2D());

            var one = Loop();
            Adv(one).MaxInstances = 1;
            Adv(one).VirtualizationBehaviour = MUtil.VirtualizationBehaviour.Virtualize;
            var h1 = one.Play2D();
            var h2 = one.Play2D();
            // With Virtualize, the second instance over MaxInstances 1 is held as Limited instead
            // of refused.
            Assert.Equal(EntityState.Limited, h2.GetInstance().State);
            h1.Stop();
            EngineLoop.Step();
            // One step after the first instance stops, the held instance takes its place and
            // plays.
            Assert.Equal(EntityState.Playing, h2.GetInstance().State);
            h2.Stop();

            var master = ScriptableObject.CreateInstance<MMixerGroup>();
            var sfx = ScriptableObject.CreateInstance<MMixerGroup>();
            sfx.OutputGroup = master;
            master.RuntimeVolume = 0.5f;
            sfx.RuntimeVolume = 0.5f;
            var inSfx = Loop();
            inSfx.OutputGroup = sfx;
            var vs = V(inSfx.Play2D());
            // Group volumes multiply along the output chain: sfx 0.5 times master 0.5 gives 0.25.
            Assert.Equal(0.25f, Vol(vs), 3);
            master.Mute = true;
            EngineLoop.Step();
            // Muting the parent group mutes a voice routed through its child.
            Assert.Equal(EntityState.Mute, vs.State);
            master.Mute = false;
            cfg.MuteGameOnFocusLost = true;
            // SendMessage calls the manager's focus handler by name, with focus lost.
            MManager.Instance.SendMessage("OnApplicationFocus", false);
            EngineLoop.Step();
            Assert.Equal(EntityState.Mute, vs.State);
            MManager.Instance.SendMessage("OnApplicationFocus", true);
            Seconds(0.1f);
            // After focus returns and 0.1 s passes, the voice plays again at its full 0.25.
            Assert.Equal(EntityState.Playing, vs.State);
            Assert.Equal(0.25f, Vol(vs), 3);

            // the master's voice limit with voices in a child group
            master.MaxVoices = 1;
            // Counts warnings logged while the master limit is exceeded; none are expected.
            int warnings = 0;
            Application.LogCallback onLog = (text, trace, type) => warnings += type == LogType.Warning ? 1 : 0;
            Application.logMessageReceived += onLog;
            var inMaster = Loop();
            inMaster.OutputGroup = master;
            Adv(inMaster).VirtualizationBehaviour = MUtil.VirtualizationBehaviour.Virtualize;
            var va = V(inMaster.Play2D());
            EngineLoop.Step();
            var hb = inMaster.Play2D();
            var vb = V(hb);
            EngineLoop.Step();
            // The newer direct voice wins the master's single slot, the older one is held as
            // Limited, and the voice in the child group sfx keeps playing.
            Assert.Equal(EntityState.Limited, va.State);
            Assert.Equal(EntityState.Playing, vb.State);
            Assert.Equal(EntityState.Playing, vs.State);
            Application.logMessageReceived -= onLog;
            Assert.Equal(0, warnings);
            hb.Stop();
            EngineLoop.Step();
            // Stopping the newer voice lets the held one play again.
            Assert.Equal(EntityState.Playing, va.State);
            // StopOldestVoice reports success and stops the remaining master voice.
            Assert.True(master.StopOldestVoice());
            Assert.Equal(EntityState.Stopped, va.State);
        }

        [Fact]
        public void RtpcModulation()
        {
            MRtpcManager.SetRtpc("speed", 2f);
            // SetRtpc clamps its value: 2 reads back as 1. An unknown name reads 0.
            Assert.Equal(1f, MRtpcManager.GetRtpc("speed"));
            Assert.Equal(0f, MRtpcManager.GetRtpc("unknown"));
            MRtpcManager.SetRtpc("speed", 0f);
            var s = Sound(Clip(2));
            s.RtpcProp = new MRtpcProp();
            // Each modulation adds a linear two-key curve, v0 at input 0 and v1 at input 1, driven
            // by the "speed" RTPC or by the instance input.
            Func<MRtpcManager.Parameters, MRtpcManager.Targets, float, float, MModulationItem> mod = (i, o, v0, v1) =>
            {
                var m = new MModulationItem { Input = i, Output = o, TriggerOnly = false, RtpcName = "speed" };
                m.Curve = new AnimationCurve(new Keyframe(0, v0), new Keyframe(1, v1));
                s.RtpcProp.Items.Add(m);
                return m;
            };
            mod(MRtpcManager.Parameters.RTPC, MRtpcManager.Targets.volume, 0, -20);
            mod(MRtpcManager.Parameters.RTPC, MRtpcManager.Targets.pitch, 0, 24);
            mod(MRtpcManager.Parameters.Instance, MRtpcManager.Targets.lpf, 22000, 1000);
            mod(MRtpcManager.Parameters.Instance, MRtpcManager.Targets.hpf, 10, 500);
            var h = s.Play2D();
            var v = V(h);
            // Speed 0 puts the volume curve at 0 dB, which is linear 1.
            Assert.Equal(1f, Vol(v), 3);
            MRtpcManager.SetRtpc("speed", 0.5f);
            h.SetInputParameter(1f);
            EngineLoop.Step();
            // Speed 0.5 gives -10 dB volume and 12 on the pitch curve, which the assert shows as
            // pitch 2. Instance input 1 moves the low-pass filter to 1000 Hz and the high-pass
            // filter to 500 Hz.
            Assert.Equal(MUtil.DecibelToLinear(-10), Vol(v), 3);
            Assert.Equal(2f, v.Source.Pitch, 3);
            Assert.Equal(1000f, v.Source.Lpf.cutoffFrequency, 1);
            Assert.Equal(500f, v.Source.Hpf.cutoffFrequency, 1);
        }

        [Fact]
        public void SourceSettingsReachTheSource() // Voice.SetSourceProperty and SetSourceProperties
        {
            var s = Sound(Clip(1));
            Adv(s).BypassListenerFx = true;
            Adv(s).Lpf = true;
            Adv(s).LpfFrequency = 5000;
            Adv(s).LpfQ = 2;
            Adv(s).Hpf = true;
            Adv(s).HpfFrequency = 200;
            Adv(s).HpfQ = 3;
            Adv(s).PlayOffsetTime = 0.5f;
            var v = V(s.Play2D());
            // PlayOffsetTime starts the source 0.5 s into the clip.
            Assert.Equal(0.5f, v.Source.PlaybackPosition, 3);
            Assert.True(v.Source.Source.bypassListenerEffects);
            Assert.False(v.Source.Source.ignoreListenerVolume);
            Assert.Equal(5000f, v.Source.LpfFreq);
            Assert.Equal(2f, v.Source.LpfQ);
            Assert.Equal(200f, v.Source.HpfFreq);
            Assert.Equal(3f, v.Source.HpfQ);

            var reversed = Sound(Clip(1));
            Adv(reversed).Reverse = true;
            var rv = V(reversed.Play2D());
            Assert.Equal(EntityState.Playing, rv.State);
            // Reverse playback is carried by a pitch of -1.
            Assert.Equal(-1f, rv.Source.Pitch, 3);

            V(Sound(Clip(1)).Play2D()).Stop(); // one voice back in the pool
            Adv(s).PlayOffsetTime = 2f; // past the non-looping clip's end: refused
            // A refused play must not take a voice from the pool.
            int available = MManager.Pool.Voices.AvailableCount;
            Assert.Null(s.Play2D());
            Assert.Equal(available, MManager.Pool.Voices.AvailableCount);
        }

        [Fact]
        public void MusicOnBeatGrid()
        {
            // Reuses the schedule's existing instance or creates one.
            var sched = MusicSchedule.Instance ?? new MusicSchedule();
            var mo = ScriptableObject.CreateInstance<MusicObject>();
            // At 120 bpm a beat lasts 0.5 s; PlayNext 4 moves to the next item after four beats,
            // which is 2 s.
            mo.MusicProp = new MMusicProp { Bpm = 120, Measure = 4 };
            mo.PItems.Add(new MPlayableItem(Clip(4, "one")) { PlayNext = 4 });
            mo.PItems.Add(new MPlayableItem(Clip(4, "two")) { PlayNext = 4 });
            // The first item is expected to be scheduled 0.1 s after the current DSP time.
            double start = AudioSettings.dspTime + 0.1;
            mo.Play();
            Assert.Same(mo, sched.Playing);
            Assert.Equal(0.5, sched.BeatLength);
            Assert.Equal(start, sched.TimeStamp, 3);
            Assert.Equal(4, sched.ScheduleIndex);
            // Steps until beat 4 is reached, with at most 120 steps (2.4 s) as a bound.
            for (int i = 0; i < 120 && sched.Index < 4; i++) { EngineLoop.Step(); sched.Update(); }
            Assert.Equal(4, sched.Index);
            Assert.True(sched.IsDownbeat);
            // Beat 4 falls on a downbeat of the 4-beat measure, at start + 4 × 0.5 s; the schedule
            // then points at beat 8.
            Assert.Equal(start + 2.0, sched.TimeStamp, 3);
            Assert.Equal(2, sched.Handles.Count);
            Assert.Equal("two", V(sched.Handles[0]).Clip.name);
            Assert.Equal(8, sched.ScheduleIndex);
            sched.Stop(0.5f);
            // Stop clears every held handle.
            Assert.Empty(sched.Handles);

            Func<int, int, MusicObject> music = (bpm, items) =>
            {
                var m = ScriptableObject.CreateInstance<MusicObject>();
                m.MusicProp = new MMusicProp { Bpm = bpm, Measure = 4 };
                for (int i = 0; i < items; i++) m.PItems.Add(new MPlayableItem(Clip(1)) { PlayNext = 4 });
                return m;
            };
            var once = music(120, 1);
            // With LoopStart -1, the single item plays once and only one handle exists.
            once.LoopStart = -1; // no loop: its last item plays and nothing follows
            once.Play();
            Assert.Same(once, sched.Playing);
            Assert.Single(sched.Handles);
            // Objects with bpm 0 still play, and each new Play replaces the object the schedule
            // holds.
            var free = music(0, 2); // no tempo, then another without one
            free.Play();
            var next = music(0, 1);
            next.Play();
            Assert.Same(next, sched.Playing);
            sched.Stop(0f);

            var s = Sound(Clip(2));
            MTimer.SyncronizationTime = () => 2.5f;
            var h = s.PlaySynced(null, null);
            EngineLoop.Step();
            // The sync clock reads 2.5 s and the clip is 2 s long, so playback starts near 2.5 - 2
            // = 0.5 s.
            Assert.InRange(V(h).PlaybackPosition, 0.49f, 0.6f);
        }

        [Fact]
        public void DistancePanningAndQuadAmbience()
        {
            var rolloffs = new[] { MAttenuation.Rolloff.Linear, MAttenuation.Rolloff.Logarithmic, MAttenuation.Rolloff.Custom };
            // Values at distances 6 and 10 with MaxDistance 11. Linear matches 1 - (d - 1) / 10,
            // giving 0.5 and 0.1. Logarithmic uses the same fraction times π/2 inside the sine.
            // The flat custom curve gives 0.25 everywhere.
            var at6 = new[] { 0.5f, 1f - Mathf.Sin(Mathf.PI / 4), 0.25f };
            var at10 = new[] { 0.1f, 1f - Mathf.Sin(0.45f * Mathf.PI), 0.25f };
            for (int i = 0; i < 3; i++)
            {
                var s = Sound(Clip(1));
                s.SpatialProp.MaxDistance = 11;
                s.SpatialProp.RollOff = rolloffs[i];
                s.SpatialProp.CustomRollOff = new AnimationCurve(new Keyframe(0, 0.25f), new Keyframe(1, 0.25f));
                var h = s.Play(new Vector3(6, 0, 0));
                Assert.Equal(at6[i], V(h).DistanceVolume, 3);
                // A new distance takes effect after one step.
                h.SetDistance(10);
                EngineLoop.Step();
                Assert.Equal(at10[i], V(h).DistanceVolume, 3);
            }

            var pan = V(Sound(Clip(1)).Play2D(panning: -0.5f));
            var hp = Sound(Clip(1)).Play2D();
            hp.SetPanning(0.75f);
            EngineLoop.Step();
            // Pan can be set by the Play2D argument or later through the handle.
            Assert.Equal(-0.5f, pan.Source.Pan, 3);
            Assert.Equal(0.75f, V(hp).Source.Pan, 3);

            cfg.FlatMaxDistance = 40;
            // The viewport center maps to distance 0, and points far outside clamp to
            // FlatMaxDistance.
            Assert.Equal(0f, MFlatPanning.ViewportToDistance(new Vector2(0.5f, 0.5f)));
            Assert.Equal(cfg.FlatMaxDistance, MFlatPanning.ViewportToDistance(new Vector2(1.5f, 0.5f)), 3);
            Assert.Equal(40f * 0.58f / 0.6f, MFlatPanning.ViewportToDistance(new Vector2(1.19f, 0.5f)), 3); // past the inner margin, not a corner
            Assert.Equal(cfg.FlatMaxDistance, MFlatPanning.ViewportToDistance(new Vector2(1.5f, 1.5f)), 3);
            // 0.75 maps to 0.5, as (0.75 - 0.5) * 2 would.
            Assert.Equal(0.5f, MFlatPanning.ViewportToPan(0.75f), 3);
            // PlayFlat needs a camera tagged MainCamera.
            var camGo = new GameObject("Cam") { tag = "MainCamera" };
            camGo.AddComponent<Camera>();
            var target = new GameObject("Target").transform;
            target.position = new Vector3(0, 0, 10);
            var hf = Sound(Clip(1)).PlayFlat(target);
            EngineLoop.Step();
            // A target straight ahead gives distance 0. Moving it far right gives the maximum
            // distance and full right pan.
            Assert.Equal(0d, V(hf).Distance);
            target.position = new Vector3(100, 0, 10);
            EngineLoop.Step();
            Assert.Equal(cfg.FlatMaxDistance, V(hf).Distance, 3);
            Assert.Equal(1f, V(hf).Source.Pan, 3);

            var quad = ScriptableObject.CreateInstance<MQuadAmbience>();
            quad.FL = new MPlayableItem(Clip(2, "FL")); quad.FR = new MPlayableItem(Clip(2, "FR"));
            quad.RL = new MPlayableItem(Clip(2, "RL")); quad.RR = new MPlayableItem(Clip(2, "RR"));
            // Moves the listener so the corner positions below are measured from it.
            MManager.Listener.transform.position = new Vector3(3, 0, 0);
            var hq = quad.Play(Vector3.zero);
            Seconds(0.1f);
            var voices = hq.GetInstance().Voices.Elements;
            Assert.Equal(4, voices.Count);
            foreach (var v in voices)
            {
                Assert.Equal(0.5f, v.FadeInTime);
                // The clip names give the corner: the first letter is F or R for z, the second is
                // L or R for x, each at ±10 from the listener.
                var corner = new Vector3(v.Clip.name[1] == 'L' ? -10 : 10, 0, v.Clip.name[0] == 'F' ? 10 : -10); // x right, z forward
                Assert.Equal(new Vector3(3, 0, 0) + corner, v.Source.transform.position);
            }
        }

        [Fact]
        public void OcclusionReverbAndCollisions()
        {
            // Occlusion is on for every layer. The wall at z 5 lies between the origin and sources
            // at z 10, but not those at z -10.
            MManager.Listener.OcclusionEnabled = true;
            MManager.Listener.OcclusionLayer = ~0;
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(20, 20, 1);
            wall.transform.position = new Vector3(0, 0, 5);
            Func<float, float, MOcclusion> occluded = (z, affect) =>
            {
                var s = Sound(Clip(3));
                Adv(s).Occlusion = true;
                Adv(s).AffectVolume = affect;
                return V(s.Play(new Vector3(0, 0, z))).Source.GetComponent<MOcclusion>();
            };
            MOcclusion full = occluded(10, 1f), half = occluded(10, 0.5f), open = occluded(-10, 1f);
            Seconds(1f);
            Func<MOcclusion, string, float> read = (o, name) => (float)Internal(o, name);
            Assert.True(read(full, "OccLvl") > 0.5f);
            // Volume follows 1 - AffectVolume × occlusion level: full loss at 1, half at 0.5.
            Assert.Equal(1f - read(full, "OccLvl"), read(full, "Vol"), 3);
            Assert.Equal(1f - 0.5f * read(half, "OccLvl"), read(half, "Vol"), 3);
            Assert.True(read(open, "OccLvl") < 0.1f && read(open, "Vol") > 0.9f);

            var reverb = MManager.Listener.GetComponent<AudioReverbFilter>();
            // The listener's reverb filter stays off until a trigger is entered.
            Assert.False(reverb.enabled);
            var zone = new GameObject("Zone").AddComponent<AudioReverbZone>();
            zone.room = -1000; zone.decayTime = 3f;
            var preset = new MReverbPreset();
            // The preset copies the zone's values, and entering the trigger applies them to the
            // listener filter.
            preset.Set(zone);
            var trigger = new GameObject("Trigger").AddComponent<BoxCollider>();
            trigger.gameObject.AddComponent<MReverbTrigger>().Preset = preset;
            var body = new GameObject("Body").AddComponent<MReverbOnCollision>();
            body.SendMessage("OnTriggerEnter", trigger);
            Assert.True(reverb.enabled);
            Assert.Equal(-1000f, reverb.room);
            trigger.GetComponent<MReverbTrigger>().Preset = new MReverbPreset { room = 0, decayTime = 1f };
            body.SendMessage("OnTriggerEnter", trigger);
            Seconds(1f);
            // The second preset blends in over time: about halfway from -1000 to 0 after 1 s, and
            // fully there after 2.2 s.
            Assert.InRange(reverb.room, -600f, -400f);
            Seconds(1.2f);
            Assert.Equal(0f, reverb.room);

            var hit = new GameObject("Crate").AddComponent<MCollisionSound>();
            hit.AudioEvent = Sound(Clip(1));
            int before = MManager.Pool.Instances.Active.Count;
            hit.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0, 0, 3) });
            // A relative velocity of 3 plays nothing. Two hits at 15 in the same frame add only
            // one instance.
            Assert.Equal(before, MManager.Pool.Instances.Active.Count);
            hit.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0, 0, 15) });
            hit.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0, 0, 15) });
            Assert.Equal(before + 1, MManager.Pool.Instances.Active.Count);
        }

        [Fact]
        public void CsvExportAndIndex()
        {
            // A unique folder that does not exist yet. The trailing slash lets a file name be
            // appended directly.
            var dir = Path.Combine(Path.GetTempPath(), "caldavo-" + Guid.NewGuid().ToString("N")) + "/";
            var csv = new MCsvData();
            csv.WriteLine(new[] { "sep=;" });
            csv.WriteLine(new[] { "GUID", "Name", "Volume" });
            csv.WriteLine(new[] { "1", "Boom", "-3" });
            // The separator hint counts as a line of its own.
            Assert.Equal(3, csv.LineCount);
            csv.Export("voices");
            // Exporting with only a name leaves the temp folder uncreated.
            Assert.False(Directory.Exists(dir));
            var saved = Directory.GetFiles(Application.persistentDataPath, "voices_*.csv"); // the filename alone saves there
            Assert.NotEmpty(saved);
            Array.ForEach(saved, File.Delete);
            csv.Export("voices", dir); // makes the folder
            // Export with a folder creates the folder and writes exactly one matching file there.
            var file = Directory.GetFiles(dir, "voices_*.csv").Single();
            var index = new CsvIndex(MFileIO.ImportStringData(file));
            // The separator hint is not taken as the header: the header is the first real row.
            Assert.Equal(new[] { "GUID", "Name", "Volume" }, index.Header);
            Assert.Equal(new[] { "1", "Boom", "-3" }, index.Lines[0]);
            // A comma-separated text with CRLF parses too, and the space before "Hit" is trimmed.
            Assert.Equal(new[] { "2", "Hit" }, new CsvIndex("GUID,Name\r\n2, Hit").Lines[0]);
            // A missing file imports as null instead of throwing.
            Assert.Null(MFileIO.ImportStringData(dir + "missing.csv"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void HarmlessMistakesAreRefused()
        {
            MSound none = null;
            // Called on null references, these return null or false without throwing.
            Assert.Null(none.Play2D());
            Assert.False(none.Stop());
            MHandle h = null;
            h.Stop();
            Assert.False(h.IsPlaying());
            Assert.Null(ScriptableObject.CreateInstance<MMixerGroup>().Play2D()); // not a playable
            Assert.Null(Sound().Play2D()); // empty playlist
            // None of the refused calls left an active instance in the pool.
            Assert.Empty(MManager.Pool.Instances.Active);
        }
    }
}
