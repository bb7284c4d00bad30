using System;
using HarmonyLib;
using Image = UnityEngine.UI.Image;
using CanvasRenderer = UnityEngine.CanvasRenderer;
using Sprite = UnityEngine.Sprite;
using Transform = UnityEngine.Transform;
using RectTransform = UnityEngine.RectTransform;

namespace JALVATOR.PerfectUI {
    // The teleport treatment: while the teleport charges the view zooms in slowly;
    // once it is done a clear hole opens in the black loading screen and grows while
    // the view zooms on, until the scene shows through and the screen fades away.
    [HarmonyPatch]
    internal static class TeleportFx {
        // The zoom-in while covered, its ease, and how long the hole takes to open.
        private const float Grow = 0.2f;
        /// <summary>
        /// The zoom eases as 1 - e^(-3s/GrowTime): after 6 s it has reached about 95% of Grow, a
        /// scale near 1.19.
        /// </summary>
        private const float GrowTime = 6f;
        /// <summary>
        /// Seconds from arrival until the hole is fully open and the screen gone.
        /// </summary>
        private const float ScreenTime = 1.5f;
        // The scale the view reaches as the hole finishes opening.
        private const float ScreenZoom = 10f;
        private static Sprite _holeSprite;
        private static Sprite _capSprite;
        /// <summary>
        /// The screen's alpha drops from 1 to 0 over t 0.8 to 1, i.e. 1.2 s to 1.5 s after arrival.
        /// </summary>
        private const float FadeFrom = 0.8f;
        /// <summary>
        /// The centre disc fades over t 0 to 0.65. Each further swirl layer starts 0.1 later, so
        /// the fourth fades over t 0.3 to 0.95.
        /// </summary>
        private const float CentreFade = 0.65f;
        private const float CentreStagger = 0.1f;
        /// <summary>
        /// The hole plate is 6 screen heights across. Its sprite is clear out to 0.06 of the
        /// plate's half-width and opaque from 0.1, i.e. clear within 0.18 screen heights and black
        /// from 0.30. As the screen scales up, the hole widens with it.
        /// </summary>
        private const float PlateSize = 6f;
        private const float HoleRadius = 0.18f;
        private const float HoleSoft = 0.30f;
        private const float CapRadius = 0.28f;
        /// <summary>
        /// The centre plate is 0.64 screen heights across; its sprite stays opaque out to 0.28,
        /// covering the soft rim of the hole until it fades.
        /// </summary>
        private const float CapSoft = 0.32f;
        private const string HoleName = "JALVATOR_PerfectUI_TeleportHole";
        private const string CapName = "JALVATOR_PerfectUI_TeleportCentre";

        /// <summary>
        /// Seconds since arrival; -1 when the hole is not opening.
        /// </summary>
        private static float _arrived = -1f;
        /// <summary>
        /// The zoom reached while charging; the arrival zoom starts from it.
        /// </summary>
        private static float _zoom = 1f;
        private static bool _teleporting;
        private static bool _failed;
        // The most the arrival clock advances in one frame, so a hitch does not make
        // the hole leap to its end.
        private const float MaxStep = 1f / 30f;
        // The frame the arrival clock was last advanced on.
        private static int _clockFrame = -1;
        // When the zoom-in started.
        private static float _growFrom;

        private static RectTransform _screen;
        private static RectTransform _picture;

