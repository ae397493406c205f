/*
 * Declares three rolloff modes and a static, globally settable rolloff factor.
 */
using UnityEngine;
namespace Caldavo {
    public class MAttenuation {
        public enum Rolloff {
            Linear,
            Logarithmic,
            Custom
        }
        public static float RolloffFactor = 1f;
    }
}
