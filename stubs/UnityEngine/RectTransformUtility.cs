// Stand-in for Unity's RectTransformUtility: screen points mapped onto a rect's plane and back. Without a
// camera (overlay canvases) world x and y are screen pixels.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin, direction;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, -100f); direction = Vector3.forward; }
            else
            {
                float halfHeight = cam.orthographic ? cam.orthographicSize : Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float x = (screenPoint.x / cam.pixelWidth * 2f - 1f) * halfHeight * cam.aspect, y = (screenPoint.y / cam.pixelHeight * 2f - 1f) * halfHeight;
                Transform t = cam.transform;
                origin = cam.orthographic ? t.position + t.rotation * new Vector3(x, y, 0f) : t.position;
                direction = cam.orthographic ? t.forward : (t.rotation * new Vector3(x, y, 1f)).normalized;
            }
            Vector3 normal = rect.rotation * Vector3.back;
            float along = Vector3.Dot(direction, normal);
            if (Mathf.Abs(along) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / along;
            if (distance < 0f) return false;
            worldPoint = origin + direction * distance;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
