using UnityEngine;
using System.Collections.Generic;

namespace Caldavo
{
    /// <summary>
    /// Internal self initializing listener that provides the audio system with listener data.
    /// One per scene.
    /// </summary>
    [DisallowMultipleComponent]
    public class MListener : MonoBehaviour
    {
        /// <summary>
        /// Unix Distance multiplier for the listener
        /// </summary>
        public static float DistanceFactor = 1f;

        /// <summary>
        /// Not used by the shown code; AudioListener.volume is held at 1.
        /// </summary>
        public static float Volume = 1f;

        /// <summary>
        /// The global position of the listener.
        /// </summary>
        public static Vector3 Position { get; private set; }

        /// <summary>
        /// Whether the position has moved since the last listener position update.
        /// </summary>
        public static bool HasMoved { get; private set; }

        public Transform ListenerTransform { get; private set; }

        public struct SampleMeasuments
        {
            public float peakL;
            public float avgL;
            public float peakR;
            public float avgR;
        }

        /// <summary>
        /// Whether Occlusion is enabled.
        /// </summary>
        private bool _occlusionEnabled;

        public bool OcclusionEnabled { get { return _occlusionEnabled; } set { _occlusionEnabled = value; } }
        public LayerMask OcclusionLayer { get; set; }

        /// <summary>
        /// A random point to help with Occlusion Raycast via MOcclusion
        /// </summary>
        internal Vector3 RandomPoint { get; private set; }

        /// <summary>
        /// The tranform of the Camera that is listening. 
        /// </summary>
        private Transform _attenuationTransform;

        /// <summary>
        /// Handle to the Reverb processor. 
        /// </summary>
        public MHeadReverb Reverb;

        private AudioListener unityListener;

        HashSet<MOcclusion> _mOcclusions;

        /// <summary>
        /// Initialization only works within playmode.
        /// </summary>
        /// <param name="listenerGo"></param>
        /// <returns></returns>
        public static MListener CreateInstance(GameObject listenerGo)
        {
            // Only one listener exists; later calls return the existing one.
            if (MManager.Listener != null) return MManager.Listener;

            if (listenerGo == null)
            {
                listenerGo = GetListenerGameObject();
                if (listenerGo == null)
                {
                    Debug.LogError("MListener failed to initialize for lack of an AudioListener and a main Camera!" +
                        "\nConsider initializing it from code via \"MListener.Init(GameObject listenerGo)\"");
                    return null;
                } 
            }

            MListener listener = listenerGo.GetComponent<MListener>();
            if (listener == null)
                listener = listenerGo.AddComponent<MListener>();
            return listener;
        }

        private void Awake()
        {
            // Listener is the instance itself
            _attenuationTransform = ListenerTransform = transform; // set in case this is the only init step that failed.
            
            unityListener = gameObject.GetComponent<AudioListener>();
            if (unityListener == null)
                unityListener = gameObject.AddComponent<AudioListener>();

            // Master volume is applied through the mixer groups, so the global listener stays at
            // full volume and unpaused.
            AudioListener.volume = 1f; // not supported as Master Volume is directed into the groups
            AudioListener.pause = false;
            unityListener.velocityUpdateMode = AudioVelocityUpdateMode.Dynamic;

            // Add header Reverb
            Reverb = GetComponent<MHeadReverb>();
            if (Reverb == null)
            {
                Reverb = gameObject.AddComponent<MHeadReverb>();
                // A newly added reverb component is given null to start it with no reverb.
                Reverb.SetReverb(null);
            }

            if (_attenuationTransform == null) _attenuationTransform = transform;

            _mOcclusions = new HashSet<MOcclusion>();

            UpdatePosition();
        }

        /// <summary>
        /// In addition to the scene specific _Quit()_, that sets the lockover the Audio Mixer and the MOcclusion, this call
        /// will reset all other variables dealing with the lister state.
        /// </summary>
        public void Quit()
        {
            DistanceFactor = 1f;
            Position = MUtil.VectorZero;
            HasMoved = false;
        }

        /// <summary>
        /// Updates the global Position for the current tick. Must be called per Update().
        /// </summary>
        public void UpdatePosition()
        {
            if (!Application.isPlaying)
            {
                HasMoved = false;
                Position = Vector3.zero;
                return;
            }

            // When a different listener transform is set, this object copies its pose each tick so
            // the AudioListener follows it.
            if (ListenerTransform != null)
                if (ListenerTransform != transform)
                    transform.SetPositionAndRotation(ListenerTransform.position, ListenerTransform.rotation);

            if (_attenuationTransform == null)
                _attenuationTransform = Camera.main.transform;

            // Exact vector equality decides HasMoved, so HasMoved is true only in ticks where the
            // position changed.
            if (Position == _attenuationTransform.position)
            {
                HasMoved = false;
                return;
            }

            HasMoved = true;
            Position = _attenuationTransform.position;
        }

        /// <summary>
        /// Finds the rightful listener inside the MonoEventer
        /// </summary>
        internal static GameObject GetListenerGameObject()
        {
            // An AudioListener already in the scene is preferred over adding one to the main
            // camera.
            AudioListener searchListener = FindObjectOfType<AudioListener>();
            if (searchListener != null)
                return searchListener.gameObject;

            Camera cam = Camera.main;
            if (cam != null)
                return cam.gameObject.AddComponent<AudioListener>().gameObject;

            Debug.LogError("Caldavo could not find the main Camera to attach it's AudioListener!\n Aborting initialization!");

            return null;
        }

        /// <summary>
        /// Sets the main Camera for attenuation calculation.
        /// <para />By Default it uses the Camera.main transform.
        /// </summary>
        /// <param name="attenuation"></param>
        public void SetAttenuation(Transform attenuation)
        {
            _attenuationTransform = attenuation;
        }

        /// <summary>
        /// Sets the ListenerTransform position.
        /// </summary>
        /// <param name="listener"></param>
        public void SetListener(Transform listener)
        {
            ListenerTransform = listener;
        }

        // Returns the distance to the listener, scaled by the DistanceFactor.
        public static float GetDistance(Vector3 position)
        {
            return (Position - position).magnitude * DistanceFactor;
        }

        public void UpdateOcclusion()
        {
            if (_mOcclusions == null || _mOcclusions.Count == 0) return;

            Vector3 point;

            Transform t = _attenuationTransform != null ? _attenuationTransform : transform;

            // point has to lie no more than 90 degrees off the forward vector of the lister
            do
            {
                // A random point in the unit sphere around the listener, redrawn until it lies in
                // front (local z >= 0). About half the draws are accepted.
                point = Random.insideUnitSphere;
            } while (t.InverseTransformPoint(Position + point).z < 0);

            // Stored as an offset from the listener, not a world position.
            RandomPoint = point;

            foreach (MOcclusion mOcclusion in _mOcclusions)
            {
                mOcclusion.UpdateTick();
            }
        }

        public void RegisterOcclusion(MOcclusion mOcclusion, float radius = 2f, float affectVol = 0f, int detectionSize = 100, int updateRate = 3)
        {
            // Registration is only possible while occlusion is enabled; otherwise the occluder is
            // neither tracked nor initialized.
            if (_occlusionEnabled)
            {
                _mOcclusions.Add(mOcclusion);
                mOcclusion.Initialize(this, OcclusionLayer, radius, affectVol, detectionSize, updateRate);
            }
            else
                Debug.LogError("Failed to register the occlusion, because the occlusion is not enabled in the MListener");
        }

        public void UnRegisterOcclusion(MOcclusion mOcclusion)
        {
            _mOcclusions.Remove(mOcclusion);
        }
    }
}
