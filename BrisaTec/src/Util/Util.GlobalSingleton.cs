using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Util
{
	/// <summary>
	/// The GlobalSingleton is a very specific type of singleton for Unity that has a couple neat features.
	/// First and foremost, all interactions with the prefab and one instance in the scene are synchronous.
	/// Secondly, this class has the ability to auto-instantiate a prefab, stored in the same resources folder as the GlobalSingleton.
	/// There are good comments about this feature elsewhere in this script.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class GlobalSingleton<T> : MonoBehaviour where T : GlobalSingleton<T>
	{
		public class CreationParams
		{
			public bool AutoInstantiate = false;
			public T DefaultPrefab = null;
		}

		/// <summary>
		/// Each closed generic type T gets its own static instance and creation parameters.
		/// </summary>
		private static CreationParams creationParams = null;
		private static T instance = null;
		private string previousSceneName;


		// Unlike virtually every other Singleton out there, this property will return null if the instance does not exist.
		// To access the 'instance' you must first check if the instance exitss, and then access the instance.
		// This is because Get Accessors can't have side effects, and creating the 'instance' is a side effect.
		// Use 'getOrCreateInstance' to manually instanciate the prefab.
		public static T Instance
		{
			get
			{
				if (GlobalSingleton<T>.instance != null)
				{
					return GlobalSingleton<T>.instance;
				}

				// Creation parameters are read once by reflection and cached, so changes later in
				// GetCreationParams are ignored.
				cacheCreationParams();

				// See if we should auto instantiate, otherwise let the existence of the instance not occur.
				if (!GlobalSingleton<T>.creationParams.AutoInstantiate)
				{
					return null;
				}

				return GetOrCreateInstance();
			}
		}

		public static bool IsInstantiated
		{
			get
			{
				return (GlobalSingleton<T>.instance != null);
			}
		}

		/// <summary>
		/// Gets or creates instance given to us by the defined "GetCreationParams" function within the type T
		/// This will allow us to instantiate our prefabs and classes that aren't attached to a physical prefab
		/// before each scene is loaded.
		/// </summary>
		/// <returns>The or create instance.</returns>
		public static T GetOrCreateInstance()
		{
			// See if we already exist, if so return accordingly
			if (GlobalSingleton<T>.instance != null)
			{
				return GlobalSingleton<T>.instance;
			}

			// Here we will instantiate our prefab if our type T has defined its own GetCreationParams function, declaring its desired
			// behavior. If not we will let the class instantiate its self with the default behavior.
			cacheCreationParams();

			// Do we even have a prefab ?
			if (GlobalSingleton<T>.creationParams.DefaultPrefab != null)
			{
				// Create the prefab and make sure it worked successfully
				T newInstance = Object.Instantiate(GlobalSingleton<T>.creationParams.DefaultPrefab);
				// The instance is not assigned here. It is set by Awake on the new object, which
				// runs during Instantiate when the prefab is active.
				if (!XDebug.Verify(newInstance != null))
				{
					return null;
				}

				// Make sure that our prefab is activated, this will occur during awake(). Since we are already
				// in awake we need to ensure the active state.
				if ((newInstance != null) && !newInstance.gameObject.activeSelf)
				{
					// If the prefab was inactive, Awake has not run yet. Activating it here
					// triggers Awake, which sets the instance.
					newInstance.gameObject.SetActive(true);
				}
			}
			else
			{
				// Bare bones creation of our class, no default prefab defined.
				GameObject instanceGameObject = new GameObject();
				instanceGameObject.name = typeof(T).Name;
				T newInstance = instanceGameObject.AddComponent<T>();
			}

			// May be null if the new object's Awake did not register itself, for example when an
			// instance of T already existed.
			return GlobalSingleton<T>.instance;
		}

		private static void cacheCreationParams()
		{
			if (GlobalSingleton<T>.creationParams != null)
			{
				return;
			}

			GlobalSingleton<T>.creationParams = new CreationParams();

			// GetCreationParams must be a public static method on T. Without it, defaults apply:
			// no auto-instantiate and no prefab.
			System.Reflection.MethodInfo GetCreationParams = typeof(T).GetMethod("GetCreationParams");
			if (GetCreationParams == null)
			{
				return;
			}

			object[] parameters = null;

			CreationParams cp = GetCreationParams.Invoke(null, parameters) as CreationParams;
			if (!XDebug.Verify(cp != null))
			{
				return;
			}

			GlobalSingleton<T>.creationParams = cp;
		}

		/// <summary>
		/// The virtual awake function is called when a singleton prefab is instantiated! This includes when the singleton class is auto instantiated!
		/// Therefore, we will store our instance here so that all subsequent calls to GetInstance will return the instance successfully.
		/// </summary>
		/// <returns>The awake.</returns>
		public virtual bool Awake()
		{
			// Is our instance already created?
			if ((GlobalSingleton<T>.instance == null) || (GlobalSingleton<T>.instance.gameObject == null))
			{
				// Assign the instance to this, since it currently doesn't exist
				GlobalSingleton<T>.instance = (T)this;

				if (Application.isPlaying)
				{
					// We are the instance of this class, so do not destroy upon loading.
					Object.DontDestroyOnLoad(base.gameObject);

					// DontDestroyOnLoad will only work on root level GameObjects.
					// So if we are not a root level GameObject, log the error.
					if (base.gameObject.transform.parent != null)
					{
						XDebug.LogWarning("GlobalSingleton objects must be root level. {0}", gameObject.name);
					}
				}

				// Scene event handlers are only subscribed by the surviving instance. OnDestroy
				// removes them for duplicates too, which is harmless.
				SceneManager.sceneUnloaded += OnSceneUnloaded;
				SceneManager.activeSceneChanged += OnActiveSceneChanged;

				// This instance will continue awake initialization
				return true;
			}

			// If we were just accessed in editor and our prefab already existed, just destroy our gameObject immediately
			// There is an unfortunate "Destroyimmediate should not be used within awake function" error that occurs here.
			// We will still destroy our gameObject because in editor our Singleton may experience different behavior.
			if (Application.isEditor)
			{
				GameObject.DestroyImmediate(base.gameObject);
			}
			else
			{
				Object.Destroy(base.gameObject);
			}

			// Our singleton already exists! We are a duplicate GlobalSingleton!
			return false;
		}

		public virtual void OnDestroy()
		{
			SceneManager.sceneUnloaded -= OnSceneUnloaded;
			SceneManager.activeSceneChanged -= OnActiveSceneChanged;

			// Nullify the instance if it is us, that we are legitamately being destroyed.
			// This can happen legitimately, for example, when the application is being shut down (closed).
			if (GlobalSingleton<T>.instance == this)
			{
				GlobalSingleton<T>.instance = null;
			}
		}

		private void OnSceneUnloaded(Scene prevScene)
		{
			previousSceneName = prevScene.name;
		}

		private void OnActiveSceneChanged(Scene prevScene, Scene newScene)
		{
			// The previous scene may already be invalid once it has been unloaded. In that case
			// the name recorded in OnSceneUnloaded is used.
			if (prevScene.IsValid())
			{
				previousSceneName = prevScene.name;
			}

			if (GlobalSingleton<T>.instance == this && DestroyAfterSceneChange(previousSceneName, newScene))
			{
				previousSceneName = null;
				GlobalSingleton<T>.instance = null;
				GameObject.Destroy(gameObject);
			}
		}

		/// <summary>
		/// Override to return true when the singleton should be torn down after moving from
		/// prevSceneName to newScene. The default keeps it alive.
		/// </summary>
		protected virtual bool DestroyAfterSceneChange(string prevSceneName, Scene newScene)
		{
			return false;
		}
	}
}
