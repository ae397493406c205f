using System;
using UnityEngine;
using Caldavo;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Caldavo {
	[DisallowMultipleComponent, ExecuteInEditMode]
	public class MManager : MonoBehaviour {
		#region c/p

		/// <summary>
		/// The instance of the MManager that exsists in the current scene
		/// </summary>
		public static MManager Instance {get; private set;}

		/// <summary>
		/// A simple copy of the Transform Component, to be used to get Position etc...
		/// </summary>
		public static Transform Transform {get; private set;}

		/// <summary>
		/// The currently set configuration object. Reveals audio settings.
		/// </summary>
		public static MConfig Config { get; private set; }

		/// <summary>
		/// Caldavo's MListener Component that's being handled by the MManager
		/// </summary>
		public static MListener Listener {get; private set;}

		/// <summary>
		/// The AudioPool Manager Component that's being handled by the MManager
		/// </summary>
		public static MPoolManager Pool { get; private set; }

		/// <summary>
		/// The MMixer Component that's being handled by the MManager
		/// </summary>
		public static MMixer Mixer { get; private set; }

		/// <summary>
		/// The RTPC Component that's being handled by the MManager
		/// </summary>
		public static MRtpcManager RtpcManager { get; private set; }
		#endregion

		/// <summary>
		/// Create an instance of caldavo, with a cascading effects of creating all other pieces that make up caldavo
		/// </summary>
		/// <param name="config">The config file to be used to create the initial instance of caldavo</param>
		/// <param name="listenerObject">The object the listener should get instantiated on</param>
		public static MManager CreateInstance(MConfig config, GameObject listenerObject = null) {
			// Returns the live instance untouched, so a second call never replaces Config or the
			// listener object.
			if(Instance != null) {
				return Instance;
			}
			
			// Without a config the manager still starts, falling back to whatever
			// MConfig.GetConfig returns.
			if(config == null) {
				Debug.LogWarning("Caldavo Audio should not instanciate without a MConfig file!\nAttempting recovery...");
				config = MConfig.GetConfig();
			}
			Config = config;

			// The manager object survives scene loads, so the voice settings and pools it owns
			// persist for the whole game.
			GameObject managerObject = MUtil.SpawnStaticGameObject("MManager");
			Transform = managerObject.transform;

			_listenerObject = listenerObject;

			// AddComponent runs Awake immediately, which sets Instance; if Awake bailed out,
			// Instance stays null and the error below fires.
			var manager = managerObject.AddComponent<MManager>();

			if(Instance == null) {
				Debug.LogError("Caldavo Audio Manager failed instanciation!");
			}

			return manager;
		}

		#region unity overrides

		public void Awake() {
			// Awake can run again under ExecuteInEditMode, so an instance that is already
			// registered skips setup.
			if(Instance == this) {
				return;
			}

			// if we already exist, destroy us, so that we can't double allocate any other object
			if(Instance != null && Instance != this) {
				Debug.LogError("MManager already exists! Don't even try to create multiple!");
				Destroy(gameObject);
				return;
			}

			// Instance is set before EnsureCaldavoSystems, which reads Config and Transform that
			// CreateInstance assigned earlier.
			Instance = this;
			DontDestroyOnLoad(gameObject);

			EnsureCaldavoSystems();
		}

		public void OnDestroy() {
			// A second manager destroyed by its own Awake leaves the live one running.
			if(Instance == this) {
				Quit();
			}
		}

		#endregion

		public static void Quit() {
			if(Instance == null) {
				return;
			}
			// Setting this first makes LateUpdate stop touching the subsystems that are torn down
			// below.
			Instance._shuttingDown = true;

			if(MConfig.DebugMode) {
				Debug.LogWarning("Caldavo Audio: MManager shutting down and cleaning up");
			}
			// Clearing Instance first lets a following Awake or CreateInstance build a fresh
			// manager.
			Instance = null;
			Transform = null;

			if(Pool != null) {
				Pool.Quit();
			}
			Pool = null;

			if(MRtpcManager.Instance != null) {
				MRtpcManager.Instance.Quit();
			}
			
			if(Mixer != null) {
				Mixer.Quit();
			}
			Mixer = null;

			Config = null;
			// Unlike Pool and Mixer, Listener has no null check here, so Quit expects
			// EnsureCaldavoSystems to have created it.
			Listener.Quit();
			Listener = null;
			Pool = null;
			RtpcManager = null;
			Mixer = null;

			// Static state in MCoreLogic would otherwise carry over into a manager created later.
			MCoreLogic.ResetPosition();
			MCoreLogic.Reset();
		}

		private void EnsureCaldavoSystems() {
			if(Config == null) {
				Config = MConfig.GetConfig();
			}

			_audioConfig = AudioSettings.GetConfiguration();
			// Voice counts only ever grow: at least 32 virtual voices, and real voices at least 32
			// or Config.MaxVoiceCount. With MaxVoiceCount 64 and a default of 32, real voices
			// become 64.
			_audioConfig.numVirtualVoices = Mathf.Max(_audioConfig.numVirtualVoices, 32);
			_audioConfig.numRealVoices    = Mathf.Max(_audioConfig.numRealVoices, Mathf.Max(32, Config.MaxVoiceCount));
			// AudioSettings.Reset restarts the audio system, so this happens before any sound is
			// created.
			AudioSettings.Reset(_audioConfig);
			// Called with false so the DSP buffer size is read once at startup without logging a
			// device change.
			OnAudioConfigurationChange(false);
			AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChange;

			// The culling threshold is cached in linear form, e.g. -40 dB becomes 0.01.
			Config.CullingVolumeLinear = MUtil.DecibelToLinear(Config.CullingVolume);

			// A static listener gets its own child object and ignores any listener object that was
			// passed in.
			if(Config.StaticListener) {
				_listenerObject = new GameObject("MListener");
				_listenerObject.transform.parent = Transform;
			}

			Listener = MListener.CreateInstance(_listenerObject);

			if(Pool == null) {
				Pool = new MPoolManager();
			}

			if(RtpcManager == null) {
				// An MRtpcManager made before the manager existed is reused rather than replaced.
				if(MRtpcManager.Instance != null) {
					RtpcManager = MRtpcManager.Instance;
				} else {
					RtpcManager = new MRtpcManager();
				}
			}

			if(Mixer == null) {
				Mixer = new MMixer();
			}
		}

		#region helperFunctions
		public void Start() {
			// Scene events are subscribed only when the config asks for scene checks.
			if(Config && Config.EnableSceneChecks) {
				SceneManager.sceneLoaded += OnSceneLoaded;
				SceneManager.activeSceneChanged += OnActiveSceneChanged;
			}
		}

		private float lastSystemUpdate = MTimer.Timestamp;

		public void LateUpdate() {
			if(_shuttingDown) {
				return;
			}

			// The timer goes first so that everything below sees this frame's timestamp.
			MTimer.Update();

			//Listeners get updated
			Listener.UpdatePosition();
			Listener.UpdateOcclusion();

			RtpcManager.Update();

			Mixer.Update();

			//any poolstuff gets updated last, because that might decide to throw away things due to inactiviy
			if(!Config.LimitInstanceUpdates || ( 1f / Config.MaxUpdateRate ) <= MTimer.Timestamp - lastSystemUpdate) {
				lastSystemUpdate = MTimer.Timestamp;
				Pool.Update();
			}
		}

		void FixedUpdate() {
			if(Pool == null || Instance != this) {
				return;
			}

			Pool.Sources.Update();
		}

		#endregion
		#region Application override routines

		public static bool ApplicationIsQuitting = false;

		public delegate void Action();

		private static bool AppFocused = true;

		private void OnApplicationFocus(bool focus) {
			AppFocused = focus;
			if(Config != null && Config.MuteGameOnFocusLost && Mixer != null) {
				// Muted while focus is lost.
				Mixer.Mute = !AppFocused;
			}
		}

		private void OnApplicationQuit() {
			ApplicationIsQuitting = true;
			Quit();
			// Removes only this component, so no further LateUpdate calls reach the subsystems
			// that were already shut down.
			Destroy(this); // remove manager so that nothing will work, because this script shouldn't run anymore!
		}

		private void OnApplicationPause(bool pause) {
		}

		#endregion

		#region event & input actions

		internal static AudioSpeakerMode SpeakerMode = AudioSpeakerMode.Stereo;

		public static void OnAudioConfigurationChange(bool deviceChange) {
			if(deviceChange) {
				// On a device change the speaker mode follows the new driver's capabilities.
				SpeakerMode = AudioSettings.driverCapabilities;
				if(MConfig.DebugMode) {
					Debug.Log("Caldavo detected a audio device change! (" + SpeakerMode + ")");
				}
			}
			// Buffer size and count are read again on every configuration change because the DSP
			// settings may change with it.
			AudioSettings.GetDSPBufferSize(out MTimer.BufferSize, out MTimer.BufferCount);
		}

		private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode) {
			// Additive loads do not raise SceneLoadDelegate.
			if(mode == LoadSceneMode.Single) {
				if(SceneLoadDelegate != null) {
					SceneLoadDelegate(scene);
				}
			}
		}
		
		private void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene current) {
			if(SceneChangeDelegate != null) {
				SceneChangeDelegate(current);
			}
		}

		//delegates that can be used to trigger scripts to do stuff when a scene has been completed and new scene active
		public static System.Action<UnityEngine.SceneManagement.Scene> SceneLoadDelegate;
		public static System.Action<UnityEngine.SceneManagement.Scene> SceneChangeDelegate;

		#endregion

		private AudioConfiguration _audioConfig;

		private static GameObject _listenerObject = null;

		private bool _shuttingDown = false;
	}
}
