using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Adds an alpha blend to the transform and colour blend; alpha defaults to the colour's alpha.
    /// </summary>
    public abstract class LerpToggleTransformBase : LerpToggle {

        public bool AlphaAffected;
        public float AlphaOn = 1f;
        public float AlphaOff;

        protected virtual float Alpha {
            get { return Color.a; }
            set { var c = Color; c.a = value; Color = c; }
        }

        protected override void UpdateAffected() {
            base.UpdateAffected();
            if (AlphaAffected) Alpha = Mathf.Lerp(AlphaOff, AlphaOn, ConversionProportion);
        }
    }
}
