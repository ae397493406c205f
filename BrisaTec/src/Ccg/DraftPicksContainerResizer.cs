/*
 * Sets a layout element's minimum width and height by interpolating from sizeDeltaOff to
 * sizeDeltaOn by the inherited conversionProportion; with no layout element assigned, updates do
 * nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DraftPicksContainerResizer : LerpToggleBase
    {
        public RectTransform RectTransform { get; private set; }

        public LayoutElement layoutElement;
        public Vector2 sizeDeltaOn;
        public Vector2 sizeDeltaOff;

        private void Awake()
        {
            RectTransform = GetComponent<RectTransform>();
        }

        protected override void UpdateAffected()
        {
            if (layoutElement != null)
            {
                Vector2 dimensions = Vector2.Lerp(sizeDeltaOff, sizeDeltaOn, conversionProportion);
                layoutElement.minWidth = dimensions.x;
                layoutElement.minHeight = dimensions.y;
            }
        }
    }
}
