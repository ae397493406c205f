/*
 * Keeps one MDelay component that survives scene loads. Instance creates it on first access on a
 * new GameObject marked DontDestroyOnLoad. Start destroys the GameObject of any other copy, and
 * OnDestroy stops the component's coroutines.
 */
using UnityEngine;

namespace Caldavo
{
    [DisallowMultipleComponent]
    [ExecuteInEditMode]
    public class MDelay : MonoBehaviour
    {
        #region Methods
        private static MDelay _instance;
        public static MDelay Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                var dspSchedulerHolder = new GameObject("MDelay");
                DontDestroyOnLoad(dspSchedulerHolder);
                _instance = dspSchedulerHolder.AddComponent<MDelay>();
                return _instance;
            }
        }


		void Start()
        {
            // Only a copy other than the stored instance is removed. When _instance is still null,
            // this component is kept but not recorded as the instance.
            if (_instance != null && _instance != this)
            {
                Destroy(this.gameObject);
            }
        }
        
		void OnDestroy()
		{
            StopAllCoroutines();
        }

		#endregion
	}
}
