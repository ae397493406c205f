/*
 * A lerp toggle with no colour target. Colour reads log an error and return white, and writes only
 * log an error.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class LerpToggleTransform : LerpToggleTransformBase {

        protected override Color Color {
            get {
                XDebug.LogError("Not Supported!");
                return Color.white;
            }
            set {
                XDebug.LogError("Not Supported!");
            }
        }
    }
}
