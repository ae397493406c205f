/*
 * Sets volumes on Caldavo mixer groups and drives menu, matchmaking and battle music plus a
 * turn-timer warning layer. Volume setters clamp to 0..1 and push the result to the groups. Music
 * volume is the user volume, limited by a cap and multiplied by a fade factor that Update eases
 * over time, and the stinger group follows the louder of music and scaled sfx. PlayMenu,
 * SetMatchmaking and PlayBattle switch MusicMode, stopping the schedule before starting a new
 * piece, and battle starts with an intro coroutine that then plays the requested battle mode.
 * UpdateTimerWarning is polled with the turn's remaining time and starts or cancels a coroutine
 * that adds a tension layer and tones.
 */
using System;
using System.Collections;
using Caldavo;
using UnityEngine;

using BrisaTec.Util;

public class MusicController : MonoBehaviour
{
    [Header("Mixer Groups")]
    public MMixerGroup masterGroup;
    public MMixerGroup sfxGroup;
    public MMixerGroup musicGroup;
    public MMixerGroup stingerGroup;
    public MMixerGroup cinematicGroup;
    public MMixerGroup ambientGroup;

    /// <summary>
    /// Sets the lowest stinger volume as a share of sfx volume: music 0.2, sfx 0.8 and ratio 0.5
    /// give a stinger volume of 0.4.
    /// </summary>
    public float MusicStingerSfxRatio = 0.5f;

    /// <summary>
    /// The user values are kept here because the music and ambient group volumes also carry the
    /// fade factor and focus mute.
    /// </summary>
    float musicVolume = 1f;
    float musicVolumeCap = 1f;
    float ambientVolume = 1f;

    bool applicationFocusMute;

    ////////////////////////////////////////////////////////////////
    // PUBLIC
    ////////////////////////////////////////////////////////////////

    // Mixer Group Volume

    public float MasterVolume
    {
        get { return masterGroup.RuntimeVolume; }
        set { masterGroup.RuntimeVolume = Mathf.Clamp01(value); }
    }

    public float SfxVolume
    {
        get { return sfxGroup.RuntimeVolume; }
        set
        {
            sfxGroup.RuntimeVolume = Mathf.Clamp01(value);
            updateStingerVolume();
        }
    }

    public float MusicVolume
    {
        get { return musicVolume; }
        set
        {
            musicVolume = Mathf.Clamp01(value);
            updateMusicVolume();
        }
    }

    public float MusicVolumeCap
    {
        get { return musicVolumeCap; }
        set
        {
            musicVolumeCap = Mathf.Clamp01(value);
            updateMusicVolume();
        }
    }

    void updateMusicVolume()
    {
        // Volume 0.9 with cap 0.6 and fade factor 0.75 gives 0.6 × 0.75 = 0.45; focus mute then
        // overrides this with 0.
        musicGroup.RuntimeVolume = Mathf.Clamp(MusicVolume, 0f, MusicVolumeCap) * musicFadeFactor;
        if (ApplicationFocusMute)
        {
            musicGroup.RuntimeVolume = 0f;
        }
        updateStingerVolume();
    }

    void updateStingerVolume()
    {
        // Reads the group value after muting, so muted music still leaves stingers at sfx × ratio.
        stingerGroup.RuntimeVolume = Mathf.Max(musicGroup.RuntimeVolume, sfxGroup.RuntimeVolume * MusicStingerSfxRatio);
    }

    public float CinematicVolume
    {
        get { return cinematicGroup.RuntimeVolume; }
        set { cinematicGroup.RuntimeVolume = Mathf.Clamp01(value); }
    }

    public float AmbientVolume
    {
        get { return ambientVolume; }
        set
        {
            ambientVolume = Mathf.Clamp01(value);
            updateAmbientVolume();
        }
    }

    void updateAmbientVolume()
    {
        ambientGroup.RuntimeVolume =  ApplicationFocusMute ? 0f : ambientVolume;
    }

    public bool ApplicationFocusMute
    {
        get { return applicationFocusMute; }
        set
        {
            // Skips the group updates when the value is unchanged.
            if (applicationFocusMute != value)
            {
                applicationFocusMute = value;
                updateMusicVolume();
                updateAmbientVolume();
            }
        }
    }

    // Music playback

    public enum BattleModeT
    {
        None,
        Friendly,
        Enemy,
        Win,
        Lose,
    }

    public enum MusicModeT
    {
        NONE,
        Menu,
        Battle,
        Matchmaking,
    }

    public BattleModeT BattleMode
    {
        get;
        private set;
    }

    public MusicModeT MusicMode
    {
        get;
        private set;
    }

    ////////////////////////////////////////////////////////////////
    // INTERNAL DATA
    ////////////////////////////////////////////////////////////////

