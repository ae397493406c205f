/*
 * Pools audio child objects cloned from one hidden template. Idle wrappers sit on a stack, and
 * playing ones sit in an active list once SetActive is called. Get prefers an idle wrapper, then a
 * new clone, and once the cap is reached asks the active list to give one up by priority. Update
 * drives fades for active children, and Quit destroys the template and every child.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    public class SourcePool
    {
        private Stack<SourceWrapper> _stack;
        private ActiveChildList _active;

        private GameObject _prefab;
        private Transform _childRoot;

        public int Available => _stack.Count;
        public int Active => _active.Count;
        /// <summary>
        /// Zero means no limit, because Create only refuses once MaxCapacity is positive and has
        /// been reached.
        /// </summary>
        public int MaxCapacity { get; private set; } = 0;
        public int CreatedObjects { get; private set; } = 0;

        /// <summary>
        /// A negative count becomes 0. The template must exist before the warm-up loop, which
        /// clones maxCount children and parks each one on the idle stack.
        /// </summary>
        public SourcePool(int maxCount = 0)
        {
            MaxCapacity = Mathf.Max(0, maxCount);

            _stack = new Stack<SourceWrapper>(MaxCapacity);
            _active = new ActiveChildList(MaxCapacity);

            GeneratePrefab();

            for (int i = 0; i < maxCount; i++)
            {
                Put(Create());
            }
        }

        public void Update()
        {
            float delta = Time.fixedDeltaTime;

            var children = _active.Elements;

            // FadingUpdate can end in Stop, which calls Put and removes the child from the active
            // list. Walking from the end keeps the indices not yet visited in place when that
            // happens.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                children[i].FadingUpdate(delta);
            }
        }

        public void Quit()
        {
            GameObject.DestroyImmediate(_prefab);

            // Active children are moved onto the stack so that one loop destroys idle and playing
            // children alike.
            foreach (var child in _active.Elements)
            {
                _stack.Push(child);
            }

            while (_stack.Count > 0)
            {
                SourceWrapper child = _stack.Pop();

                // Objects Unity has already destroyed compare equal to null and are skipped.
                if (child == null)
                {
                    continue;
                }

                GameObject.DestroyImmediate(child.gameObject);
            }
        }

        void GeneratePrefab()
        {
            _prefab = new GameObject("MChild_prefab");
            _prefab.transform.parent = MManager.Transform;

            _childRoot = new GameObject("ChildRoot").transform;
            _childRoot.parent = MManager.Transform;

            AudioSource pSource = _prefab.AddComponent<AudioSource>();
            pSource.InitializeForCaldavo();
            // The template's source and filters stay disabled and the template itself stays
            // inactive; Create enables the source on each clone.
            pSource.enabled = false;

            _prefab.AddComponent<AudioLowPassFilter>().enabled = false;
            _prefab.AddComponent<AudioHighPassFilter>().enabled = false;

            _prefab.AddComponent<SourceWrapper>();

            // Lets other code add components to the template before any clone is made, so every
            // clone carries them.
            SourceWrapper.MChildComponentCallback?.Invoke(_prefab);
            _prefab.SetActive(false);
        }

        public SourceWrapper Get(byte priority)
        {
            if (_stack.Count > 0)
            {
                return _stack.Pop();
            }

            SourceWrapper child = Create();

            if (child != null)
            {
                return child;
            }

            // This is reached only when the stack is empty and the cap is hit. The active list
            // picks the wrapper to give up using the requested priority.
            return _active.Steal(priority);
        }

        private SourceWrapper Create()
        {
            if (MaxCapacity > 0 && CreatedObjects >= MaxCapacity)
            {
                return null;
            }

            CreatedObjects++;

            GameObject child = GameObject.Instantiate(_prefab, _childRoot);
            // Pads the counter, so 3 becomes MChild_003 and 42 becomes MChild_042.
            child.name = $"MChild_{(CreatedObjects < 10 ? "00" : "0")}{CreatedObjects}";
            child.SetActive(true);

            SourceWrapper wrapper = child.GetComponent<SourceWrapper>();
            wrapper.Source = child.GetComponent<AudioSource>();
            wrapper.Source.enabled = true;
            wrapper.Lpf = child.GetComponent<AudioLowPassFilter>();
            wrapper.Hpf = child.GetComponent<AudioHighPassFilter>();
            wrapper.ResetState();

            return wrapper;
        }

        public void Put(SourceWrapper item)
        {
            if (item == null)
            {
                return;
            }

            _active.Remove(item);

            // Skips a wrapper that is already on the stack, so a second Put cannot make Get hand
            // out the same child twice.
            if (_stack.Contains(item)) return;
            _stack.Push(item);
        }

        public void SetActive(SourceWrapper item)
        {
            if (!_active.Add(item))
            {
                Debug.LogError("coun't set child active");
            }
        }
    }
}
