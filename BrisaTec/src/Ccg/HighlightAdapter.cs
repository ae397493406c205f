/*
 * Highlight that leaves its GameObject alone and raises OnHighlighted with true for any non-None
 * flags and false for None, doing nothing while OnHighlighted is unassigned.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class HighlightAdapter : Highlight
    {
        public override void SetVisibleStyleFlag(HighlightStyleFlags highlightStyleFlags)
        {
            if(OnHighlighted != null)
                OnHighlighted.Invoke(highlightStyleFlags != HighlightStyleFlags.None);
        }
        
        [System.Serializable]
        public class OnHighlightEvent : UnityEvent<bool> {}

        public OnHighlightEvent OnHighlighted;
    }
}
