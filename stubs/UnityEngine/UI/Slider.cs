// Stand-in for Unity UI's Slider: a 0..1 value reported to onValueChanged, with the fill and handle rects anchored
// to it along the slider's direction.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        private RectTransform m_FillRect, m_HandleRect;
        private Direction m_Direction;

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                // The range is fixed at 0..1 in this stub, with no minValue, maxValue or
                // wholeNumbers; Unity's Slider clamps to its own min and max and can round to
                // whole numbers.
                float v = Mathf.Clamp01(value);
                if (m_Value == v) return;
                m_Value = v;
                UpdateVisuals();
                onValueChanged.Invoke(v);
            }
        }

        private void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float at = reverse ? 1f - m_Value : m_Value;
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = at; else max[axis] = at;
                m_FillRect.anchorMin = min;
                m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = at;
                m_HandleRect.anchorMin = min;
                m_HandleRect.anchorMax = max;
            }
        }
    }
}
