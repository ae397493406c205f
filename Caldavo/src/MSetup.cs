using UnityEngine;
using UnityEngine.Serialization;

namespace Caldavo {
	/// <summary>
	/// This class is used to initialise the Caldavo manager object, by simply being attached
	/// to any object in your game scene.
	/// </summary>
	[DisallowMultipleComponent]
	public class MSetup : MonoBehaviour {

		[FormerlySerializedAs("config")]
		public MConfig Config = null;

		void Awake() {
			//assure initialization on without the need to enable the component by disabling and enabling it in the editor
			Init();
		}

		void OnEnable() {
			Init();
		}

		void Init() {
			// Awake and OnEnable both call this; the enabled and Instance checks make the second
			// call do nothing.
			if(enabled && MManager.Instance == null) {
				Initialize(Config);
			}
		}

		public static bool Initialize(MConfig config, GameObject listenerGameObject=null) {
			if(MManager.Instance != null) {
				if(MConfig.DebugMode){
					Debug.Log("Caldavo System is already initialized! MSetup aborting initialization.");
				}
				return false;
			}
			// Success is judged by Instance, not by the return value, because CreateInstance
			// returns the component even when its Awake refused to register.
			MManager.CreateInstance(config, listenerGameObject);

			if(MManager.Instance != null) {
				return true;
			}
			Debug.LogError("Caldavo audio system not initialized properly!");
			return false;
		}
	}
}
