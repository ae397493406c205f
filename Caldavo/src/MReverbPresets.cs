/*
 * Stores reverb settings as serializable data and moves them between assets, trigger objects and
 * Unity's reverb components. MReverbPreset holds thirteen values, and its Set overloads copy them
 * in from another preset, a live AudioReverbFilter or an AudioReverbZone.
 */
using System;
using UnityEngine;
namespace Caldavo {
    /// <summary>
    /// Adds an entry under Caldavo in Unity's asset creation menu, so the asset can be created from
    /// the editor.
    /// </summary>
    [CreateAssetMenu(fileName = "MReverbSetting", menuName = "Caldavo/MReverbSetting", order = 20)]
    public class MReverbSetting : ScriptableObject {
        public MReverbPreset Preset;
        public MReverbSetting(MReverbPreset data) {
            Preset = data;
        }
    }
    [Serializable]
    public class MReverbTrigger : MonoBehaviour {
        /// <summary>
        /// Passed to the listener's head reverb when an object with MReverbOnCollision enters this
        /// object's collider.
        /// </summary>
        public MReverbPreset Preset;
    }
    [Serializable]
    public class MReverbPreset {
        /// <summary>
        /// The field names mirror AudioReverbFilter's properties one to one, which lets MHeadReverb
        /// lerp each pair directly.
        /// </summary>
        public float room;
        public float roomHF;
        public float roomLF;
        public float decayTime;
        public float decayHFRatio;
        public float reflectionsLevel;
        public float reflectionsDelay;
        public float reverbLevel;
        public float reverbDelay;
        public float hfReference;
        public float lfReference;
        public float diffusion;
        public float density;
        /// <summary>
        /// Copies by value, so later edits to input do not reach this preset. A null input throws.
        /// </summary>
        public void Set(MReverbPreset input) {
            room = input.room;
            roomHF = input.roomHF;
            roomLF = input.roomLF;
            decayTime = input.decayTime;
            decayHFRatio = input.decayHFRatio;
            reflectionsLevel = input.reflectionsLevel;
            reflectionsDelay = input.reflectionsDelay;
            reverbLevel = input.reverbLevel;
            reverbDelay = input.reverbDelay;
            hfReference = input.hfReference;
            lfReference = input.lfReference;
            diffusion = input.diffusion;
            density = input.density;
        }
        public void Set(AudioReverbFilter input) {
            room = input.room;
            roomHF = input.roomHF;
            roomLF = input.roomLF;
            decayTime = input.decayTime;
            decayHFRatio = input.decayHFRatio;
            reflectionsLevel = input.reflectionsLevel;
            reflectionsDelay = input.reflectionsDelay;
            reverbLevel = input.reverbLevel;
            reverbDelay = input.reverbDelay;
            hfReference = input.hfReference;
            lfReference = input.lfReference;
            diffusion = input.diffusion;
            density = input.density;
        }
        /// <summary>
        /// AudioReverbZone names some values differently: reflections, reverb, HFReference and
        /// LFReference map onto reflectionsLevel, reverbLevel, hfReference and lfReference.
        /// </summary>
        public void Set(AudioReverbZone input) {
            room = input.room;
            roomHF = input.roomHF;
            roomLF = input.roomLF;
            decayTime = input.decayTime;
            decayHFRatio = input.decayHFRatio;
            reflectionsLevel = input.reflections;
            reflectionsDelay = input.reflectionsDelay;
            reverbLevel = input.reverb;
            reverbDelay = input.reverbDelay;
            hfReference = input.HFReference;
            lfReference = input.LFReference;
            diffusion = input.diffusion;
            density = input.density;
        }
    }
}
