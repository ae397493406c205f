/*
 * Highlight that sets LerpToggle.IsOn from whether the flags are non-None instead of toggling its
 * own GameObject.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class LerpToggleHighlight : Highlight
    {
        public LerpToggleBase LerpToggle;

        public override void SetVisibleStyleFlag(HighlightStyleFlags highlightStyleFlags)
        {
            LerpToggle.IsOn = highlightStyleFlags != HighlightStyleFlags.None;
        }
    }
}
