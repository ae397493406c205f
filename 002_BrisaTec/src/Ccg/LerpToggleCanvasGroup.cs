using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the alpha of the canvas group on the same object; the group has no colour, so only alpha is kept.
    /// </summary>
    public class LerpToggleCanvasGroup : LerpToggleTransformBase {

        private CanvasGroup canvasGroup;

        private CanvasGroup Group {
            get {
                if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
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
