using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the colour of the UI graphic on the same object.
    /// </summary>
    public class LerpToggleGraphic<T> : LerpToggleTransformBase where T : UnityEngine.UI.Graphic {

        private T graphic;

        public T Graphic {
            get {
                if (graphic == null) graphic = GetComponent<T>();
                return graphic;
            }
        }

        protected override Color Color {
            get { return Graphic.color; }
            set { Graphic.color = value; }
        }
    }
}
