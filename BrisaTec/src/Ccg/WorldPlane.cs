/*
 * Pans the map plane with pointer drags and rebuilds the visible nodes when an area is shown.
 * ShowArea destroys every child of the node parent, then creates a MapNode for each node in
 * WorldDatabase whose area matches the shown area's guid.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The world map: dragging pans the plane, and a node's GoArea function shows that area's nodes.
    /// </summary>
    public class WorldPlane : SceneSingleton<WorldPlane>
    {
        public MapNode NodePrefab;
        public Transform NodeParent;
        public float DragScale = 0.01f;

        public bool IsDragging { get; private set; }
        public AreaData CurrentArea { get; private set; }

        public void OnBeginDrag(PointerEventData eventData) { IsDragging = true; }

        public void OnDrag(PointerEventData eventData)
        {
            // The drag maps onto the ground plane: screen x stays x and screen y becomes world z,
            // scaled by DragScale. A delta of (100, 50) at 0.01 moves the plane by (1, 0, 0.5).
            transform.position += new Vector3(eventData.delta.x, 0f, eventData.delta.y) * DragScale;
        }

        public void OnEndDrag(PointerEventData eventData) { IsDragging = false; }

        public void ExecuteNodeFunc(NodeData node)
        {
            if (node != null && node.nodefunc == NodeFunc.GoArea) ShowArea(node.Area);
        }

        public void ShowArea(AreaData area)
        {
            CurrentArea = area;
            var parent = NodeParent != null ? NodeParent : transform;
            // Unity's Destroy takes effect at the end of the frame, so the old children still
            // exist while the new nodes are created.
            for (int i = parent.childCount - 1; i >= 0; --i) Destroy(parent.GetChild(i).gameObject);
            // A null area or a missing prefab leaves the area empty: the old nodes are cleared and
            // CurrentArea is still updated.
            if (area == null || NodePrefab == null) return;
            foreach (var node in MTSingleton<WorldDatabase>.Instance.nodedb.byguid.Values)
            {
                // Node data maps x to world x, y to world z and zoffs to height.
                if (node.area == area.guid) Instantiate(NodePrefab).Init(parent, node, new Vector3(node.x, node.zoffs, node.y));
            }
        }
    }
}
