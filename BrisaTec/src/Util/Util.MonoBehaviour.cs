/*
 * Coroutine and component helpers for MonoBehaviour and Transform. Coroutines are tracked through
 * a Coroutine handle passed by ref. Starting happens only while the behaviour is active and
 * enabled, stopping clears the handle, and the single-coroutine variants stop the old handle
 * before storing the new one. All the delayed-action helpers go through one iterator that yields a
 * given instruction and then invokes the action. The rest walk hierarchies for components, destroy
 * objects while nulling the caller's reference, and toggle active state only when it changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Util
{
    public static class MonoBehaviourUtil
    {
        public static void SafeStopCoroutine(this MonoBehaviour obj, ref Coroutine coroutine)
        {
            // Nulling the handle lets the same field be tested and reused later.
            if(coroutine != null)
            {
                obj.StopCoroutine(coroutine);
                coroutine = null;
            }
        }

        public static void SafeStartCoroutine(this MonoBehaviour obj, ref Coroutine coroutine, IEnumerator coroutineProcedure)
        {
            // StartCoroutine on an inactive object logs an error and starts nothing; here the
            // handle is simply left as it was.
            if(obj.isActiveAndEnabled)
            {
                coroutine = obj.StartCoroutine(coroutineProcedure);
            }
        }
        public static void SafeStartSingleCoroutine(this MonoBehaviour obj, ref Coroutine coroutine, IEnumerator coroutineProcedure)
        {
            if (obj.isActiveAndEnabled)
            {
                obj.SafeStopCoroutine(ref coroutine);
                obj.SafeStartCoroutine(ref coroutine, coroutineProcedure);
            }
        }

        public static void SafeDoNextFrame(this MonoBehaviour obj, ref Coroutine coroutine, Action action)
        {
            if(obj.isActiveAndEnabled)
            {
                obj.SafeStopCoroutine(ref coroutine);
                // A null yield instruction resumes on the next frame.
                obj.SafeStartCoroutine(ref coroutine, doActionDelayed(action, null));
            }
        }

        public static Coroutine DoActionDelayed(this MonoBehaviour obj, Action action, YieldInstruction yieldInstruction)
        {
            return obj.StartCoroutine(doActionDelayed(action, yieldInstruction));
        }

        private static IEnumerator doActionDelayed(Action action, YieldInstruction yieldInstruction)
        {
            // When the check fails, one extra frame passes before the yield below.
            if (!XDebug.Verify(action != null))
            {
                yield return null;
            }
            // Null resumes next frame, WaitForEndOfFrame resumes after rendering, and
            // WaitForSeconds resumes after scaled time.
            yield return yieldInstruction;
            action();
        }

        public static Coroutine DoNextFrame(this MonoBehaviour obj, Action action)
        {
            return obj.StartCoroutine(doActionDelayed(action, null));
        }

        public static Coroutine DoAtEndOfFrame(this MonoBehaviour obj, Action action)
        {
            return obj.StartCoroutine(doActionDelayed(action, new WaitForEndOfFrame()));
        }

        public static Coroutine DoAtFixedUpdate(this MonoBehaviour obj, Action action)
        {
            // Reuses the shared WaitForFixedUpdate instance instead of allocating one per call.
            return obj.StartCoroutine(doActionDelayed(action, TempObject.WaitForFixedUpdate));
        }

        public static Coroutine DoAfterDelay(this MonoBehaviour obj, TimeSpan timeSpan, Action action)
        {
            // The TimeSpan is narrowed to float seconds, so 1.5 s becomes 1.5f.
            return DoAfterDelay(obj, (float)(timeSpan.TotalSeconds), action);
        }
        public static Coroutine DoAfterDelay(this MonoBehaviour obj, float delay, Action action)
        {
            var timer = doActionDelayed(action, new WaitForSeconds(delay));
            return timer != null ? obj.StartCoroutine(timer) : null;
        }

        public static void DestroyChildren(this Transform transform)
        {
            // Walks by index from the last child down, reaching each child once.
            for (int i = transform.childCount - 1; i >= 0; --i)
            {
                UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
            }
        }

        public static T GetComponentInParent<T>(this Transform transform, bool activeOnly) where T : Component
        {
            if (transform == null)
            {
                return null;
            }
            // Checks each level from the transform itself upward. With activeOnly, the first
            // object whose own active flag is off ends the search with null, even if a higher
            // ancestor has T.
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current.gameObject == null)
                {
                    return null;
                }
                if(activeOnly && !current.gameObject.activeSelf)
                {
                    return null;
                }
                T component = current.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }

        public static List<T> GetChildrenOfType<T>(this Transform transform)
        {
            var results = new List<T>();
            // Only direct children are searched, with one component per child; T may be an
            // interface because this GetComponent<T> has no constraint.
            foreach (Transform child in transform)
            {
                T component = child.GetComponent<T>();
                if (component != null)
                {
                    results.Add(component);
                }
            }
            return results;
        }

        public static List<T> FindObjectsOfType<T>(bool includeInactive = true)
        {
            var results = new List<T>();
            var activeScene = SceneManager.GetActiveScene();
            foreach (var rootObject in activeScene.GetRootGameObjects())
            {
                // Only the active scene's roots are searched; includeInactive defaults to true, so
                // inactive objects are counted.
                foreach (var element in rootObject.GetComponentsInChildren<T>(includeInactive))
                {
                    results.Add(element);
                }
            }
            return results;
        }

        public static void SafeDestroyGameObject<TObject>(ref TObject obj) where TObject : Component
        {
            if(obj != null)
            {
                // The GameObject is copied to a local because a property cannot be passed by ref;
                // the whole GameObject is destroyed.
                var gameObject = obj.gameObject;
                SafeDestroyObject(ref gameObject);
                obj = null;
            }
        }

        public static void SafeDestroyObject<TObject>(ref TObject obj) where TObject : UnityEngine.Object
        {
            if(obj != null)
            {
                UnityEngine.Object.Destroy(obj);
                obj = null;
            }
        }

        public static void SafeDestroyImmediateObject<TObject>(ref TObject obj, bool allowDestroyingAssets = false) where TObject : UnityEngine.Object
        {
            if (obj != null)
            {
                // Destroys at once rather than at the end of the frame; allowDestroyingAssets must
                // be true to remove assets.
                UnityEngine.Object.DestroyImmediate(obj, allowDestroyingAssets);
                obj = null;
            }
        }

        public static void SetGameObjectActive(this Component component, bool value)
        {
            if (!XDebug.Verify(component != null)) return;
            // SetActive is called only when activeSelf differs. activeSelf ignores parents, so an
            // object under an inactive parent still counts as active here.
            if (component.gameObject.activeSelf != value)
            {
                component.gameObject.SetActive(value);
            }
        }

        public static void SetGameObjectActive(this GameObject go, bool value)
        {
            if (!XDebug.Verify(go != null)) return;
            if (go.activeSelf != value)
            {
                go.SetActive(value);
            }
        }
    }
}
