// Stand-in for Unity UI's ScrollRect: content moved inside the viewport by normalized position or by its
// anchored position, kept inside the view when clamped; each LateUpdate syncs the scrollbars, hides them when
// the content fits (auto-hide) and reports a moved or resized content to onValueChanged.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Has no drag or scroll-wheel handling, so scrollSensitivity, inertia and velocity never move
    /// the content in this stub, unlike Unity's ScrollRect, which handles drag and scroll events
    /// and applies velocity each LateUpdate.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar m_VerticalScrollbar;
        private Vector2 m_PrevPosition;
        private Rect m_PrevContent, m_PrevView;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (value != null) value.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        private void SetVerticalNormalizedPosition(float value) => SetNormalized(value, 1);

        public void StopMovement() => velocity = Vector2.zero;

        private RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        private void Bounds(out Rect view, out Rect box)
        {
            view = ViewRect.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = ViewRect.InverseTransformPoint(corners[0]), max = min;
            for (int i = 1; i < 4; i++) { Vector2 p = ViewRect.InverseTransformPoint(corners[i]); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            Vector2 excess = Vector2.Max(Vector2.zero, view.size - (max - min));
            min -= Vector2.Scale(excess, content.pivot);
            max += Vector2.Scale(excess, Vector2.one - content.pivot);
            box = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Bounds(out Rect view, out Rect box);
            float hidden = box.size[axis] - view.size[axis];
            if (hidden <= 0.001f) return view.min[axis] > box.min[axis] ? 1f : 0f;
            return (view.min[axis] - box.min[axis]) / hidden;
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(out Rect view, out Rect box);
            float target = view.min[axis] - value * (box.size[axis] - view.size[axis]);
            Vector2 position = content.anchoredPosition;
            position[axis] += target - box.min[axis];
            content.anchoredPosition = position;
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            Bounds(out Rect view, out Rect box);
            // Only Clamped is enforced here, and on both axes even when horizontal or vertical is
            // false; Unity also springs Elastic content back and leaves a disabled axis alone.
            if (movementType == MovementType.Clamped)
            {
                Vector2 position = content.anchoredPosition;
                for (int axis = 0; axis < 2; axis++)
                {
                    float above = view.max[axis] - box.max[axis], below = view.min[axis] - box.min[axis];
                    if (above > 0.001f) position[axis] += above; else if (below < -0.001f) position[axis] += below;
                }
                if (position != content.anchoredPosition) { content.anchoredPosition = position; Bounds(out view, out box); }
            }
            if (m_VerticalScrollbar != null)
            {
                bool overflow = box.height > view.height + 0.01f;
                // AutoHideAndExpandViewport acts like AutoHide in this stub; Unity also resizes
                // the viewport to take the hidden scrollbar's space.
                if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent && m_VerticalScrollbar.gameObject.activeSelf != overflow) m_VerticalScrollbar.gameObject.SetActive(overflow);
                m_VerticalScrollbar.size = box.height > 0f ? Mathf.Clamp01(view.height / box.height) : 1f;
                m_VerticalScrollbar.Set(GetNormalized(1), false);
            }
            if (content.anchoredPosition != m_PrevPosition || box != m_PrevContent || view != m_PrevView)
            {
                m_PrevPosition = content.anchoredPosition;
                m_PrevContent = box;
                m_PrevView = view;
                onValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
            }
        }
    }
}