    [Header("Music")]
    public MusicObject menu;
    public MusicObject intro;
    public MusicObject friendly;
    public MusicObject enemy;
    public MusicObject win;
    public MusicObject lose;
    public MusicObject matchmaking;

    [Header("Turn Timer Warning")]
    public MSound timerWarningTension;

    [Tooltip("When to start fading in the tension layer, e.g. 20 means 20 seconds before the timer expires.")]
    public float TimerWarningTensionStartTime = 15.5f;

    [Tooltip("Let the timer warning finish playing out if it's cancelled this close to expiration.")]
    public float TimerWarningExpirationWindow = 0.5f;

    [Tooltip("Time period to fade in the tension layer.")]
    public float TimerWarningTensionFadeInTime = 5f;

    [Tooltip("Time period to fade out the tension layer.")]
    public float TimerWarningTensionFadeOutTime = 0.5f;

    [Tooltip("The amount to fade the music during the turn timer (1 = no fade, 0 = full fade).")]
    public float TimerWarningMusicFadeFactor = 0.75f;

    [Tooltip("Warning tones with start times, e.g. 20 means 20 seconds before the timer expires.")]
    public TimerWarningTone[] TimerWarningTones;

    [Serializable]
    public struct TimerWarningTone
    {
        public MSound Sound;
        public float StartTime;
    }

    [Space]
    public MSound MatchFoundStinger;
    public float MatchFoundDelay = 3.5f;

    [Header("Test Playback")]
    public BattleModeT TestBattleMode;
    public MusicModeT TestMusicMode;

    /// <summary>
    /// Sets the start state, creates the schedule, computes the warning window, and passes each
    /// volume back through its setter so the values are clamped and pushed to the groups and the
    /// stinger volume is computed.
    /// </summary>
    private void Awake()
    {
        MusicMode = MusicModeT.NONE;
        BattleMode = BattleModeT.Friendly;

        musicSchedule = new MusicSchedule();

        updateTimerWarningTotalTime();

        MasterVolume = MasterVolume;
        SfxVolume = SfxVolume;
        MusicVolume = MusicVolume;
        MusicVolumeCap = MusicVolumeCap;
        CinematicVolume = CinematicVolume;
    }

    MusicSchedule musicSchedule;
    Coroutine battleIntroCoroutine;
    bool isMatchmaking;

    /// <summary>
    /// Length of the warning window in seconds: the larger of the tension start time and every
    /// tone's start time, plus one.
    /// </summary>
    float timerWarningTotalTime;
    /// <summary>
    /// Multiplies the music volume. It is 1 normally, eased toward TimerWarningMusicFadeFactor
    /// during a warning and back to 1 after it.
    /// </summary>
    float musicFadeFactor = 1f;
    /// <summary>
    /// DSP time at which the warning window would have started. Zero means no warning is playing.
    /// </summary>
    double timerWarningStartDspTimeStamp;
    Coroutine playTimerWarningCoroutine;
    /// <summary>
    /// Remaining duration and remaining change of the current fade, used up by Update.
    /// </summary>
    double musicFadeTimeRemaining;
    double musicFadeDeltaRemaining;

    private void Update()
    {
        musicSchedule.Update();

        TestBattleMode = BattleMode;
        TestMusicMode = MusicMode;

        // Linear fade: each frame takes the share of the remaining change that equals its share of
        // the remaining time. For a change of -0.25 over 5 s, a 0.1 s frame applies -0.005 and
        // leaves -0.245 over 4.9 s. Min caps the last frame so the target is reached exactly, and
        // unscaled time keeps the fade running when timeScale changes.
        if (musicFadeTimeRemaining > 0)
        {
            double musicFadeTime = Math.Min(Time.unscaledDeltaTime, musicFadeTimeRemaining);
            double musicFadeDelta = musicFadeDeltaRemaining * (musicFadeTime / musicFadeTimeRemaining);
            musicFadeTimeRemaining -= musicFadeTime;
            musicFadeDeltaRemaining -= musicFadeDelta;
            musicFadeFactor = (float)(musicFadeFactor + musicFadeDelta);
            updateMusicVolume();
        }
    }

    /// <summary>
    /// Resets the mode to NONE so the next menu or battle call starts fresh. It also cancels the
    /// intro and any timer warning, which starts easing the music fade back to 1.
    /// </summary>
    public void Stop(float fadeTime = -1f)
    {
        musicSchedule.Stop(fadeTime);
        MusicMode = MusicModeT.NONE;

        isMatchmaking = false;

        MonoBehaviourUtil.SafeStopCoroutine(this, ref battleIntroCoroutine);
        stopTimerWarning();
    }

    public void PlayMenu()
    {
        updateMenuMusic();
    }

