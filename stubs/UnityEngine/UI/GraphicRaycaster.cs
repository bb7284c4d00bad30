// Stand-in for Unity UI's GraphicRaycaster: finds the raycast-target graphics of its canvas under a screen
// point (inside every RectMask2D above them, not under a canvas group that blocks no raycasts), later drawn first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get { Canvas c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || !Hit(g.transform, eventData.position)) continue;
                // depth here is the index in hierarchy order and the list is left unsorted,
                // whereas Unity orders hits by each graphic's depth, deepest first.
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = i, sortingOrder = canvas != null ? canvas.sortingOrder : 0 });
            }
        }

        private bool Hit(Transform t, Vector2 point)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, point, eventCamera)) return false;
            for (; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.blocksRaycasts) return false;
                if (t.GetComponent<RectMask2D>() is RectMask2D m && m.enabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, point, eventCamera)) return false;
                if (t == transform) break;
            }
            return true;
        }
    }
}
