/*
 * Sets a RectTransform's width, height or both from a single Value by lerping between start and
 * end sizes. Update does work only when Value differs from the last one applied.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class AnimateRectSize : MonoBehaviour 
    {
        public float Value;

        public RectTransform Target;
        public bool AnimateWidth;
        public float WidthStart;
        public float WidthEnd;
        public bool AnimateHeight;
        public float HeightStart;
        public float HeightEnd;

        protected virtual void OnEnable()
        {
            // Falls back to this object's own RectTransform when no target is assigned.
            if (Target == null) 
            {
                Target = GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// NaN makes the first Update always apply the size.
        /// </summary>
        private float lastValue = float.NaN;
        public void Update()
        {
            if (lastValue != Value )
            {
                if (Target != null) 
                {
                    if (AnimateWidth) 
                    {
                        // Mathf.Lerp clamps Value to 0..1, so with width 100→200 a Value of 0.5
                        // gives 150 and a Value of 2 gives 200.
                        Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Lerp(WidthStart, WidthEnd, Value));
                    }
                    if (AnimateHeight)
                    {
                        Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Lerp(HeightStart, HeightEnd, Value));
                    }
                    // Turning the nearest parent LayoutGroup off and on again makes it lay out the
                    // new size.
                    LayoutGroup layoutGroup = Target.GetComponentInParent<LayoutGroup>();
                    if( layoutGroup != null )
                    {
                        layoutGroup.enabled = false;
                        layoutGroup.enabled = true;
                    }
                }
                // Recorded even when Target is null, so a missing target skips this Value until it
                // changes again.
                lastValue = Value;
            }
        }
    }
}
