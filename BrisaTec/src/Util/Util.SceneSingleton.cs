/*
 * Generic per-type singleton for MonoBehaviours, with the derived type as T. The first instance to
 * run Awake registers itself, later ones destroy their own GameObject, and OnDestroy unregisters
 * only the registered instance.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Util
{
public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
    {
        public static T Instance
        {
            get;
            private set;
        }

        public static bool IsInstantiated
        {
            get
            {
                return Instance != null;
            }
        }

        public virtual bool Awake()
        {
            // Returns false for duplicates so that overriding Awake methods can stop early.
            if(Instance == null || Instance.gameObject == null)
            {
                Instance = (T)this;
                return true;
            }
            else
            {
                Destroy(this.gameObject);
                return false;
            }
        }
        
        public virtual void OnDestroy()
        {
            if(Instance == this)
            {
                Instance = null;
            }
        }

        public static T GetOrCreateInstance()
        {
            if(!ExistsInScene)
            {
                // AddComponent runs Awake on the new active object at once, which sets Instance
                // before it is returned.
                new GameObject() { name = typeof(T).ToString() }.AddComponent<T>();
            }
            return Instance;
        }

        public static void SetInstance(T value)
        {
            // Sets Instance directly, bypassing the Awake check.
            Instance = value;
        }

        public static bool ExistsInScene
        {
            get
            {
                return Instance != null && Extensions.ExistsInScene(Instance);
            }
        }
    }
}
