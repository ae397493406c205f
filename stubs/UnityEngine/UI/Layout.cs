// Stands in for the Unity engine's UI auto layout: layout elements, horizontal/vertical layout groups, ContentSizeFitter, AspectRatioFitter, LayoutRebuilder, LayoutUtility.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    /// <summary>Reads a RectTransform's layout sizes: of each value, the one given by the enabled ILayoutElement of highest priority.</summary>
    internal static class LayoutUtility
    {
        public static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float best = defaultValue;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                // Unlike Unity, which reads totals already computed by the layout rebuild, a
                // group's totals are recomputed here on every read.
                if (e is LayoutGroup g) { g.CalculateLayoutInputHorizontal(); g.CalculateLayoutInputVertical(); }
                float v = property(e);
                if (v < 0 || e.layoutPriority < priority) continue;
                if (e.layoutPriority > priority) { best = v; priority = e.layoutPriority; } else if (v > best) best = v;
            }
            return best;
        }
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetLayoutProperty(rect, e => e.minWidth, 0) : GetLayoutProperty(rect, e => e.minHeight, 0);
        public static float GetPreferredSize(RectTransform rect, int axis) =>
            Mathf.Max(GetMinSize(rect, axis), axis == 0 ? GetLayoutProperty(rect, e => e.preferredWidth, 0) : GetLayoutProperty(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetLayoutProperty(rect, e => e.flexibleWidth, 0) : GetLayoutProperty(rect, e => e.flexibleHeight, 0);
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        /// <summary>
        /// These setters only store the value; Unity's also mark the layout for rebuild.
        /// </summary>
        [field: SerializeField] public virtual bool ignoreLayout { get; set; }
        [field: SerializeField] public virtual float minWidth { get; set; } = -1;
        [field: SerializeField] public virtual float minHeight { get; set; } = -1;
        [field: SerializeField] public virtual float preferredWidth { get; set; } = -1;
        [field: SerializeField] public virtual float preferredHeight { get; set; } = -1;
        [field: SerializeField] public virtual float flexibleWidth { get; set; } = -1;
        [field: SerializeField] public virtual float flexibleHeight { get; set; } = -1;
        [field: SerializeField] public virtual int layoutPriority { get; set; } = 1;
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        readonly Vector2[] m_Total = new Vector2[3];
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected RectTransform rectTransform => transform as RectTransform;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                    if (t is RectTransform r && r.gameObject.activeInHierarchy && !r.GetComponents<ILayoutIgnorer>().Any(i => !(i is Behaviour b && !b.isActiveAndEnabled) && i.ignoreLayout)) list.Add(r);
                return list;
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
        public virtual float minWidth => m_Total[0].x;
        public virtual float preferredWidth => m_Total[1].x;
        public virtual float flexibleWidth => m_Total[2].x;
        public virtual float minHeight => m_Total[0].y;
        public virtual float preferredHeight => m_Total[1].y;
        public virtual float flexibleHeight => m_Total[2].y;
        public virtual int layoutPriority => 0;

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_Total[0][axis] = totalMin; m_Total[1][axis] = totalPreferred; m_Total[2][axis] = totalFlexible;
        }

        /// <summary>Where the block of children starts on the axis, so the alignment places the leftover space.</summary>
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float available = rectTransform.rect.size[axis] - (axis == 0 ? padding.left + padding.right : padding.top + padding.bottom);
            float align = axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
            return (axis == 0 ? padding.left : padding.top) + (available - requiredSpaceWithoutPadding) * align;
        }

        /// <summary>Places the child at pos from the parent's top-left edge on the axis, sized size.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            Vector2 sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd;
            Vector2 ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot.x : -pos - size * (1f - rect.pivot.y);
            rect.anchoredPosition = ap;
        }
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxis(rect, axis, pos, rect.rect.size[axis]);
    }

    /// <summary>Lays children out in a row or a column with spacing, sizing them when it controls their size.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Like the padding and alignment setters above, this stores the value without marking the
        /// layout dirty as Unity does.
        /// </summary>
        [field: SerializeField] public float spacing { get; set; }
        [field: SerializeField] public bool childForceExpandWidth { get; set; } = true;
        [field: SerializeField] public bool childForceExpandHeight { get; set; } = true;
        [field: SerializeField] public bool childControlWidth { get; set; } = true;
        [field: SerializeField] public bool childControlHeight { get; set; } = true;

        void GetChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float pref, out float flex)
        {
            if (!control) { min = pref = child.rect.size[axis]; flex = 0; }
            else { min = LayoutUtility.GetMinSize(child, axis); pref = LayoutUtility.GetPreferredSize(child, axis); flex = LayoutUtility.GetFlexibleSize(child, axis); }
            if (expand) flex = Mathf.Max(flex, 1);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;
            bool control = axis == 0 ? childControlWidth : childControlHeight, expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            bool along = isVertical == (axis == 1);
            float tMin = pad, tPref = pad, tFlex = 0;
            var children = rectChildren;
            for (int i = 0; i < children.Count; i++)
            {
                GetChildSizes(children[i], axis, control, expand, out float min, out float pref, out float flex);
                if (along) { float s = i > 0 ? spacing : 0; tMin += min + s; tPref += pref + s; tFlex += flex; }
                else { tMin = Mathf.Max(min + pad, tMin); tPref = Mathf.Max(pref + pad, tPref); tFlex = Mathf.Max(flex, tFlex); }
            }
            SetLayoutInputForAxis(tMin, Mathf.Max(tMin, tPref), tFlex, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            CalcAlongAxis(axis, isVertical);
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight, expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float inner = size - (axis == 0 ? padding.left + padding.right : padding.top + padding.bottom);
            var children = rectChildren;
            if (isVertical != (axis == 1))
            {
                foreach (var c in children)
                {
                    GetChildSizes(c, axis, control, expand, out float min, out float pref, out float flex);
                    float s = control ? Mathf.Clamp(inner, min, flex > 0 ? inner : pref) : c.rect.size[axis];
                    if (control) SetChildAlongAxis(c, axis, GetStartOffset(axis, s), s); else SetChildAlongAxis(c, axis, GetStartOffset(axis, s));
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float totalMin = axis == 0 ? minWidth : minHeight, totalPref = axis == 0 ? preferredWidth : preferredHeight, totalFlex = axis == 0 ? flexibleWidth : flexibleHeight;
            if (totalFlex == 0 && totalPref < size) pos = GetStartOffset(axis, totalPref - (axis == 0 ? padding.left + padding.right : padding.top + padding.bottom));
            float minToPref = totalMin != totalPref ? Mathf.Clamp01((size - totalMin) / (totalPref - totalMin)) : 0;
            float flexMultiplier = size > totalPref && totalFlex > 0 ? (size - totalPref) / totalFlex : 0;
            foreach (var c in children)
            {
                GetChildSizes(c, axis, control, expand, out float min, out float pref, out float flex);
                float s = Mathf.Lerp(min, pref, minToPref) + flex * flexMultiplier;
                // A child whose size is not controlled sits at the start of its cell, while Unity
                // shifts it within the cell by the child alignment.
                if (control) SetChildAlongAxis(c, axis, pos, s); else SetChildAlongAxis(c, axis, pos);
                pos += s + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    /// <summary>Sizes its own RectTransform to the minimum or preferred size of its layout.</summary>
    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [field: SerializeField] public FitMode horizontalFit { get; set; }
        [field: SerializeField] public FitMode verticalFit { get; set; }

        void Fit(int axis)
        {
            FitMode mode = axis == 0 ? horizontalFit : verticalFit;
            var rt = transform as RectTransform;
            if (mode == FitMode.Unconstrained || rt == null) return;
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis));
        }
        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);
    }

    /// <summary>
    /// Does nothing here; Unity's resizes the RectTransform to keep an aspect ratio.
    /// </summary>
    public class AspectRatioFitter : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>Fits and lays out the whole tree under the transform: horizontal first, then vertical, parents before children.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Apply(layoutRoot, c => c.SetLayoutHorizontal());
            Apply(layoutRoot, c => c.SetLayoutVertical());
        }

        static void Apply(Transform t, System.Action<ILayoutController> action)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var c in t.GetComponents<ILayoutController>().OrderBy(c => c is LayoutGroup ? 1 : 0)) if (!(c is Behaviour b) || b.isActiveAndEnabled) action(c);
            // Recursion reaches every active child, whereas Unity descends only below transforms
            // that have an enabled layout controller.
            foreach (Transform child in t) Apply(child, action);
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            Transform root = rect;
            while (root.parent != null && root.parent.GetComponent<LayoutGroup>() != null) root = root.parent;
            // The rebuild runs at once, where Unity only marks the root and lays it out in the
            // next canvas update.
            ForceRebuildLayoutImmediate(root as RectTransform);
        }
    }
}
