namespace BrisaTec.Util
{
	using System.Collections.Generic;
	using UnityEngine;

	public static class ProxyPrefabUtils
	{
		public static GameObject CreateProxyPrefabInstance(MonoBehaviour proxy, GameObject prefab)
		{
			if (prefab != null)
			{
				var proxyGameObjectInstance = Object.Instantiate(prefab, proxy.transform);
				MarkObject(proxyGameObjectInstance);
				return proxyGameObjectInstance;
			}

			return null;
		}


		private static void MarkObject(GameObject obj)
		{
			// The tag must be defined in the project. CleanupInstances finds spawned children only
			// by this tag.
			obj.tag = "StyleTransient";
		}

		/// <summary>
		///     Remove any child objects created by proxies as part of an Instantiate
		///     operation even if the proxies are inactive since they are only created
		///     when they are enabled
		/// </summary>
		/// <param name="proxy"></param>
		public static void CleanupInstances(MonoBehaviour proxy, GameObject optionalExcludeObject = null)
		{
			// Children are gathered first and destroyed after the loop, rather than while the
			// transform is being enumerated.
			List<GameObject> destroyGameObjects = new List<GameObject>();
			foreach (var t in proxy.transform)
			{
				var childGameObject = ((Transform)t).gameObject;
				if (childGameObject == optionalExcludeObject)
				{
					continue;
				}

				if (childGameObject.CompareTag("StyleTransient"))
				{
					destroyGameObjects.Add(childGameObject);
				}
			}

			foreach (var obj in destroyGameObjects)
			{
				DestroyObject(obj);
			}
		}

		public static void DestroyObject(GameObject obj)
		{
			if (Application.isPlaying)
			{
				Object.Destroy(obj);
			}
			else
			{
				Object.DestroyImmediate(obj);
			}
		}
	}

	/// <summary>
	/// Spawns one child instance of PrefabGameObject when enabled, in edit mode as well as play
	/// mode.
	/// </summary>
	[ExecuteInEditMode]
	public abstract class ProxyPrefabBase : MonoBehaviour
	{
		private GameObject _ProxyGameObjectInstance;
		private bool _IsDestroyedOnDisable;

		public abstract GameObject PrefabGameObject { get; }

		public GameObject InstanceGameObject
		{
			get
			{
				CreateInstanceIfNotCreated();
				return _ProxyGameObjectInstance;
			}
		}

		/// <summary>
		/// Uses Unity object truthiness, so an instance that has been destroyed reads as not
		/// instantiated.
		/// </summary>
		public bool IsInstantiated => _ProxyGameObjectInstance;

		protected abstract void InitializeInstance(GameObject proxyInstance);

		/// <summary>
		///     Proxy instances are currently generated during initial OnEnable. This
		///     will only create the instance if it has not already been, so it can be
		///     used to ensure the instance has been created.
		///     
		///     Requires MonoBehaviour for relying on enabled state to create instances.
		/// </summary>
		public void CreateInstanceIfNotCreated()
		{
			if (_ProxyGameObjectInstance == null)
			{
				CreateProxyInstance();
			}
		}

		public bool IsDestroyedOnDisable
		{
			get => _IsDestroyedOnDisable;
			set
			{
				_IsDestroyedOnDisable = value;
				// OnDisable has already run while disabled, so setting this to true then destroys
				// an existing instance at once.
				if (value && !isActiveAndEnabled && _ProxyGameObjectInstance != null)
				{
					DestroyInstance();
				}
			}
		}

		public virtual void RefreshProxyInstance()
		{
			DestroyInstance();
			CreateProxyInstance();
		}

		protected void CreateProxyInstance()
		{
			if (gameObject.IsPrefab())
			{
				// don't create a child behavior in prefabs, since Instantiating a gameobject 
				// that has a ProxyPrefabBase will cause the parent to be marked as transient and
				// be ignored by animation/prefab scanning etc.
				return;
			}

			if (PrefabGameObject != null)
			{
				_ProxyGameObjectInstance = ProxyPrefabUtils.CreateProxyPrefabInstance(this, PrefabGameObject);
				if (XDebug.Verify(_ProxyGameObjectInstance != null))
				{
					// The instance and its direct children take this object's layer. Deeper
					// descendants keep their own.
					_ProxyGameObjectInstance.layer = gameObject.layer;
					foreach (Transform childTransform in _ProxyGameObjectInstance.transform)
					{
						childTransform.gameObject.layer = gameObject.layer;
					}

					InitializeInstance(_ProxyGameObjectInstance);
				}
			}
		}

		protected virtual void BeforeDestroyInstance() { }

		protected void DestroyInstance()
		{
			if (_ProxyGameObjectInstance != null)
			{
				BeforeDestroyInstance();
				// Removes every StyleTransient child of this object, not only the tracked
				// instance.
				ProxyPrefabUtils.CleanupInstances(this);
				// Cleared so that the next Instance access or OnEnable spawns a new one.
				_ProxyGameObjectInstance = null;
			}
		}

		protected virtual void OnEnable()
		{
			CreateInstanceIfNotCreated();
		}

		protected virtual void OnDisable()
		{
			if (IsDestroyedOnDisable)
			{
				DestroyInstance();
			}
		}

		private void OnDestroy() { }
	}

	/// <summary>
	/// Typed variant: Instance is the T component on the spawned root, or null if that root has
	/// none.
	/// </summary>
	public abstract class ProxyPrefabBase<T> : ProxyPrefabBase
		where T : MonoBehaviour
	{
		public T Prefab;
		private T _Instance;

		public override GameObject PrefabGameObject
		{
			get
			{
				if (Prefab != null)
				{
					return Prefab.gameObject;
				}

				return null;
			}
		}

		public T Instance
		{
			get
			{
				CreateInstanceIfNotCreated();
				return _Instance;
			}
			protected set
			{
				_Instance = value;
			}
		}

		protected override void InitializeInstance(GameObject proxyInstance)
		{
			Instance = proxyInstance.GetComponent<T>();
		}

		protected override void BeforeDestroyInstance()
		{
			// The typed reference is cleared before the base cleanup runs and the children are
			// destroyed.
			Instance = null;
			base.BeforeDestroyInstance();
		}
	}
}
