using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "MConfig", menuName = "Caldavo/MConfig", order = 0)]
    public class MConfig : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Cached project config. Once set, later calls return it without checking MManager again.
        /// </summary>
        static MConfig _instance;
        /// <summary>
        /// Returns the Config for the whole Project. Tries to load from the Caldavo Manager if it has not been set
        /// </summary>
        public static MConfig GetConfig()
        {
            // If we already have an Instance
            if (_instance != null) return _instance;

            // Try to load from MManager
            if (MManager.Config != null) return SetConfig(MManager.Config);


            // With no MManager config, a new instance with default field values is created at
            // runtime. It is not saved as an asset.
            MConfig data = null;

            if (data == null)
            {
                data = CreateInstance<MConfig>();
                if (DebugMode) Debug.LogWarning("Caldavo - MConfig had to be generated at runtime!");
            }

            return SetConfig(data);
        }
        static MConfig SetConfig(MConfig data)
        {
            // A null config or the config already cached leaves the cache unchanged. The cached
            // value is returned either way.
            if (data != null && data != _instance) { _instance = data; }


            return _instance;
        }

        [SerializeField]
        public static bool DebugMode;
        [SerializeField]
        public static bool VerboseLogging;


        //Usage
        public bool LimitInstanceUpdates;
        public float MaxUpdateRate = 30f;
        public bool EnableInstanceUpdates = true;
        public bool EnableCulling = true;
        public bool EnableChildActions = true;
        public bool EnableSceneChecks;
        /// <summary>
        /// Toggles whether the Game Should mute itself when focus is lost
        /// </summary>
        public bool MuteGameOnFocusLost;
        public bool StaticListener;

        // Performance
        public int MaxVoiceCount = 32;

        //Culling
        public float CullingVolume = -61f;
        public float CullingPitch = 0.06249986f;
        /// <summary>
        /// This is not serialized, so it reads zero until something internal assigns it after load.
        /// </summary>
        [System.NonSerialized]
        float _linearCulling;
        public float CullingVolumeLinear { get { return _linearCulling; } internal set { _linearCulling = value; } }

        //2D Emitters 
        public float Threshold2D = 0.01f;
        //Distance Overrides 
        public bool DistanceOverrideManipulation;
        public float FlatInnerMargin = 0.1f;
        public float FlatOuterMargin = 0.2f;
        public float FlatMaxDistance = 100f;
        public float PanDebth = 1f;

        public float DistanceFactor = 1f;

        /// <summary>
        /// Maps the pan's magnitude (0 to 1); two keys with slope 1 make it a straight line.
        /// </summary>
        public AnimationCurve FlatPanningDebth = new AnimationCurve(new Keyframe[] { new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f) });

        public AudioMixer Mixer;

        public MMixerGroup MASTER;
        public MMixerGroup SFX;
        public MMixerGroup MX;
        public MMixerGroup UI;
        public MMixerGroup VO;

        /// <summary>
        /// In non-debug builds both static flags are forced off on every enable, so debug and
        /// verbose logging only survive in debug builds.
        /// </summary>
        public new void OnEnable()
        {
            if (Debug.isDebugBuild)
            {
                Debug.Log($"Caldavo Debugging: {DebugMode} \nCaldavo Verbose: {VerboseLogging}");
            }
            else
            {
                DebugMode = false;
                VerboseLogging = false;
            }
        }

        public void OnBeforeSerialize()
        {

        }

        public void OnAfterDeserialize()
        {

        }
    }
}
