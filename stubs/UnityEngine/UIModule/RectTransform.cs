// Stand-in for the Unity engine (module UI core): RectTransform geometry, Canvas, CanvasGroup and text/sprite types, written from the project's callers.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAlignment { Left, Center, Right }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }
        static readonly Vector2 s_Half = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMin = s_Half, m_AnchorMax = s_Half, m_Pivot = s_Half, m_Anchored, m_SizeDelta = new Vector2(100f, 100f);
        float m_Z;

        Rect ParentRect => m_Parent is RectTransform p ? p.rect : default;
        Vector2 AnchorRef()
        {
            Rect pr = ParentRect;
            return new Vector2(pr.x + pr.width * Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), pr.y + pr.height * Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }
        internal override Vector3 LP
        {
            get { Vector2 r = AnchorRef(); return new Vector3(r.x + m_Anchored.x, r.y + m_Anchored.y, m_Z); }
            set { Vector2 r = AnchorRef(); m_Anchored = new Vector2(value.x - r.x, value.y - r.y); m_Z = value.z; }
        }
        Vector2 Size()
        {
            Canvas c = m_GO?.GetComponent<Canvas>();
            if (c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) return new Vector2(Screen.width, Screen.height) / c.scaleFactor;
            return Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }
        public Rect rect { get { Vector2 s = Size(); return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y); } }
        public Vector2 anchorMin { get => m_AnchorMin; set { if (m_AnchorMin.Equals(value)) return; m_AnchorMin = value; Resized(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { if (m_AnchorMax.Equals(value)) return; m_AnchorMax = value; Resized(); } }
        public Vector2 pivot { get => m_Pivot; set { if (m_Pivot.Equals(value)) return; m_Pivot = value; Resized(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { if (m_SizeDelta.Equals(value)) return; m_SizeDelta = value; Resized(); } }
        public Vector2 anchoredPosition { get => m_Anchored; set { m_Anchored = value; Changed(); } }
        public Vector2 offsetMin
        {
            get => m_Anchored - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta -= d; m_Anchored += Vector2.Scale(d, Vector2.one - m_Pivot); Resized(); }
        }
        public Vector2 offsetMax
        {
            get => m_Anchored + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta += d; m_Anchored += Vector2.Scale(d, m_Pivot); Resized(); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = m_SizeDelta;
            s[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = s;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        void Resized()
        {
            Changed();
            if (ReferenceEquals(m_GO, null)) return;
            foreach (GameObject g in m_GO.Tree(true)) foreach (Component c in g.m_Components.ToArray()) if (c.m_Awoken && !c.m_Destroyed) EngineLoop.Send(c, "OnRectTransformDimensionsChange");
        }
        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (src is RectTransform r) { m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_Pivot = r.m_Pivot; m_Anchored = r.m_Anchored; m_SizeDelta = r.m_SizeDelta; m_Z = r.m_Z; }
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - 1000f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            bool hit = plane.Raycast(ray, out float enter);
            worldPoint = hit ? ray.GetPoint(enter) : Vector3.zero;
            return hit;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            bool hit = ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 w);
            localPoint = hit ? (Vector2)rect.InverseTransformPoint(w) : Vector2.zero;
            return hit;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get => m_Scale; set => m_Scale = value > 0f ? value : m_Scale; }
        float m_Scale = 1f;
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { Canvas root = this; foreach (Canvas c in GetComponentsInParent<Canvas>(true)) root = c; return root; } }
        internal override void EngineOnEnable()
        {
            // worldCamera and planeDistance are never read, so a screen-space camera canvas is
            // placed like an overlay. In Unity, such a canvas with a camera sits planeDistance in
            // front of that camera.
            if (isRootCanvas && renderMode != RenderMode.WorldSpace) transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        float m_Alpha = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }


    /// <summary>
    /// Unlike Unity's RectOffset, there are no horizontal and vertical sums and no Add or Remove
    /// methods.
    /// </summary>
    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Font : Object { }

    /// <summary>
    /// There is no Sprite.Create and the setters are private, so texture stays null, rect stays
    /// empty and pixelsPerUnit stays 100. Unity builds sprites from textures through Sprite.Create.
    /// </summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
    }
}
