using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the alpha of the canvas group on the same object; the group has no colour, so only alpha is kept.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class LerpToggleCanvasGroup : LerpToggleTransformBase {

        /// <summary>Fading is what this toggle is for, so alpha is on by default.</summary>
        public LerpToggleCanvasGroup() { AlphaAffected = true; }

        private CanvasGroup canvasGroup;

        private CanvasGroup Group {
            get {
                if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
                return canvasGroup;
            }
        }

        protected override float Alpha {
            get { return Group.alpha; }
            set { Group.alpha = value; }
        }

        protected override Color Color {
            get { return new Color(1f, 1f, 1f, Alpha); }
            set { Alpha = value.a; }
        }
    }
}
