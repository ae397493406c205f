using UnityEngine;

namespace Caldavo
{
    [System.Serializable]
    public class MBank : ScriptableObject
    {
        string _name;
        /// <summary>
        /// Name of the object.
        /// </summary>
        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        int _hash = -1;
        /// <summary>
        /// Hashcode of the name of this object.
        /// </summary>
        public int Hash
        {
            get { return _hash; }
            private set { _hash = value; }
        }

        /// <summary>
        /// Name and Hash are rebuilt from the asset name on every enable, so renaming the asset
        /// changes its hash. Before this runs, Hash stays at -1.
        /// </summary>
        public new virtual void OnEnable()
        {
            _name = base.name;
            int code = MRtpcManager.GetHash(base.name);
            if (_hash != code)
            {
                _hash = code;
            }
        }
    }
}
