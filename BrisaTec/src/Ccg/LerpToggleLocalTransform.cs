/*
 * Routes the lerp toggle's position, rotation and scale to the transform's local values, so the
 * values are relative to the parent rather than to the world. This toggle has no colour target.
 * Reading Color logs an error and returns white, and writing it only logs an error.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class LerpToggleLocalTransform : LerpToggle {

        protected override Vector3 Position {
            get {
                return transform.localPosition;
            }
            set {
                transform.localPosition = value;
            }
        }

        protected override Quaternion Rotation {
            get {
                return transform.localRotation;
            }
            set {
                transform.localRotation = value;
            }
        }

        protected override Vector3 LocalScale {
            get {
                return transform.localScale;
            }
            set {
                transform.localScale = value;
            }
        }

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
