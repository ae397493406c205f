/*
 * Keeps a list of mixer groups in which a group is placed after its output group. It forwards
 * per-frame voice-count updates and global mute changes to each listed group. Quit empties the
 * list.
 */
using System.Collections.Generic;

namespace Caldavo
{
    public class MMixer
    {
        /// <summary>
        /// Mutes every group; the groups' volume is recomputed on change.
        /// </summary>
        public bool Mute
        {
            get
            {
                return _mute;
            }
            set
            {
                _mute = value;
                // Each group's UpdateVolume reads its Mute, which consults MManager.Mixer.Mute, so
                // _mute must be assigned before this loop.
                for (int i = 0; i < _groups.Count; i++)
                {
                    _groups[i].UpdateVolume();
                }
            }
        }

        private bool _mute = false;

        internal void Quit()
        {
            _groups.Clear();
        }

        public void Update()
        {
            if (_groups == null)
            {
                return;
            }

            for (int i = 0; i < _groups.Count; i++)
            {
                _groups[i].UpdateLimit();
            }
        }

        public void AddGroup(MMixerGroup group)
        {
            if (_groups == null)
            {
                _groups = new List<MMixerGroup>();
            }

            if (group == null || _groups.Contains(group))
            {
                return;
            }

            if (group.OutputGroup == null)
            {
                _groups.Insert(0, group);
                return;
            }

            // Subscribe on the output group calls MManager.Mixer.AddGroup for it, registering the
            // parent before the child is placed. The search below inserts right after the parent:
            // for [A, B] with output B, it stops at 1, increments to 2 and inserts at 2. If the
            // parent is absent, the loop ends at Count and the child is appended.
            group.OutputGroup.Subscribe();
            int insertIndex;

            for (insertIndex = 0; insertIndex < _groups.Count; insertIndex++)
            {
                if (_groups[insertIndex] == group.OutputGroup)
                {
                    insertIndex++;
                    break;
                }
            }
            _groups.Insert(insertIndex, group);
        }

        public void RemoveGroup(MMixerGroup group)
        {
            if (group == null)
            {
                return;
            }

            if (_groups == null)
            {
                _groups = new List<MMixerGroup>();
            }

            if(_groups.Contains(group))
            {
                _groups.Remove(group);
            }
        }

        private List<MMixerGroup> _groups = new List<MMixerGroup>();
    }
}
