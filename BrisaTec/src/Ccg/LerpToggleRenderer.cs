using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the colour of the renderer's material on the same object.
    /// </summary>
    public class LerpToggleRenderer<T> : LerpToggleTransformBase where T : Renderer {

        private T myRenderer;

        protected T TargetRenderer {
            get {
                if (myRenderer == null) myRenderer = GetComponent<T>();
                return myRenderer;
            }
        }

        protected override Color Color {
            get { return TargetRenderer.material.color; }
            set { TargetRenderer.material.color = value; }
        }
    }
}