    public void SetMatchmaking(bool isMatchmaking)
    {
        this.isMatchmaking = isMatchmaking;
        updateMenuMusic();
    }

    /// <summary>
    /// The stinger is delayed until the schedule's TimeStamp. The returned wait adds
    /// MatchFoundDelay, so a stamp 0.3 s ahead returns 3.8 s.
    /// </summary>
    public float PlayMatchFound()
    {
        float delay = (float)(musicSchedule.TimeStamp - MTimer.DspTime);
        MatchFoundStinger?.Play2D(0f, -1f, 1f, delay);
        return delay + MatchFoundDelay;
    }

    /// <summary>
    /// A repeated call in the same mode returns early, so the current piece is not restarted.
    /// </summary>
    public void updateMenuMusic() {

        if(isMatchmaking)
        {
            if (MusicMode == MusicModeT.Matchmaking) return;

            // Stop clears isMatchmaking, so it is set again here.
            Stop(1f);
            isMatchmaking = true;
            MusicMode = MusicModeT.Matchmaking;
            matchmaking?.Play(MusicIndex.Intro);
            return;
        }

        // Going back from matchmaking to the menu starts the menu at its Loop and skips the Intro,
        // which plays only when the menu is entered from another mode.
        if (MusicMode == MusicModeT.Matchmaking)
        {
            Stop(1f);
            MusicMode = MusicModeT.Menu;
            menu?.Play(MusicIndex.Loop);
            return;
        }

        if (MusicMode == MusicModeT.Menu) return;

        Stop(1f);
        MusicMode = MusicModeT.Menu;
        menu?.Play(MusicIndex.Intro);
    }

    public void PlayBattle( BattleModeT bMode )
    {
        isMatchmaking = false;

        // If the game ends during the intro, the intro is cancelled and the state is set to Battle
        // with mode None, so the switch below sees a change and plays win or lose at once.
        if(battleIntroCoroutine != null)
        {
            if (bMode == BattleModeT.Win || bMode == BattleModeT.Lose)
            {
                // Get out of intro state if the game ended before
                // we could move to the in-combat state.
                MonoBehaviourUtil.SafeStopCoroutine(this, ref battleIntroCoroutine);
                MusicMode = MusicModeT.Battle;
                BattleMode = BattleModeT.None;
            }
        }

        // Entering battle from another mode only records the requested mode. The intro coroutine
        // plays it later.
        if(MusicMode != MusicModeT.Battle)
        {
            Stop(1f);
            MusicMode = MusicModeT.Battle;
            BattleMode = bMode;
            battleIntroCoroutine = StartCoroutine(playBattleIntroEnumerator());
        }
        else if (battleIntroCoroutine != null)
        {
            BattleMode = bMode;
        } 
        else if (BattleMode != bMode)
        {
            BattleMode = bMode;
            switch (BattleMode)
            {
                case BattleModeT.Friendly:
                    friendly?.Play(MusicIndex.Loop);
                    break;
                case BattleModeT.Enemy:
                    enemy?.Play(MusicIndex.Loop);
                    break;
                case BattleModeT.Win:
                    win?.Play(MusicIndex.Intro);
                    break;
                case BattleModeT.Lose:
                    lose?.Play(MusicIndex.Intro);
                    break;
            }
        }
    }

    IEnumerator playBattleIntroEnumerator()
    {
        intro?.Play(MusicIndex.Intro);

        // Needs intro to have at least two PItems. For example, 4 + 8 + 4 + 8 - 4 + 1 = 21 beats
        // at a beat length of 0.5 s gives a 10.5 s wait.
        float introWaitBeats = (intro.PItems[0].IntroBeats
                                + intro.PItems[0].PlayNext
                                + intro.PItems[1].IntroBeats
                                + intro.PItems[1].PlayNext
                                - intro.MusicProp.Measure
                                + 1);

        yield return MYielders.Get(introWaitBeats * (float)musicSchedule.BeatLength);
        // Clearing the handle first sends PlayBattle down its normal branch. Setting BattleMode to
        // None makes it differ from the stored mode, so the switch plays that mode.
        battleIntroCoroutine = null;

        var bMode = BattleMode;
        BattleMode = BattleModeT.None;
        PlayBattle(bMode);
    }

    /// <summary>
    /// Tension at 15.5 and tones at 10 and 20 give max 20, plus 1 = 21.
    /// </summary>
    void updateTimerWarningTotalTime()
    {
        timerWarningTotalTime = TimerWarningTensionStartTime;
        foreach( TimerWarningTone tone in TimerWarningTones )
        {
            timerWarningTotalTime = Mathf.Max(timerWarningTotalTime, tone.StartTime);
        }
        ++timerWarningTotalTime;
    }

