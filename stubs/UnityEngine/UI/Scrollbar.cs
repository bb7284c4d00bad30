// Stand-in for Unity UI's Scrollbar: a 0..1 value and a handle size, reported to onValueChanged, with the
// handle rect anchored to them.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Has no pointer dragging or numberOfSteps in this stub, so value moves only when set in code,
    /// unlike Unity's Scrollbar, which drags the handle and snaps to steps.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        private float m_Size = 0.2f;
        private RectTransform m_HandleRect;
        private Direction m_Direction;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => m_Value; set => Set(value, true); }

        internal void Set(float input, bool send)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (send) onValueChanged.Invoke(v);
        }

        private void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float start = m_Value * (1f - m_Size);
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[axis] = reverse ? 1f - start - m_Size : start;
            max[axis] = min[axis] + m_Size;
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }
    }
}
