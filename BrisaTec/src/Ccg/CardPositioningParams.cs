using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Placement settings for a card shown with its tooltips: offsets and viewport padding.
    /// </summary>
    public class CardPositioningParams
    {
        public Vector3 TooltipOffset;
        public float CardZOffset;
        public float ViewportPaddingX = 0.02f;
        public float ViewportPaddingYpt;
        public bool AllowNudgeY = true;
    }
}
