// Stands in for the Unity engine's UI graphics: UIVertex, VertexHelper, Graphic, MaskableGraphic, Image, RawImage, GraphicRaycaster.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0, uv1;
        public static UIVertex simpleVert = new UIVertex { normal = new Vector3(0, 0, -1), color = new Color32(255, 255, 255, 255) };
    }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
    }

    /// <summary>Vertices and triangle indices a graphic builds for its mesh.</summary>
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();
        public int currentVertCount => m_Verts.Count;
        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = m_Verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { m_Verts[i] = vertex; }
        public void AddVert(UIVertex v) { m_Verts.Add(v); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; m_Verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void Dispose() { Clear(); }
    }

    /// <summary>A UI element drawn on a canvas: colour, material, mesh built by OnPopulateMesh, pointer hit test.</summary>
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        protected bool m_VertsDirty = true;
        readonly VertexHelper m_VertexHelper = new VertexHelper();

        protected Graphic() { }
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Gives the assigned material, or null if none, where Unity falls back to the default UI
        /// material.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>The colour the last CrossFade asked for (fades finish at once here); the graphic is drawn in color times this.</summary>
        public Color crossFadeColor { get; private set; } = Color.white;
        /// <summary>
        /// Only the flag is set; Unity also queues the graphic for the next canvas update, so here
        /// the mesh changes only when Rebuild(PreRender) is called.
        /// </summary>
        public virtual void SetVerticesDirty() { m_VertsDirty = true; }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
        }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        /// <summary>
        /// Unlike Unity, the mesh is neither run through IMeshModifier components nor handed to a
        /// CanvasRenderer.
        /// </summary>
        protected virtual void UpdateGeometry() { if (rectTransform == null) m_VertexHelper.Clear(); else OnPopulateMesh(m_VertexHelper); }

        /// <summary>A quad over the pixel-adjusted rect, in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Never pixel-adjusted here; Unity snaps the rect to pixels on a pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>True unless a CanvasGroup blocks raycasts or an ICanvasRaycastFilter on the way up refuses the point.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Behaviour b && !b.enabled) continue;
                    if (c is ICanvasRaycastFilter f && !f.IsRaycastLocationValid(sp, eventCamera)) return false;
                    if (c is CanvasGroup g && !ignoreParentGroups) { if (!g.blocksRaycasts) return false; if (g.ignoreParentGroups) ignoreParentGroups = true; }
                }
                if (t.GetComponent<Canvas>() is Canvas cv && cv.overrideSorting) break;
            }
            return true;
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            crossFadeColor = new Color(targetColor.r, targetColor.g, targetColor.b, useAlpha ? targetColor.a : crossFadeColor.a);
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = crossFadeColor; c.a = alpha; crossFadeColor = c; }

        protected override void OnEnable() { base.OnEnable(); SetVerticesDirty(); }
        protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetVerticesDirty(); } }
        /// <summary>Share of the image shown, cut along its width, 0..1.</summary>
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (m_FillAmount == v) return; m_FillAmount = v; SetVerticesDirty(); } }
        /// <summary>
        /// The canvas reference pixels per unit is fixed at 100 here: a 200-pixel-wide sprite at 50
        /// pixels per unit prefers 200 * 100 / 50 = 400, while Unity reads the reference from the
        /// canvas.
        /// </summary>
        float SpriteScale => m_Sprite != null && m_Sprite.pixelsPerUnit > 0 ? 100f / m_Sprite.pixelsPerUnit : 1f;
        public virtual float preferredWidth => m_Sprite != null ? m_Sprite.rect.width * SpriteScale : 0f;
        public virtual float preferredHeight => m_Sprite != null ? m_Sprite.rect.height * SpriteScale : 0f;
        public virtual float minWidth => 0;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            // The cut applies whenever fillAmount is below 1, whereas Unity uses it only for
            // Filled images and offers other fill methods too.
            if (m_FillAmount >= 1f) return;
            Rect r = GetPixelAdjustedRect();
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                UIVertex v = default;
                vh.PopulateUIVertex(ref v, i);
                if (v.position.x > r.xMin) { v.position.x = r.xMin + r.width * m_FillAmount; v.uv0.x = m_FillAmount; }
                vh.SetUIVertex(v, i);
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect.Equals(value)) return; m_UVRect = value; SetVerticesDirty(); } }

        /// <summary>The quad, its texture coordinates mapped into uvRect.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            Rect uv = m_UVRect;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                UIVertex v = default;
                vh.PopulateUIVertex(ref v, i);
                v.uv0 = new Vector2(uv.x + v.uv0.x * uv.width, uv.y + v.uv0.y * uv.height);
                vh.SetUIVertex(v, i);
            }
        }
    }

    /// <summary>Finds the graphics of its canvas under a screen point, topmost (last drawn) first.</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas canvas => GetComponent<Canvas>();
        /// <summary>
        /// A ScreenSpaceCamera canvas without a world camera gets Camera.main here; Unity returns
        /// null for it.
        /// </summary>
        public override Camera eventCamera => canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera != null ? canvas.worldCamera : Camera.main;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            Graphic[] graphics = c.GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam) || !g.Raycast(eventData.position, cam)) continue;
                // depth is the graphic's index in hierarchy order, not the draw depth Unity takes
                // from the canvas renderer.
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = i, sortingOrder = c.sortingOrder, index = resultAppendList.Count, worldPosition = g.transform.position });
            }
        }
    }
}