        // UpdateBlackScreen runs every frame, whether or not the loading screen is up.
        // The effect follows the teleport state of the player; the hole is switched off
        // whenever a teleport is not arriving, so nothing is left on screen after it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
        private static void Screen(Hud __instance, Player player) {
            try {
                // Switched off or failed: the screen is put back once, since Reset clears _screen.
                if (!ModConfig.TeleportEffect.Value || _failed || __instance.m_loadingScreen == null) {
                    if (_screen != null) Reset();
                    return;
                }
                // Unscaled time, so pausing or a changed time scale does not stall the effect.
                float now = UnityEngine.Time.unscaledTime;
                // A teleport in progress: the animation is showing and the player is alive.
                // When that ends with the player still alive, the arrival starts.
                bool now_teleporting = player != null && player.ShowTeleportAnimation() && !player.IsDead();
                // The arrival clock advances only on the first call of a frame.
                bool first_in_frame = _clockFrame != UnityEngine.Time.frameCount;
                _clockFrame = UnityEngine.Time.frameCount;
                float delta = UnityEngine.Mathf.Min(UnityEngine.Time.unscaledDeltaTime, MaxStep);
                // A new teleport restarts the zoom clock and cancels any opening still running.
                if (now_teleporting && !_teleporting) {
                    _growFrom = now;
                    _arrived = -1f;
                }
                // Arrival only if the player is still there and alive; dying ends the teleport
                // without a hole. On the arrival frame the clock stays at 0.
                if (!now_teleporting && _teleporting && player != null && !player.IsDead()) _arrived = 0f;
                else if (_arrived >= 0f && first_in_frame) _arrived += delta;
                _teleporting = now_teleporting;

                _screen = (RectTransform)__instance.m_loadingScreen.transform;
                _picture = __instance.m_loadingImage != null ? __instance.m_loadingImage.rectTransform : null;
                // While charging the screen only zooms; the hole stays off.
                if (now_teleporting) {
                    // The zoom-in, eased off toward its end.
                    _zoom = 1f + Grow * (1f - UnityEngine.Mathf.Exp(-(now - _growFrom) / GrowTime * 3f));
                    Scale(_screen, _zoom);
                    Scale(_picture, 1f);
                    Hole(__instance, false);
                    return;
                }
                if (_arrived < 0f) return; // not holing right now; vanilla fades as it did

                float t = _arrived / ScreenTime;
                if (t >= 1f) {
                    Scale(_screen, 1f);
                    Scale(_picture, 1f);
                    Hole(__instance, false);
                    if (__instance.m_loadingScreen.alpha > 0f) {
                        // Vanilla does not hide an opaque loading screen itself, so a
                        // screen left behind would stay black; ending hides it.
                        __instance.m_loadingScreen.alpha = 0f;
                        __instance.m_loadingScreen.gameObject.SetActive(false);
                    }
                    _arrived = -1f;
                    return;
                }
                Hole(__instance, true, t);
                // The scale runs from _zoom to 10 along t², slow at first: with _zoom 1.19, t =
                // 0.5 gives about 2.03.
                Scale(_screen, _zoom * UnityEngine.Mathf.Pow(ScreenZoom / _zoom, t * t));
                // The screen is kept up while the hole opens.
                if (!__instance.m_loadingScreen.gameObject.activeSelf)
                    __instance.m_loadingScreen.gameObject.SetActive(true);
                // The whole screen fades out over the last part of the opening.
                __instance.m_loadingScreen.alpha =
                    1f - UnityEngine.Mathf.SmoothStep(0f, 1f, (t - FadeFrom) / (1f - FadeFrom));
            } catch (Exception e) {
                // Only the first failure is logged; on the next call _failed makes the screen
                // reset.
                if (!_failed) PerfectUIPlugin.Log.LogWarning("Teleport effect failed: " + e);
                _failed = true;
            }
        }

        // The hole in two black plates over the loading screen's background: a wide
        // plate that is clear in the middle, and a disc over its centre that fades out
        // as the hole opens. The background disc is hidden while they show, and the
        // swirl layers of the teleport bar fade along with the centre.
        // Switched off the instant holing ends.
        private static void Hole(Hud hud, bool on, float t = 0f) {
            Transform root = hud.m_loadingScreen.transform;
            Transform loading_bkg = root.Find("Bkg");
            // The background image is hidden while the plates show and restored when they go.
            if (loading_bkg != null && loading_bkg.TryGetComponent<Image>(out var disc) && disc.enabled == on)
                disc.enabled = !on;
            Transform hole = root.Find(HoleName);
            Transform centre = root.Find(CapName);
            Transform swirl = hud.m_teleportingProgress != null
                ? hud.m_teleportingProgress.transform.Find("Swirl") : null;
            if (!on) {
                if (hole != null && hole.gameObject.activeSelf) hole.gameObject.SetActive(false);
                if (centre != null && centre.gameObject.activeSelf) centre.gameObject.SetActive(false);
                Dissolve(swirl, -1f);
                return;
            }
            // The plates are sized off the screen height.
            float screen = ((RectTransform)root).rect.height;
            if (hole == null) hole = Plate(root, HoleName, HoleSprite());
            if (centre == null) centre = Plate(root, CapName, CapSprite());
            // The hole sits right above the background and the centre above the hole, so both
            // cover the background but stay under the screen's other children.
            int index = loading_bkg != null ? loading_bkg.GetSiblingIndex() : 0;
            if (hole.GetSiblingIndex() != index + 1) hole.SetSiblingIndex(index + 1);
            if (centre.GetSiblingIndex() != index + 2) centre.SetSiblingIndex(index + 2);
            ((RectTransform)hole).sizeDelta = new UnityEngine.Vector2(screen * PlateSize, screen * PlateSize);
            ((RectTransform)centre).sizeDelta = new UnityEngine.Vector2(screen * CapSoft * 2f, screen * CapSoft * 2f);
            if (!hole.gameObject.activeSelf) hole.gameObject.SetActive(true);
            if (!centre.gameObject.activeSelf) centre.gameObject.SetActive(true);
            // The centre fades out as the hole opens.
            centre.GetComponent<CanvasRenderer>().SetAlpha(1f - Gone(t, 0));
            Dissolve(swirl, t);
        }

