using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the blur size of the blur material between 0 and BlurSize; with UseGameDatabaseValues the
    /// time and size come from the game database's UI data.
    /// </summary>
    public class LerpToggleBlur : LerpToggleBase {

        public Material BlurMaterial;
        public float BlurSize = 2f;
        public bool UseGameDatabaseValues;

        protected override void UpdateAffected() {
            if (UseGameDatabaseValues) {
                TransitionSec = GameDatabase.UiData.BlurTime;
                BlurSize = GameDatabase.UiData.BlurSize;
            }
            if (BlurMaterial != null) BlurMaterial.SetFloat("_Size", Mathf.Lerp(0f, BlurSize, ConversionProportion));
        }
    }
}
