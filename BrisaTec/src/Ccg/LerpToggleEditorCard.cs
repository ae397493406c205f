using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Fades an editor card through its Alpha.
    /// </summary>
    public class LerpToggleEditorCard : LerpToggleTransformBase {

        /// <summary>Fading is what this toggle is for, so alpha is on by default.</summary>
        public LerpToggleEditorCard() { AlphaAffected = true; }

        public BaseEditorCard EditorCard;

        protected override float Alpha {
            get { return EditorCard != null ? EditorCard.Alpha : 0f; }
            set { if (EditorCard != null) EditorCard.Alpha = value; }
        }

        protected override Color Color {
            get { return new Color(1f, 1f, 1f, Alpha); }
            set { Alpha = value.a; }
        }
    }
}
