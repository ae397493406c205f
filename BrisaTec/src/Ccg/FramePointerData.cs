/*
 * Caches pointer queries for one frame: a physics raycast from the main camera through the mouse
 * position, and an EventSystem raycast of everything under the mouse. Each query is computed at
 * most once per frame. Current hands out a shared instance and replaces it when Time.frameCount
 * changes, so callers in the same frame reuse results and the next frame starts with empty caches.
 * GetPointerOverObject chooses among the cached UI raycast results. GetPointerOverGameObject
 * instead reads the input module's last pointer event through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class FramePointerData
    {
        /// <summary>
        /// Frame this instance was built for; Current compares it to Time.frameCount to decide
        /// whether to build a new instance.
        /// </summary>
        public readonly int FrameCount;
        private RaycastHit raycastHit;
        /// <summary>
        /// Needed because RaycastHit is a struct with no null state, so a separate flag tells "not
        /// computed yet" apart from a computed miss.
        /// </summary>
        private bool calculatedRaycastHit;
        /// <summary>
        /// Null means not yet computed this frame; the same list object is then returned to every
        /// caller, so changing it changes what later callers see.
        /// </summary>
        private List<RaycastResult> raycastResults;

        private static FramePointerData currentFrameData;
        /// <summary>
        /// Resolved once and kept across frames and instances, so the reflection lookup is not
        /// repeated.
        /// </summary>
        private static MethodInfo getLastPointerEventDataMethodInfo;

        /// <summary>
        /// Singleton instantiation system to calculate this per frame rather than per function call.
        /// </summary>
        private FramePointerData()
        {
            this.FrameCount = Time.frameCount;
        }

        /// <summary>
        /// Gets the object that holds everything for this frame.
        /// </summary>
        public static FramePointerData Current
        {
            get {
                // Example: the first call in frame 100 builds an instance, and later calls in
                // frame 100 get that same one. The first call in frame 101 builds a fresh
                // instance, dropping the cached hit and list.
                if (FramePointerData.currentFrameData == null ||
                    FramePointerData.currentFrameData.FrameCount != Time.frameCount) {
                    FramePointerData.currentFrameData = new FramePointerData();
                }

                return FramePointerData.currentFrameData;
            }
        }

        public RaycastHit GetMainCameraPhysicsRaycastHit()
        {
            if (!this.calculatedRaycastHit)
            {
                // The bool result of Physics.Raycast is discarded, so a miss shows up only as a
                // returned hit with no collider.
                Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out this.raycastHit);
                this.calculatedRaycastHit = true;
            }
            return this.raycastHit;
        }

        public List<RaycastResult> GetRaycastResults()
        {
            if (this.raycastResults == null)
            {
                EventSystem current = EventSystem.current;
                PointerEventData eventData = new PointerEventData(current);
                eventData.position = Input.mousePosition;
                raycastResults = new List<RaycastResult>();
                current.RaycastAll(eventData, this.raycastResults);
            }
            return this.raycastResults;
        }

        /// <summary>
        /// Will get the last 'pointerEvent' for a given pointer id. If the input module is not a PointerInputModule then this returns null.
        /// Internal cached PointerEventData usage requires a cast to a raw type to access.
        /// 
        /// Note: We are using Reflection because this method is designed to be put into the internal API
        /// </summary>
        public PointerEventData GetLastPointerEventData(int id = PointerInputModule.kMouseLeftId)
        {
            var pointerModule = EventSystem.current.currentInputModule as PointerInputModule;

            if (pointerModule == null)
                return null;

            if (FramePointerData.getLastPointerEventDataMethodInfo == null)
            {
                FramePointerData.getLastPointerEventDataMethodInfo = typeof(PointerInputModule).GetMethod("GetLastPointerEventData",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }

            // The pointer id is passed as the single argument to the non-public method.
            return (PointerEventData)FramePointerData.getLastPointerEventDataMethodInfo.Invoke(
                pointerModule, new object[] { id });
        }

        /// <summary>
        /// Given a raycast result with the id from PointerEventData, get its GameObject.
        /// </summary>
        public GameObject GetPointerOverGameObject(int id = PointerInputModule.kMouseLeftId)
        {
            PointerEventData pointerEventData = this.GetLastPointerEventData(id);
            if (pointerEventData == null)
                return null;

            // pointerEnter comes from the input module's own event state, not from this frame's
            // cached raycasts.
            return pointerEventData.pointerEnter;
        }

        /// <summary>
        /// Chooses the nearest raycast result and, on a distance tie, prefers the object that
        /// carries T. The result is T from the chosen object, so it is null when the nearest object
        /// lacks T, even if a farther one has it.
        /// </summary>
        public T GetPointerOverObject<T>() where T: MonoBehaviour
        {
            GameObject pointerOverGameObject = null;
            float distance = Mathf.Infinity;

            foreach (RaycastResult raycastResult in this.GetRaycastResults())
            {
                if (raycastResult.gameObject != null)
                {
                    // Example with hits in order A at 5 (no T), B at 5 (has T), C at 3 (no T): A
                    // is chosen first, B replaces it on the tie, and C replaces B for being
                    // closer. The result is C.GetComponent<T>(), which is null.
                    if (pointerOverGameObject == null || raycastResult.distance < distance)
                    {
                        pointerOverGameObject = raycastResult.gameObject;
                        distance = raycastResult.distance;
                    }
                    else if (Util.XMath.Approximately(raycastResult.distance, distance))
                    {
                        // On a tie the current choice is replaced only when it lacks T and the
                        // candidate has T, so among tied objects the first one carrying T is kept.
                        if (pointerOverGameObject.gameObject.GetComponent<T>() == null &&
                            raycastResult.gameObject.GetComponent<T>() != null)
                        {
                            pointerOverGameObject = raycastResult.gameObject;
                            distance = raycastResult.distance;
                        }
                    }
                }
            }

            if (pointerOverGameObject == null)
            {
                return null;
            }
            else
            {
                return pointerOverGameObject.GetComponent<T>();
            }
        }
    }

    public static class RaycastResultExtensions
    {
        /// <summary>
        /// Linear scan by GameObject equality; returns false for an empty list.
        /// </summary>
        public static bool ContainsGameObject(this List<RaycastResult> results, GameObject obj)
        {
            foreach (RaycastResult result in results)
            {
                if (result.gameObject == obj)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
