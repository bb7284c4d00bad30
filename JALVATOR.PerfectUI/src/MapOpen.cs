/*
 * Animates the large map opening out of, and closing back into, the small map. It works as a
 * Harmony prefix and postfix on Minimap.SetMapMode. The prefix stores the old mode, so the postfix
 * acts only on a real change. Begin records the large root's rest pose and the small map's centre
 * and relative size in static fields. Tick, called repeatedly, advances the pose until the
 * duration ends. Stop restores the rest pose. When a close ends, Closed hides the large map and
 * shows the small one.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    internal static class MapOpen
    {
        private static readonly Vector3[] Corners = new Vector3[4];
        private static RectTransform _rt;
        private static CanvasGroup _group;
        private static Vector3 _pos;
        private static Vector3 _scale;
        private static Vector3 _from;
        private static Vector3 _centre;
        private static float _start;
        private static float _fromScale;
        private static bool _running;
        private static bool _closing;

        /// <summary>
        /// Floored at 0.01 seconds so a zero or negative setting cannot divide by zero in Tick.
        /// </summary>
        private static float Duration => Mathf.Max(0.01f, ModConfig.MapOpenSeconds.Value);

        private static void Prefix(Minimap __instance, out Minimap.MapMode __state)
        {
            __state = __instance.m_mode;
        }

        private static void Postfix(Minimap __instance, Minimap.MapMode mode, Minimap.MapMode __state)
        {
            if (!ModConfig.MapOpenAnimation.Value || __instance.m_largeRoot == null || __instance.m_smallRoot == null || mode == __state) return;

            try
            {
                if (mode == Minimap.MapMode.Large)
                {
                    Stop();
                    Begin(__instance, false);
                    return;
                }
                // On closing, the large root is switched back on so it can shrink visibly, and the
                // small root is hidden until Closed restores it. If Begin bailed out because the
                // root has no parent, nothing runs and the large root is hidden again at once.
                if (__state == Minimap.MapMode.Large)
                {
                    Stop();
                    __instance.m_largeRoot.SetActive(true);
                    Begin(__instance, true);
                    if (!_running) __instance.m_largeRoot.SetActive(false);
                    else __instance.m_smallRoot.SetActive(false);
                }
            }
            catch (System.Exception error)
            {
                PerfectUIPlugin.Log.LogError("Map open / close animation failed: " + error);
            }
        }

        private static void Begin(Minimap map, bool closing)
        {
            _rt = (RectTransform)map.m_largeRoot.transform;
            Transform space = _rt.parent;
            if (space == null) return;

            _group = _rt.GetComponent<CanvasGroup>() ?? Look.Revert.Add<CanvasGroup>(_rt.gameObject);

            _pos = _rt.localPosition;
            _scale = _rt.localScale;
            _rt.GetWorldCorners(Corners);
            Vector3 large0 = space.InverseTransformPoint(Corners[0]);
            Vector3 large2 = space.InverseTransformPoint(Corners[2]);
            _centre = (large0 + large2) / 2f;
            float large = Mathf.Abs(large2.x - large0.x);

            ((RectTransform)map.m_smallRoot.transform).GetWorldCorners(Corners);
            Vector3 small0 = space.InverseTransformPoint(Corners[0]);
            Vector3 small2 = space.InverseTransformPoint(Corners[2]);
            _from = (small0 + small2) / 2f;
            // The start scale is the small-to-large width ratio: a 200-wide small map and a
            // 1000-wide large map give 0.2. It is clamped to 0.05..1, and 0.2 is used when the
            // large width is 1 or less.
            _fromScale = large > 1f ? Mathf.Clamp(Mathf.Abs(small2.x - small0.x) / large, 0.05f, 1f) : 0.2f;

            _closing = closing;
            // Unscaled time keeps the animation moving even when Time.timeScale is zero.
            _start = Time.unscaledTime;
            _running = true;
            Pose(closing ? 1f : 0f);
        }

        internal static void Tick()
        {
            if (!_running) return;

            if (_rt == null)
            {
                _running = false;
                return;
            }

            float elapsed = Mathf.Clamp01((Time.unscaledTime - _start) / Duration);
            Pose(_closing ? 1f - elapsed : elapsed);
            if (elapsed < 1f) return;

            // The closing flag is read before Stop, because Closed must run only after a close,
            // never after an open.
            bool closing = _closing;
            Stop();
            if (closing) Closed();
        }

        private static void Closed()
        {
            Minimap map = Minimap.instance;
            // Skips the cleanup if the map was reopened meanwhile; the small root is shown only
            // when the mode is Small, not in any other mode.
            if (map == null || map.m_mode == Minimap.MapMode.Large) return;
            if (_rt != null) _rt.gameObject.SetActive(false);
            if (map.m_smallRoot != null && map.m_mode == Minimap.MapMode.Small) map.m_smallRoot.SetActive(true);
        }

        private static void Pose(float t)
        {
            // Ease-out cubic: t = 0.5 gives 1 - 0.125 = 0.875, so most of the motion happens
            // early.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float size = Mathf.Lerp(_fromScale, 1f, eased);
            Vector3 centre = Vector3.Lerp(_from, _centre, eased);
            _rt.localScale = new Vector3(_scale.x * size, _scale.y * size, _scale.z);
            // Scales the offset from the rest centre to the pivot, so the scaled map stays centred
            // on the lerped point.
            _rt.localPosition = centre - (_centre - _pos) * size;
            // The map is fully opaque after the first third of the open; on a close it fades out
            // only in the last third.
            _group.alpha = Mathf.Clamp01(t * 3f);
        }

        private static void Stop()
        {
            if (!_running) return;
            _running = false;
            if (_rt == null) return;
            _rt.localScale = _scale;
            _rt.localPosition = _pos;
            if (_group != null) _group.alpha = 1f;
        }

        internal static void Remove()
        {
            // A close still in flight is finished through Closed, so the map is not left with both
            // roots in the wrong state.
            bool closing = _running && _closing;
            Stop();
            if (closing) Closed();
        }
    }
}