        /// <summary>
        /// SmoothStep clamps, so each fade holds at 0 before its start and at 1 after its end.
        /// </summary>
        private static float Gone(float t, int i) {
            return UnityEngine.Mathf.SmoothStep(0f, 1f, (t - i * CentreStagger) / CentreFade);
        }

        private static readonly string[] Centre = { "layer1", "layer2", "layer3", "layer4" };

        // The four swirl layers of the teleport bar, faded one after another.
        private static void Dissolve(Transform swirl, float t) {
            if (swirl == null) return;
            for (int i = 0; i < Centre.Length; i++) {
                var layer = swirl.Find(Centre[i]);
                if (layer != null && layer.TryGetComponent<CanvasRenderer>(out var renderer))
                    renderer.SetAlpha(t < 0f ? 1f : 1f - Gone(t, i));
            }
        }

        /// <summary>
        /// A centred black image; the sprite's alpha gives the shape. It must not take clicks.
        /// </summary>
        private static Transform Plate(Transform root, string name, Sprite sprite) {
            var go = new UnityEngine.GameObject(name, typeof(RectTransform));
            go.layer = root.gameObject.layer;
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            rect.anchoredPosition = UnityEngine.Vector2.zero;
            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.color = UnityEngine.Color.black;
            image.raycastTarget = false;
            return rect;
        }

        private static Sprite HoleSprite() {
            // Built once and reused. HideAndDontSave keeps UnloadUnusedAssets from freeing it.
            if (_holeSprite != null) return _holeSprite;
            // A large texture, so the soft edge stays smooth when the plate is scaled up.
            return _holeSprite = Circle("teleporthole", 1024,
                0.06f, CentreStagger, false);
        }

        private static Sprite CapSprite() {
            if (_capSprite != null) return _capSprite;
            // A full disc fading out over its outer edge.
            return _capSprite = Circle("teleportcentre", 256, 0.875f, 1f, true);
        }

        /// <summary>
        /// r is 0 at the centre and 1 at the middle of each edge. Alpha changes between inner and
        /// outer, so outer must exceed inner or the division fails.
        /// </summary>
        private static Sprite Circle(string name, int size, float inner, float outer, bool disc) {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false) {
                name = "JALVATOR.PerfectUI." + name,
                filterMode = UnityEngine.FilterMode.Bilinear,
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                hideFlags = UnityEngine.HideFlags.HideAndDontSave,
            };
            var px = new UnityEngine.Color32[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                    float r = UnityEngine.Mathf.Sqrt(u * u + v * v);
                    // Between the inner and the outer radius a disc turns from opaque to
                    // clear, and any other circle from clear to opaque.
                    float gone = UnityEngine.Mathf.SmoothStep(0f, 1f, (r - inner) / (outer - inner));
                    float a = disc ? 1f - gone : gone;
                    // White pixels, so the Image colour alone sets the tint; only alpha varies.
                    px[y * size + x] = new UnityEngine.Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // No mipmaps, and the pixel copy in memory is released once uploaded.
            tex.Apply(false, true);
            var sprite = UnityEngine.Sprite.Create(tex,
                new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(0.5f, 0.5f));
            sprite.name = tex.name;
            sprite.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Writes only when the scale differs, so quiet frames leave the transform untouched.
        /// </summary>
        private static void Scale(RectTransform rt, float s) {
            if (rt != null && UnityEngine.Mathf.Abs(rt.localScale.x - s) > 0.0001f)
                rt.localScale = new UnityEngine.Vector3(s, s, 1f);
        }

        // Puts the loading screen back as vanilla had it, with the plates removed.
        internal static void Reset() {
            Scale(_screen, 1f);
            Scale(_picture, 1f);
            var hud = Hud.instance;
            if (hud != null && hud.m_loadingScreen != null) {
                // Restores the background image and the swirl before the plates are destroyed.
                Hole(hud, false);
                foreach (var name in new[] { HoleName, CapName }) {
                    var plate = hud.m_loadingScreen.transform.Find(name);
                    if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);
                }
            }
            _picture = null;
            _screen = null;
            // The next teleport starts from a clean state; _zoom is recomputed while charging.
            _arrived = -1f;
            _teleporting = false;
        }
    }
}
