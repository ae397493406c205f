/*
 * Base for targeting arrows: holds the anchor and target transforms and a tint, and redraws by
 * calling Update. Begin activates the object and stores values before the first Update; End
 * deactivates it.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class TargetingArrowBase : MonoBehaviour
    {
        public abstract Color TintColor { get; set; }

        protected Transform anchor                                  = null;
        protected Transform stickyTarget                            = null;

        /// <summary>
        /// Assigning Anchor or StickyTarget calls Update at once, so the arrow shows the change
        /// without waiting for the next frame.
        /// </summary>
        public Transform Anchor                                     { get => anchor;          set { anchor= value;        Update(); } }
        public Transform StickyTarget                               { get => stickyTarget;    set { stickyTarget= value;  Update(); } }
        public bool DestroyIfNullTarget                             { get; set; }

        public virtual void Begin(Color tintColor, Transform anchor, Transform optionalStickTarget=null)
        {
            gameObject.SetActive(true);

            TintColor       = tintColor;
            this.anchor     = anchor;
            stickyTarget    = optionalStickTarget;

            Update();
        }

        public virtual void End()
        {
            gameObject.SetActive(false);
        }

        public virtual void Update()
        {

        }
    }
}
