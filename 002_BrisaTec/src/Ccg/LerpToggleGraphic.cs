using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the colour of the UI graphic on the same object.
    /// </summary>
    public class LerpToggleGraphic<T> : LerpToggleTransformBase where T : Graphic {

        private T graphic;

        protected T TargetGraphic {
            get {
                if (graphic == null) graphic = GetComponent<T>();
                return graphic;
            }
        }

        protected override Color Color {
            get { return TargetGraphic.color; }
            set { TargetGraphic.color = value; }
        }
    }
}
