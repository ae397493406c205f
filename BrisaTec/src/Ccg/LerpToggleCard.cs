using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Fades a card through its face imposter, which is what shows while a card lerps.
    /// </summary>
    public class LerpToggleCard : LerpToggleTransformBase {

        /// <summary>Fading is what this toggle is for, so alpha is on by default.</summary>
        public LerpToggleCard() { AlphaAffected = true; }

        public BaseCard Card;

        protected override Color Color {
            get { return Card != null && Card.Imposter != null ? Card.Imposter.material.color : Color.white; }
            set { if (Card != null && Card.Imposter != null) Card.Imposter.material.color = value; }
        }
    }
}