    public bool IsTimerWarningPlaying()
    {
        // The coroutine sets this stamp before its first yield, so it is non-zero as soon as
        // StartCoroutine returns.
        return timerWarningStartDspTimeStamp != 0;
    }

    public void UpdateTimerWarning(float timeRemaining, bool isPaused)
    {
        if (IsTimerWarningPlaying())
        {
            // With a total of 21 and a window of 0.5, any call after 20.5 s of elapsed time
            // returns without checking for a cancel.
            if (MTimer.DspTime - timerWarningStartDspTimeStamp > timerWarningTotalTime - TimerWarningExpirationWindow)
            {
                // This timer warning is expiring soon. Let it run out and don't bother checking for cancel.
                return;
            }

            // A remaining time longer than the whole window means the turn timer restarted.
            bool isReset = (timeRemaining > timerWarningTotalTime);
            bool didCancelWarning = (isPaused || isReset);

            if (didCancelWarning)
            {
                stopTimerWarning();
            }
        }
        else
        {
            if (isPaused) { return; }
            if (timeRemaining > timerWarningTotalTime) { return; }

            playTimerWarningCoroutine = StartCoroutine(playTimerWarningEnumerator(timeRemaining));
        }
    }

    void stopTimerWarning()
    {
        // Also runs from Stop when no warning is active; the fade delta is then 1 - factor, which
        // is 0 if the factor is already 1.
        MonoBehaviourUtil.SafeStopCoroutine(this, ref playTimerWarningCoroutine);
        timerWarningStartDspTimeStamp = 0;

        timerWarningTension?.Stop(Caldavo.MUtil.StopMode.all, TimerWarningTensionFadeOutTime, Caldavo.MUtil.EasingCurve.linear);
        musicFadeDeltaRemaining = 1f - musicFadeFactor;
        musicFadeTimeRemaining = TimerWarningTensionFadeOutTime;
    }

    IEnumerator playTimerWarningEnumerator(double timeRemaining)
    {
        // Back-dates the start so elapsed time matches how far the timer already is into the
        // window: total 21 with 12 remaining gives elapsed 9 and start = now - 9.
        double timeElapsed = timerWarningTotalTime - timeRemaining;
        timerWarningStartDspTimeStamp = MTimer.DspTime - timeElapsed;

        // Tones are sorted by StartTime, latest first, so nextTone only moves forward as time runs
        // down. The skip loop passes tones whose start time is already behind; with tones at 20
        // and 10 and 12 s remaining, it starts at the tone at 10.
        Array.Sort(TimerWarningTones, (TimerWarningTone t1, TimerWarningTone t2) => { return Comparer.Default.Compare(t2.StartTime, t1.StartTime); });
        int nextTone = 0;
        while( nextTone < TimerWarningTones.Length && timeRemaining < TimerWarningTones[nextTone].StartTime )
        {
            ++nextTone;
        }

        bool hasPlayedTension = false;
        while(timeRemaining > 0)
        {
            // Each pass waits until the DSP clock reaches the schedule's current TimeStamp.
            // Remaining time is then recomputed from the DSP clock rather than taken from the
            // caller.
            double beatStamp = musicSchedule.TimeStamp;
            while (MTimer.DspTime < beatStamp) { yield return null; }

            timeElapsed = MTimer.DspTime - timerWarningStartDspTimeStamp;
            timeRemaining = timerWarningTotalTime - timeElapsed;

            // The tension layer starts only once and is sought forward by how late it starts: 12 s
            // remaining with a start time of 15.5 seeks 3.5 s. The music fade factor then eases
            // toward TimerWarningMusicFadeFactor over the fade-in time.
            if(!hasPlayedTension && timeRemaining <= TimerWarningTensionStartTime)
            {
                hasPlayedTension = true;
                MInstanceParameters parameters = new MInstanceParameters(-1f, -1d);
                var tensionInstance = timerWarningTension?.Trigger2D(parameters)?.Play(TimerWarningTensionFadeInTime);
                double seekTime = TimerWarningTensionStartTime - timeRemaining;
                tensionInstance.SeekTo((float)seekTime);
                musicFadeDeltaRemaining = TimerWarningMusicFadeFactor - musicFadeFactor;
                musicFadeTimeRemaining = TimerWarningTensionFadeInTime;
            }

            // Plays every tone whose start time has been reached, so several can fire in one pass.
            while (nextTone < TimerWarningTones.Length && timeRemaining <= TimerWarningTones[nextTone].StartTime)
            {
                TimerWarningTones[nextTone].Sound?.Play2D();
                ++nextTone;
            }
            yield return null;
        }

        // When time runs out, the tension fades out and the music fade factor returns to 1.
        stopTimerWarning();
    }
}
