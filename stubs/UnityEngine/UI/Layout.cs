// Stand-in for Unity UI's auto layout: layout elements report preferred sizes, layout groups place their active
// children, content size fitters take the preferred size; ForceRebuildLayoutImmediate runs it for a subtree.
using System.Collections.Generic;
using System.Linq;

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
    }

    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public class LayoutElement : EventSystems.UIBehaviour, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, 1);

        private static float Min(RectTransform rect, int axis)
        {
            LayoutElement le = rect.GetComponent<LayoutElement>();
            float v = le != null && le.isActiveAndEnabled ? (axis == 0 ? le.minWidth : le.minHeight) : -1f;
            return v >= 0f ? v : 0f;
        }

        internal static float Preferred(RectTransform rect, int axis)
        {
            LayoutElement le = rect.GetComponent<LayoutElement>();
            float fromElement = le != null && le.isActiveAndEnabled ? (axis == 0 ? le.preferredWidth : le.preferredHeight) : -1f;
            if (fromElement >= 0f) return Mathf.Max(fromElement, Min(rect, axis));
            float best = -1f;
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (c is LayoutGroup g && g.isActiveAndEnabled) best = Mathf.Max(best, g.Preferred(axis));
                else if (c is ILayoutElement e && (!(c is Behaviour b) || b.isActiveAndEnabled)) best = Mathf.Max(best, axis == 0 ? e.preferredWidth : e.preferredHeight);
            }
            return Mathf.Max(best, Min(rect, axis));
        }
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => (RectTransform)transform;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                    if (t is RectTransform r && t.gameObject.activeInHierarchy && !(t.GetComponent<ILayoutIgnorer>() is ILayoutIgnorer ig && ig.ignoreLayout)) list.Add(r);
                return list;
            }
        }

        internal abstract float Preferred(int axis);
        internal abstract void Arrange();

        protected static void Place(RectTransform child, int axis, float pos, float size)
        {
            Vector2 min = child.anchorMin, max = child.anchorMax, ap = child.anchoredPosition, sd = child.sizeDelta;
            float anchor = axis == 0 ? 0f : 1f;
            min[axis] = anchor; max[axis] = anchor;
            sd[axis] = size;
            ap[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchorMin = min; child.anchorMax = max; child.anchoredPosition = ap; child.sizeDelta = sd;
        }

        protected float AlignOffset(int axis, float used)
        {
            float available = rectTransform.rect.size[axis] - (axis == 0 ? padding.horizontal : padding.vertical);
            int a = (int)childAlignment;
            float t = axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
            return (axis == 0 ? padding.left : padding.top) + Mathf.Max(0f, available - used) * t;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }
        internal abstract int MainAxis { get; }

        private float ChildSize(RectTransform child, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            return control ? LayoutUtility.Preferred(child, axis) : child.rect.size[axis];
        }

        internal override float Preferred(int axis)
        {
            List<RectTransform> children = rectChildren;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            if (axis == MainAxis) return pad + children.Sum(c => ChildSize(c, axis)) + spacing * Mathf.Max(0, children.Count - 1);
            return pad + (children.Count == 0 ? 0f : children.Max(c => ChildSize(c, axis)));
        }

        /// <summary>
        /// Leftover main-axis space is never shared out, because childForceExpand and flexible
        /// sizes on the main axis are ignored. Unity stretches children into the spare room.
        /// </summary>
        internal override void Arrange()
        {
            List<RectTransform> children = rectChildren;
            if (reverseArrangement) children.Reverse();
            int main = MainAxis, cross = 1 - main;
            float used = Preferred(main) - (main == 0 ? padding.horizontal : padding.vertical);
            float pos = AlignOffset(main, used);
            float crossAvailable = rectTransform.rect.size[cross] - (cross == 0 ? padding.horizontal : padding.vertical);
            bool expandCross = cross == 0 ? childForceExpandWidth : childForceExpandHeight;
            bool controlCross = cross == 0 ? childControlWidth : childControlHeight;
            foreach (RectTransform c in children)
            {
                float size = ChildSize(c, main);
                Place(c, main, pos, size);
                float crossSize = controlCross && expandCross ? crossAvailable : ChildSize(c, cross);
                Place(c, cross, AlignOffset(cross, crossSize), crossSize);
                pos += size + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 0; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private void Shape(int count, out int columns, out int rows)
        {
            if (constraint == Constraint.FixedColumnCount) { columns = Mathf.Max(1, constraintCount); rows = Mathf.CeilToInt(count / (float)columns); }
            else if (constraint == Constraint.FixedRowCount) { rows = Mathf.Max(1, constraintCount); columns = Mathf.CeilToInt(count / (float)rows); }
            else { columns = Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x))); rows = Mathf.CeilToInt(count / (float)columns); }
        }

        /// <summary>
        /// In Flexible mode the column count comes from the current width. Unity's preferred width
        /// instead assumes ceil(sqrt(count)) columns.
        /// </summary>
        internal override float Preferred(int axis)
        {
            Shape(rectChildren.Count, out int columns, out int rows);
            int n = axis == 0 ? columns : rows;
            return (axis == 0 ? padding.horizontal : padding.vertical) + n * cellSize[axis] + Mathf.Max(0, n - 1) * spacing[axis];
        }

        /// <summary>
        /// childAlignment is ignored and cells start at the padding corner. Unity shifts the whole
        /// grid by the alignment when the grid is smaller than the rect.
        /// </summary>
        internal override void Arrange()
        {
            List<RectTransform> children = rectChildren;
            Shape(children.Count, out int columns, out int rows);
            for (int i = 0; i < children.Count; i++)
            {
                int col = startAxis == Axis.Horizontal ? i % columns : i / rows;
                int row = startAxis == Axis.Horizontal ? i / columns : i % rows;
                if (startCorner == Corner.UpperRight || startCorner == Corner.LowerRight) col = columns - 1 - col;
                if (startCorner == Corner.LowerLeft || startCorner == Corner.LowerRight) row = rows - 1 - row;
                Place(children[i], 0, padding.left + col * (cellSize.x + spacing.x), cellSize.x);
                Place(children[i], 1, padding.top + row * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        /// <summary>
        /// Only PreferredSize resizes here and MinSize does nothing, whereas Unity sizes to the
        /// minimum.
        /// </summary>
        internal void Fit()
        {
            var rect = (RectTransform)transform;
            if (horizontalFit == FitMode.PreferredSize) rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, LayoutUtility.GetPreferredWidth(rect));
            if (verticalFit == FitMode.PreferredSize) rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutUtility.GetPreferredHeight(rect));
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This is empty and queues nothing, so layout only changes through
        /// ForceRebuildLayoutImmediate. Unity rebuilds the marked layout before the next render.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            foreach (Transform child in layoutRoot)
                if (child is RectTransform r) ForceRebuildLayoutImmediate(r);
            foreach (ContentSizeFitter f in layoutRoot.GetComponents<ContentSizeFitter>()) if (f.isActiveAndEnabled) f.Fit();
            foreach (LayoutGroup g in layoutRoot.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) g.Arrange();
        }
    }
}
