/*
 * Shifts the sorting order, and optionally the sorting layer, of every RendererSortOrder, Canvas
 * and ParticleSystemRenderer under a GameObject, then restores the earlier values on Pop. Each
 * push first records the current layer and order of every affected object in an entry, then
 * changes them. Entries live on a SortOrderOverrideStack component that the first push adds to the
 * root. Pops undo entries last in, first out, and the component destroys itself when the stack
 * empties. Small adapter classes give the three component types one interface for reading, writing
 * and refreshing layer and order.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg {
    /// <summary>
    ///     Provide ability to modify the sorting order / sorting layer of the object tree under the GameObject
    ///     that this component is attached to. Keeps a stack of changes. Use the static methods to affect the
    ///     sorting order / sorting layer, then pop to restore those settings.
    /// </summary>
    public class SortOrderOverrideStack : MonoBehaviour {
        /// <summary>
        /// Set just before Destroy, which only takes effect at the end of the frame; GetActive then
        /// skips this component, so a later push in the same frame gets a new one.
        /// </summary>
        private bool IsPendingDestroy;
        /// <summary>
        /// Holds one entry per push; pushes and pops on the same root must be paired.
        /// </summary>
        private Stack<SortOrderOverrideStackEntry> Stack = new Stack<SortOrderOverrideStackEntry>();
        
        /// <summary>
        ///     Increment the sorting order of all the children of the specified GameObject.
        /// </summary>
        /// <param name="root">GameObject whose children to increment.</param>
        public static void PushIncrementSortingOrderRecursively(GameObject root, int delta) {
            // Reuses the root's live stack, so nested pushes on one root stack up on a single
            // component.
            SortOrderOverrideStack sosos = GetOrAdd(root);
            
            var entry = new SortOrderOverrideStackEntry();
            sosos.Stack.Push(entry);
            
            // The true argument includes inactive children, so hidden objects are shifted too and
            // restored on pop. Each object's old values are recorded before the delta is applied.
            foreach (RendererSortOrder childRenderer in root.GetComponentsInChildren<RendererSortOrder>(true)) {
                // The layer flag is false, so pop restores only the order and leaves the current
                // sorting layer as it is.
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(childRenderer), false, true));
                // A relative shift: a child at order 5 pushed with delta 10 ends at 15, and a
                // second push of 3 gives 18.
                childRenderer.orderInLayer += delta;
                childRenderer.UpdateSortOrder();
            }

            foreach (var canvas in root.GetComponentsInChildren<Canvas>(true)) {
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(canvas), false, true));
                canvas.sortingOrder += delta;
            }

            foreach (var ps in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(ps), false, true));
                ps.sortingOrder += delta;
            }
        }
        
        /// <summary>
        ///     Set the sorting layer id and increment the sorting order of all the children of the specified GameObject.
        /// </summary>
        /// <param name="root">GameObject whose children to set.</param>
        public static void PushIncrementSortingOrderRecursively(GameObject root, int sortingLayerId, int delta) {
            // Works like the other overload but also records and overwrites the sorting layer id,
            // so pop restores both layer and order.
            SortOrderOverrideStack sosos = GetOrAdd(root);

            var entry = new SortOrderOverrideStackEntry();
            sosos.Stack.Push(entry);

            foreach (RendererSortOrder childRenderer in root.GetComponentsInChildren<RendererSortOrder>(true)) {
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(childRenderer), true, true));
                childRenderer.SortingLayerID = sortingLayerId;
                childRenderer.orderInLayer += delta;
                childRenderer.UpdateSortOrder();
            }

            foreach (var canvas in root.GetComponentsInChildren<Canvas>(true)) {
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(canvas), true, true));
                canvas.sortingLayerID = sortingLayerId;
                canvas.sortingOrder += delta;
            }

            foreach (var ps in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                entry.Add(new SortOrderOverrideStackEntrySortLayerAndOrder(SortLayerAndOrder.Create(ps), true, true));
                ps.sortingLayerID = sortingLayerId;
                ps.sortingOrder += delta;
            }
        }

        /// <summary>
        /// Undoes the latest push on root; if the root has no active stack, XDebug.Verify flags it
        /// and nothing happens.
        /// </summary>
        public static void Pop(GameObject root) {
            SortOrderOverrideStack sosos = GetActive(root);
            if (XDebug.Verify(sosos != null)) {
                sosos.PopInternal();
            }
        }

        private void PopInternal() {
            if (XDebug.Verify(Stack.Count > 0)) {
                // Entries hold absolute old values, so pops must run in reverse push order: for a
                // canvas at 5 pushed by 10 and then 3, the first pop sets 15 and the second sets
                // 5.
                Stack.Pop().PopAll();
            }

            // The last pop removes the component, so the root carries no stack once no overrides
            // remain.
            if (Stack.Count == 0) {
                IsPendingDestroy = true; // Defensive against asymmetry error that would otherwise make Pop() fail (GameObject still exists until end of frame)
                Object.Destroy(this);
            }
        }
        
        /// <summary>
        /// Returns the first stack component on root that is not marked for destruction, or null if
        /// there is none.
        /// </summary>
        private static SortOrderOverrideStack GetActive(GameObject root) {
            SortOrderOverrideStack[] sosos = root.GetComponents<SortOrderOverrideStack>();
            if (sosos != null) {
                foreach (SortOrderOverrideStack sos in sosos) {
                    if (!sos.IsPendingDestroy) {
                        return sos;
                    }
                }
            }
            
            return null;
        }

        private static SortOrderOverrideStack GetOrAdd(GameObject root) {
            SortOrderOverrideStack sos = GetActive(root);
            
            if (sos == null) {
                sos = root.AddComponent<SortOrderOverrideStack>();
            }

            return sos;
        }
    }
    
    internal class SortOrderOverrideStackEntry {
        /// <summary>
        /// Holds one record for each object changed by a single push.
        /// </summary>
        private List<ISortOrderOverrideStackEntryData> Components = new List<ISortOrderOverrideStackEntryData>();

        public void Add(ISortOrderOverrideStackEntryData data) {
            Components.Add(data);
        }

        public void PopAll() {
            foreach (var sortableLayerAndOrder in Components) {
                sortableLayerAndOrder.Pop();
            }
        }
    }

    /// <summary>
    /// Records one object's layer and order when constructed, which is before the push changes
    /// them.
    /// </summary>
    internal class SortOrderOverrideStackEntrySortLayerAndOrder : ISortOrderOverrideStackEntryData {
        private ISortLayerAndOrder Sortable;

        private int OldSortingLayerId;
        private int OldOrderInLayer;
        /// <summary>
        /// Chosen at push time; pop writes back only the flagged fields.
        /// </summary>
        private bool IsSortingLayerAffected;
        private bool IsOrderInLayerAffected;

        public SortOrderOverrideStackEntrySortLayerAndOrder(ISortLayerAndOrder sortable, bool isSortingLayerAffected, bool isOrderInLayerAffected) {
            Sortable = sortable;
            OldSortingLayerId = sortable.SortingLayerId;
            OldOrderInLayer = sortable.OrderInLayer;
            IsSortingLayerAffected = isSortingLayerAffected;
            IsOrderInLayerAffected = isOrderInLayerAffected;
        }

        public void Pop() {
            // Objects for which ExistsInScene reports false are skipped instead of written to.
            if (Sortable.ExistsInScene) {
                if (IsSortingLayerAffected) {
                    Sortable.SortingLayerId = OldSortingLayerId;
                }

                if (IsOrderInLayerAffected) {
                    Sortable.OrderInLayer = OldOrderInLayer;
                }

                // Gives the wrapped type a chance to refresh after its values are restored; of the
                // three adapters, only the RendererSortOrder one does any work here.
                Sortable.Update();
            }
        }

    }

    /// <summary>
    /// Each overload returns the adapter that matches its component type.
    /// </summary>
    internal static class SortLayerAndOrder {
        public static ISortLayerAndOrder Create(RendererSortOrder mrso) {
            return new SortLayerAndOrderMeshRenderSortOrder(mrso);
        }

        public static ISortLayerAndOrder Create(Canvas canvas) {
            return new SortLayerAndOrderCanvas(canvas);
        }

        public static ISortLayerAndOrder Create(ParticleSystemRenderer psr) {
            return new SortLayerAndOrderParticleSystemRenderer(psr);
        }
    }

    internal class SortLayerAndOrderMeshRenderSortOrder : ISortLayerAndOrder {
        private RendererSortOrder RendererSortOrder;

        public int SortingLayerId { get { return RendererSortOrder.SortingLayerID; } set { RendererSortOrder.SortingLayerID = value; } }
        public int OrderInLayer { get { return RendererSortOrder.orderInLayer; } set { RendererSortOrder.orderInLayer = value; } }

        public SortLayerAndOrderMeshRenderSortOrder(RendererSortOrder mrso) {
            RendererSortOrder = mrso;
        }

        public bool ExistsInScene {
            get { return RendererSortOrder.ExistsInScene(); }
        }

        /// <summary>
        /// Push calls UpdateSortOrder after changing the fields, so pop does the same after
        /// restoring them.
        /// </summary>
        public void Update() {
            RendererSortOrder.UpdateSortOrder();
        }
    }

    internal class SortLayerAndOrderCanvas : ISortLayerAndOrder {
        private Canvas Canvas;

        public int SortingLayerId { get { return Canvas.sortingLayerID; } set { Canvas.sortingLayerID = value; } }
        public int OrderInLayer { get { return Canvas.sortingOrder; } set { Canvas.sortingOrder = value; } }

        public bool ExistsInScene {
            get { return Canvas.ExistsInScene(); }
        }

        public SortLayerAndOrderCanvas(Canvas canvas) {
            Canvas = canvas;
        }

        /// <summary>
        /// Empty: the Canvas fields are set directly, and neither push nor pop runs a separate
        /// refresh step for them.
        /// </summary>
        public void Update() {
            
        }
    }

    internal class SortLayerAndOrderParticleSystemRenderer : ISortLayerAndOrder {
        private ParticleSystemRenderer ParticleSystemRenderer;

        public int SortingLayerId { get { return ParticleSystemRenderer.sortingLayerID; } set { ParticleSystemRenderer.sortingLayerID = value; } }
        public int OrderInLayer { get { return ParticleSystemRenderer.sortingOrder; } set { ParticleSystemRenderer.sortingOrder = value; } }

        public bool ExistsInScene {
            get { return ParticleSystemRenderer.ExistsInScene(); }
        }

        public SortLayerAndOrderParticleSystemRenderer(ParticleSystemRenderer canvas) {
            ParticleSystemRenderer = canvas;
        }

        /// <summary>
        /// Empty for the same reason as the canvas adapter.
        /// </summary>
        public void Update() {
            
        }
    }
}
