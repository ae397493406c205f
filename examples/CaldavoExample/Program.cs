// Example: start Caldavo on the engine stand-in, play a sound, step frames as the engine would,
// then stop it with a fade.
using System;
using System.Linq;
using Caldavo;
using Caldavo.Extended;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Prints one status line for the handle: the instance state, then each voice's clip name,
    /// state, playback position and its source's volume. With no instance, the voice list is empty
    /// and the state shows "-"; a voice with no source shows volume 0.
    /// </summary>
    static void Print(string when, MHandle handle)
    {
        var voices = handle.HasInstance ? handle.GetInstance().Voices.Elements : new System.Collections.Generic.List<Voice>();
        Console.WriteLine($"{when,-22} t={Time.time:0.00}s playing={handle.IsPlaying()} state={(handle.HasInstance ? handle.GetInstance().State.ToString() : "-")} voices={voices.Count}"
            + string.Concat(voices.Select(v => $" [{v.Clip.name} {v.State} pos={v.PlaybackPosition:0.00}s vol={(v.Source != null ? v.Source.Source.volume : 0f):0.00}]")));
    }

    static void Main()
    {
        var config = ScriptableObject.CreateInstance<MConfig>();
        MSetup.Initialize(config, new GameObject("Listener"));
        Console.WriteLine($"Caldavo started: listener={MManager.Listener != null} sources={MManager.Pool.Sources.Available}");

        var sound = ScriptableObject.CreateInstance<MSound>();
        sound.name = "Beep";
        // 44100 * 2 samples in one channel at 44100 Hz make a two-second clip.
        sound.AddPlayableItem(AudioClip.Create("beep", 44100 * 2, 1, 44100, false));
        sound.AdvancedProp = new MAdvancedProp { FadeInTime = 0.2f };

        var handle = sound.Play(new Vector3(0, 0, 5));
        Print("after Play", handle);
        EngineLoop.Run(10);
        Print("after 10 frames", handle);
        handle.SetVolume(0.5f);
        EngineLoop.Run(25);
        Print("volume 0.5, 25 frames", handle);

        // The longest voice's source is kept in a local before Stop, so the loop below can read
        // its playing state and volume directly while the 0.5 s fade runs.
        var source = handle.GetLongestVoice().Source;
        handle.Stop(0.5f);
        Print("Stop(fade 0.5s)", handle);
        // Three rounds of 10 frames, printing the fading source after each round.
        for (int i = 0; i < 3; i++)
        {
            EngineLoop.Run(10);
            Console.WriteLine($"fading source          t={Time.time:0.00}s isPlaying={source.IsPlaying} volume={source.Source.volume:0.00}");
        }
        MManager.Quit();
        Console.WriteLine($"Caldavo shut down: instance={(MManager.Instance != null)}");
    }
}
