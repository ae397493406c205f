/*
 * Extension methods that set a Unity layer on a GameObject and walk its transform hierarchy depth
 * first. A callback sets each object's layer and decides whether to descend into its children.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg {
    static class CcgUtil {
        /// <summary>
        /// Card objects are handed to Card.SetLayer and return false, so this walk does not visit
        /// their children. Other objects get the layer directly and the walk continues below them.
        /// </summary>
        static bool defaultSetLayerOverride(GameObject obj, int newLayer) {
            Card card = obj.GetComponent<Card>();
            if (card != null) {
                card.SetLayer(newLayer);
                return false;
            }
            else {
                obj.layer = newLayer;
                return true;
            }
        }

        public static void SetLayerRecursively(this GameObject gameObject, int newLayer, Func<UnityEngine.GameObject, int, bool> setLayerOverride) {
            if (null == gameObject) {
                return;
            }

            if (setLayerOverride(gameObject, newLayer) != false) {
                foreach (Transform _transform in gameObject.transform) {
                    if (null == _transform ) {
                        continue;
                    }
                    SetLayerRecursively(_transform.gameObject, newLayer, setLayerOverride);
                }
            }
        }
        public static void SetLayerRecursively(this GameObject gameObject, int newLayer) {
            SetLayerRecursively(gameObject, newLayer, defaultSetLayerOverride);
        }
    }
}
