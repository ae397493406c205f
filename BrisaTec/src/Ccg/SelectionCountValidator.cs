/*
 * Tracks how many cards a CardWheel has selected, and raises IsValidChanged only when that count
 * moves into or out of the SelectionMin..SelectionMax range. The validator subscribes to the wheel
 * in its constructor and must be disposed to unhook. The file also holds a throwaway GameObject
 * component that passes one string to a callback and then destroys itself. The settings singleton
 * loads client settings as JSON from PlayerPrefs on first use, pushes squared volume levels to the
 * music controller and writes changes back. Its public members call load() first, so a caller
 * never sees unloaded values.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    // Made special for the CardWheel. Nothing especially fancy.
    class SelectionCountValidator : IDisposable {
        /// <summary>
        /// Inclusive bounds, fixed for the validator's lifetime; for example, min 1 and max 3
        /// accept 1, 2 or 3 selected cards.
        /// </summary>
        public readonly int SelectionMin, SelectionMax;
        /// <summary>
        /// Counted from wheel events; only Reset and unrecognised change types resync it from
        /// cardWheel.SelectedCardCount.
        /// </summary>
        public int SelectionCount { get; private set; }

        /// <summary>
        /// Fires on a change of IsValid, not on every count change: with min 2 and max 3, going
        /// from 1 to 2 fires, 2 to 3 does not, and 3 to 4 fires.
        /// </summary>
        public event EventHandler IsValidChanged;

        public bool IsValid => SelectionCount >= SelectionMin && SelectionCount <= SelectionMax;

        /// <summary>
        /// In Single targeting mode adding is allowed even at SelectionMax; otherwise the count
        /// must be below the maximum, so with max 3 and count 3 CanAdd is false.
        /// </summary>
        public bool CanAdd => cardWheel.TargetingMode == TargetingMode.Single ? true : SelectionCount < SelectionMax;

        /// <summary>
        /// Strictly greater, so at count == SelectionMin removal is refused even though the
        /// selection is valid.
        /// </summary>
        public bool CanRemove => SelectionCount > SelectionMin;

        private readonly CardWheel cardWheel;

        /// <summary>
        /// SelectionCount starts at 0, so selections already on the wheel are not counted until a
        /// Reset event resyncs from the wheel.
        /// </summary>
        public SelectionCountValidator(CardWheel cardWheel, int selectionMin, int selectionMax) {
            SelectionMin = selectionMin;
            SelectionMax = selectionMax;
            this.cardWheel = cardWheel;

            cardWheel.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Unhooks from the wheel so it stops calling into this validator, and drops all
        /// IsValidChanged subscribers; after this the count no longer updates.
        /// </summary>
        public void Dispose() {
            cardWheel.SelectionChanged -= OnSelectionChanged;
            IsValidChanged = null;
        }

        /// <summary>
        /// IsValid is captured before the count changes so the check at the end can detect a flip.
        /// </summary>
        private void OnSelectionChanged(object sender, CardWheelSelectionChangedArgs args) {
            bool wasValid = IsValid;

            switch (args.ChangeType) {
                case CardWheelSelectionChangedType.Add:

                    SelectionCount += 1;

                    break;
                case CardWheelSelectionChangedType.Remove:

                    // A Remove while the count is already 0 is flagged through XDebug.Verify and
                    // ignored, so the count never goes negative.
                    if (XDebug.Verify(SelectionCount > 0)) {
                        SelectionCount -= 1;
                    }

                    break;
                case CardWheelSelectionChangedType.Reset:

                    // Resyncs from the wheel's own count; a negative value is flagged, and the Max
                    // call clamps it to 0.
                    XDebug.Verify(cardWheel.SelectedCardCount >= 0);
                    SelectionCount = XMath.Max(0, cardWheel.SelectedCardCount);

                    break;
                default:

                    // Any other change type also resyncs from the wheel, but without the clamp at
                    // 0.
                    SelectionCount = cardWheel.SelectedCardCount;

                    break;
            }

            if (IsValid != wasValid)
            {
                OnIsValidChanged();
            }
        }

        protected void OnIsValidChanged() {
            IsValidChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    //Used for cases where the caller is unable to specify a handler, such as at the end of an animation
    public class SendMessageCallbackHandlerString : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Called once per OnSendMessage with the received string; when it is null, only the
        /// destroy step runs.
        /// </summary>
        public System.Action<string> Callback;
        public bool DestroyGameObjectAfterCallback = true;

        /// <summary>
        /// Static and shared by every handler; it only gives each created GameObject a distinct
        /// name.
        /// </summary>
        static long CallbackHandlerCounter;
        /// <summary>
        /// A public method that takes one string, so it can be reached by name, for example through
        /// Unity's SendMessage, where no delegate can be passed.
        /// </summary>
        public void OnSendMessage(string value) {
            if (Callback != null) {
                Callback(value);
            }
            if (DestroyGameObjectAfterCallback) {
                //Need to delay destroying until after any running coroutines triggered by the callback have a chance to finish
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Creates a new GameObject with no parent to host the handler. The name is the type's full
        /// name plus a counter that is incremented first, so the first handler ends in 1. With
        /// DestroyGameObjectAfterCallback left true, the object is removed after its first message.
        /// </summary>
        public static SendMessageCallbackHandlerString CreateCallbackHandler(System.Action<string> callback) {
            var go = new UnityEngine.GameObject();
            go.name = $"{typeof(SendMessageCallbackHandlerString)}{++CallbackHandlerCounter}";
            var ret = go.AddComponent<SendMessageCallbackHandlerString>();
            ret.Callback = callback;
            return ret;
        }
    }

    [System.Serializable]
    public class SettingsController : BrisaTec.Util.GlobalSingleton<SettingsController> {
        /// <summary>
        /// The whole ClientSettings object is stored as one JSON string under this PlayerPrefs key.
        /// </summary>
        const string SettingsKey = "ClientSettings";

        private ClientSettings clientSettings;
        /// <summary>
        /// Set by load(); once it is true, load() returns at once unless called with force.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Each value indexes the Volume and Mute arrays; Count is the array length, not a channel.
        /// </summary>
        public enum EAudio {
            Music, Sfx, VO, Volume, Ambient,
            Count
        }
        /// <summary>
        /// Returns 0 when allowMute is set and the channel is muted; otherwise returns the stored
        /// 0..1 volume, for example 0.5 for Music at its default.
        /// </summary>
        public float GetVolume(EAudio eaudio, bool allowMute) {
            load();
            return allowMute && clientSettings.Mute[(int)eaudio] ? 0.0f : clientSettings.Volume[(int)eaudio];
        }
        /// <summary>
        /// Squares the slider value: 0.5 becomes 0.25, while 0 and 1 are unchanged.
        /// </summary>
        private float getInterfaceCurveVolumeLinear(EAudio eaudio, bool allowMute) {
            var ret = GetVolume(eaudio, allowMute);
            return ret * ret;
        }
        public void SetVolume(EAudio eaudio, float value) {
            load();
            // The value is clamped, so 1.4 is stored as 1; the new level is applied to the music
            // controller before it is saved.
            clientSettings.Volume[(int)eaudio] = XMath.Clamp(value, 0f, 1f);
            applyVolumeSettings();
            save();
        }
        public static float GetDefaultVolume(EAudio eaudio) {
            return ClientSettings.DefaultVolume[(int)eaudio];
        }
        public void RestoreVolumeDefaults() {
            load();
            // The defaults are cloned so later edits to the live arrays cannot change the shared
            // static defaults.
            clientSettings.Volume = (float[])ClientSettings.DefaultVolume.Clone();
            clientSettings.Mute = (bool[])ClientSettings.DefaultMute.Clone();
            applyVolumeSettings();
            save();
        }
        public bool GetMute(EAudio eaudio) {
            load();
            return clientSettings.Mute[(int)eaudio];
        }
        public void SetMute(EAudio eaudio, bool value) {
            load();
            clientSettings.Mute[(int)eaudio] = value;
            applyVolumeSettings();
            save();
        }
        public bool ClosedCaption { get { load(); return clientSettings.ClosedCaption; } set { load(); clientSettings.ClosedCaption = value; } }
        /// <summary>
        /// These setters write to PlayerPrefs only when the value actually changes.
        /// </summary>
        public bool HistogramVisible { get { load(); return clientSettings.HistogramVisible; } set { load(); if (clientSettings.HistogramVisible != value) { clientSettings.HistogramVisible = value; save(); } } }
        public bool EditorSlugMode { get { load(); return clientSettings.EditorSlugMode; } set { load(); if (clientSettings.EditorSlugMode != value) { clientSettings.EditorSlugMode = value; save(); } } }
        public bool EditorCollectionSlugMode { get { load(); return clientSettings.EditorCollectionSlugMode; } set { load(); if (clientSettings.EditorCollectionSlugMode != value) { clientSettings.EditorCollectionSlugMode = value; save(); } } }

        private void load(bool force = false) {
            if (initialized && !force) return;

            // A missing or empty entry skips parsing and leaves clientSettings null on first load;
            // the validity check below then replaces it with defaults.
            string jsonText = UnityEngine.PlayerPrefs.GetString(SettingsKey);
            if (!String.IsNullOrEmpty(jsonText))
                BrisaTec.Util.Json.Parse(jsonText, out clientSettings, BrisaTec.Util.Json.OptionFlags.PerformVersioning);

            // A parsed object is discarded whole if Volume or Mute is missing or not exactly
            // EAudio.Count long; for example, a stored Volume with 4 entries falls back to all
            // defaults.
            if (!ClientSettings.IsValid(clientSettings))
                clientSettings = new ClientSettings();

            // This must come before applyVolumeSettings, which reads volumes through GetVolume and
            // so calls load() again; with the flag still false, that call would reload and
            // recurse.
            initialized = true;
            applyVolumeSettings();
        }

        /// <summary>
        /// Does nothing before the first load; if Json.Write returns null, the data already in
        /// PlayerPrefs is left unchanged.
        /// </summary>
        private void save() {
            if (clientSettings == null)
            {
                return;
            }

            const BrisaTec.Util.Json.OptionFlags FLAGS = BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings | BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.WriteVersion | BrisaTec.Util.Json.OptionFlags.Persistence;
            var jsonText = BrisaTec.Util.Json.Write(clientSettings, FLAGS);
            if (jsonText != null)
            {
                UnityEngine.PlayerPrefs.SetString(SettingsKey, jsonText);
            }
        }

        public void Init() {
            load();
        }

        public void Save() {
            save();
        }

        public static string GetAudioSliderName(EAudio eaudio) {
            switch (eaudio) {
                case EAudio.Music: return "Settings_Music";
                case EAudio.Sfx: return "Settings_Sfx";
                case EAudio.VO: return "Settings_Voice";
                case EAudio.Volume: return "Settings_Volume";
                case EAudio.Ambient: return "Settings_Ambient";
            }

            // Reached for Count or any value outside the enum; it is flagged and null is returned.
            XDebug.Verify(false);
            return null;
        }

        private void applyVolumeSettings() {
            // Reads the music controller from the AudioData singleton on each call and sets all
            // five channels, so any single change is applied to every channel at once.
            global::MusicController mc = BrisaTec.Util.GlobalSingleton<AudioData>.Instance.MusicController;

            mc.MasterVolume = this.getInterfaceCurveVolumeLinear(EAudio.Volume, allowMute: true);
            mc.MusicVolume = this.getInterfaceCurveVolumeLinear(EAudio.Music, allowMute: true);
            mc.SfxVolume = this.getInterfaceCurveVolumeLinear(EAudio.Sfx, allowMute: true);
            mc.CinematicVolume = this.getInterfaceCurveVolumeLinear(EAudio.VO, allowMute: true);
            mc.AmbientVolume = this.getInterfaceCurveVolumeLinear(EAudio.Ambient, allowMute: true);
        }

        private class ClientSettings {
            /// <summary>
            /// Indexed in EAudio order: Music 0.5, Sfx 1.0, VO 0.75, Volume 1.0, Ambient 0.75.
            /// </summary>
            public static readonly float[] DefaultVolume = new float[] { 0.5f, 1.0f, 0.75f, 1.0f, 0.75f };
            /// <summary>
            /// Every channel starts unmuted, because a new bool array holds only false.
            /// </summary>
            public static readonly bool[] DefaultMute = new bool[(int)EAudio.Count];

            public bool ClosedCaption;
            public bool EditorSlugMode;
            public bool EditorCollectionSlugMode;
            public bool HistogramVisible;
            public float[] Volume = (float[])DefaultVolume.Clone();
            public bool[] Mute = (bool[])DefaultMute.Clone();

            public static bool IsValid(ClientSettings clientSettings) {
                return clientSettings != null && clientSettings.Volume != null && clientSettings.Volume.Length == (int)EAudio.Count &&
                        clientSettings.Mute != null && clientSettings.Mute.Length == (int)EAudio.Count;
            }
        }
    }
}
