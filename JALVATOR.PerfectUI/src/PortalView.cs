using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.PerfectUI {
    /// Shows what is on the other side of a portal. Each portal photographs the view in front of it once
    /// and stores the picture on its ZDO; portals linked to it show that picture inside their opening,
    /// which is measured from the portal's own mesh and softened just inside the frame.
    [HarmonyPatch]
    internal static class PortalView {
        // Size and JPEG quality of the stored picture.
        private const int W = 288, H = 320, Quality = 75;
        private const float ScanEvery = 1f;   // how often portals are checked
        private const float Near = 30f;       // photographed from no further away than this
        private const float Settle = 1.5f;    // seconds a portal must have been seen before it is photographed
        internal static readonly int ViewKey = StringExtensionMethods.GetStableHashCode("jalvator.perfectui.portalview");
        private static readonly int ViewWidthKey = StringExtensionMethods.GetStableHashCode("jalvator.perfectui.portalview.width");

        private static readonly HashSet<TeleportWorld> Portals = new HashSet<TeleportWorld>();   // every active portal we have met
        private static readonly Dictionary<TeleportWorld, float> FirstSeen = new Dictionary<TeleportWorld, float>();
        private static readonly List<TeleportWorld> Dead = new List<TeleportWorld>();
        private static readonly List<Renderer> Hidden = new List<Renderer>();
        private static float _nextScan;
        private static bool _scanned, _failed, _surfaceFailed;

        private static Camera _camera;
        private static RenderTexture _target;
        private static Texture2D _read;

        // The opening is measured from the portal's own mesh, because it differs for every model.
        private const int MeasureRes = 512;
        private const int Close = 12;                      // pixels; gaps in the frame up to about twice this are closed
        private const float Inset = 26f;                   // pixels over which the edge effect fades out
        private sealed class Hole { public Vector2 Min, Size; public int W, H; public float[] Alpha, Inside; }   // Inside: each pixel's distance from the hole's edge
        private static readonly Dictionary<string, Hole> Holes = new Dictionary<string, Hole>();
        private static readonly Dictionary<ZDOID, (byte[] bytes, Texture2D texture)> Raw = new Dictionary<ZDOID, (byte[], Texture2D)>();
        private static readonly Dictionary<(ZDOID, string), (Texture2D raw, Texture2D cut)> Cut = new Dictionary<(ZDOID, string), (Texture2D, Texture2D)>();

        /// Every portal that wakes up is remembered.
        [HarmonyPostfix, HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
        private static void Awake(TeleportWorld __instance) { if (__instance != null) Portals.Add(__instance); }

        internal static void Tick() {
            if (_failed || !ModConfig.PortalView.Value || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanEvery;
            try {
                var player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null) return;
                if (!_scanned) {
                    foreach (var p in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)) Portals.Add(p);
                    _scanned = true;
                }

                Dead.Clear();
                bool capturedThisTick = false;
                foreach (var portal in Portals) {
                    // Null here includes portals Unity has destroyed.
                    if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid()) { Dead.Add(portal); continue; }
                    if (!portal.TryGetComponent<Surface>(out var surface)) portal.gameObject.AddComponent<Surface>();
                    else if (!surface.enabled && !_surfaceFailed) surface.enabled = true;   // bring it back if anything turned it off

                    // At most one capture per scan, so rendering and JPEG encoding cost one frame
                    // a second at most.
                    if (capturedThisTick) continue;                                       // one portal photographed a tick
                    if ((portal.transform.position - player.transform.position).sqrMagnitude > Near * Near) continue;
                    var zdo = portal.m_nview.GetZDO();
                    if (!portal.m_nview.IsOwner()) continue;                      // only the owner writes to the ZDO

                    // Already has a picture of the current size.
                    if (zdo.GetByteArray(ViewKey) != null && zdo.GetInt(ViewWidthKey, 0) == W) continue;

                    // Wait a moment after first seeing it, so its surroundings have loaded.
                    if (!FirstSeen.TryGetValue(portal, out float seen)) { FirstSeen[portal] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - seen < Settle) continue;
                    if (!ZNetScene.instance.IsAreaReady(portal.transform.position)) continue;   // the terrain it would photograph is not there yet

                    // The view in front of this portal; portals linked to it show it.
                    var bytes = Capture(portal);
                    if (bytes != null) { zdo.Set(ViewKey, bytes); zdo.Set(ViewWidthKey, W); }
                    capturedThisTick = true;
                }
                // Removed after the loop, because the set cannot change while it is being
                // enumerated.
                foreach (var p in Dead) { Portals.Remove(p); FirstSeen.Remove(p); }
            } catch (Exception e) { _failed = true; PerfectUIPlugin.Log.LogWarning("Portal view failed: " + e); }
        }

        /// Photographs the view in front of the portal from just past its exit point, at eye height.
        private static byte[] Capture(TeleportWorld portal) {
            var main = Utils.GetMainCamera();
            if (main == null) return null;
            if (_camera == null) {
                var go = new GameObject("JALVATOR_PerfectUI_PortalCamera") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _camera = go.AddComponent<Camera>();
                _camera.enabled = false;                              // rendered by hand only
            }
            if (_target == null) _target = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32) { name = "JALVATOR.PerfectUI.PortalView", hideFlags = HideFlags.HideAndDontSave };
            if (_read == null) _read = new Texture2D(W, H, TextureFormat.RGB24, false) { hideFlags = HideFlags.HideAndDontSave };

            // CopyFrom also copies enabled and target, so both are set again after it.
            _camera.CopyFrom(main);                                   // the player's camera settings
            _camera.enabled = false;
            _camera.targetTexture = _target;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.fieldOfView = 70f;
            _camera.nearClipPlane = 0.3f;
            _camera.farClipPlane = 2000f;
            // The UI, the characters and the effects are left out of the picture.
            int cull = 0;
            foreach (var name in new[] { "UI", "character", "character_net", "character_ghost", "character_noenv", "ghost", "effect" }) {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) cull |= 1 << layer;
            }
            // Starts from the player's own mask, so anything the player cannot see stays out of
            // the picture.
            _camera.cullingMask = main.cullingMask & ~cull;

            var t = portal.transform;
            var ahead = t.forward;
            // Placed at least half a unit past the portal's exit point and 1.7 up, looking the way
            // the portal faces.
            _camera.transform.SetPositionAndRotation(t.position + ahead * Mathf.Max(0.5f, portal.m_exitDistance) + Vector3.up * 1.7f,
                Quaternion.LookRotation(ahead, Vector3.up));

            Hidden.Clear();
            foreach (var c in Character.GetAllCharacters()) {
                if (c == null || (c.transform.position - t.position).sqrMagnitude > 60f * 60f) continue;
                // Only renderers shown now are hidden, and only those are turned back on later, so
                // renderers hidden by something else stay hidden.
                foreach (var r in c.GetComponentsInChildren<Renderer>()) if (r.enabled && !r.forceRenderingOff) { r.forceRenderingOff = true; Hidden.Add(r); }   // culling masks do not reach every renderer
            }

            var saved = RenderTexture.active;
            try {
                _camera.Render();
                RenderTexture.active = _target;
                _read.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
                _read.Apply(false);
            } finally {
                RenderTexture.active = saved;
                _camera.targetTexture = null;
                foreach (var r in Hidden) if (r != null) r.forceRenderingOff = false;
                Hidden.Clear();
            }
            return _read.EncodeToJPG(Quality);
        }

        /// The opening, measured once per kind of portal from its own mesh and closed so it is one piece.
        private static Hole HoleOf(TeleportWorld portal) {
            var prefab = Utils.GetPrefabName(portal.gameObject);
            if (Holes.TryGetValue(prefab, out var cached)) return cached;

            Hole hole = null;
            GameObject scene = null; RenderTexture rt = null; Texture2D image = null; Material material = null;
            try {
                var mr = portal.m_model;
                var mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) return Holes[prefab] = Unmeasured(prefab, "no model mesh");

                // The model and camera share a layer nothing else is drawn on, so the measuring
                // render sees only this mesh; it is also placed far below the world.
                int layer = FreeLayer();
                scene = new GameObject("JALVATOR_PerfectUI_PortalMeasure") { hideFlags = HideFlags.HideAndDontSave };
                scene.transform.position = new Vector3(0, -10000, 0);

                var model = new GameObject("model") { layer = layer };
                model.transform.SetParent(scene.transform, false);
                // The model's transform relative to the portal root, so the measurement comes out
                // in the portal's own space, the space the surface is drawn in.
                var local = portal.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;   // the model's pose, scale and rotation as they are
                model.transform.localPosition = local.GetColumn(3);
                model.transform.localRotation = local.rotation;
                model.transform.localScale = local.lossyScale;
                model.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                material = new Material(Shader.Find("Sprites/Default")) { color = Color.white };
                var drawn = model.AddComponent<MeshRenderer>();
                var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = material;
                drawn.sharedMaterials = mats;
                drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var box = drawn.bounds;
                var centre = box.center - scene.transform.position;
                // Half the larger of width and height, padded 4%, so the square orthographic view
                // holds the whole model with a little empty border.
                float half = Mathf.Max(box.extents.x, box.extents.y) * 1.04f;  // the whole model and a little margin around it

                var cameraObject = new GameObject("camera") { layer = layer };
                cameraObject.transform.SetParent(scene.transform, false);
                // The camera stands 10 units past the model's far face; the far plane below
                // reaches across the full depth with the same margin.
                cameraObject.transform.localPosition = new Vector3(centre.x, centre.y, centre.z + box.extents.z + 10f);   // behind it, looking back across it
                cameraObject.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                var cam = cameraObject.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = half;
                cam.aspect = 1;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.cullingMask = 1 << layer;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = box.extents.z * 2f + 20f;
                cam.allowHDR = false; cam.allowMSAA = false;

                rt = new RenderTexture(MeasureRes, MeasureRes, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                var saved = RenderTexture.active;
                RenderTexture.active = rt;
                image = new Texture2D(MeasureRes, MeasureRes, TextureFormat.RGBA32, false);
                image.ReadPixels(new Rect(0, 0, MeasureRes, MeasureRes), 0, 0, false);
                image.Apply(false);
                RenderTexture.active = saved;
                cam.targetTexture = null;

                var px = image.GetPixels32();
                var filled = new bool[px.Length];
                // Alpha above 64 counts as model; the background is cleared to alpha 0.
                for (int i = 0; i < px.Length; i++) filled[i] = px[i].a > 64;
                float unit = 2f * half / MeasureRes;            // world units per pixel
                // The measuring camera looks along -Z from behind, so image columns increase as
                // local x decreases; left and right in hole.Min are worked out the same mirrored
                // way.
                int ToPx(float ox) => Mathf.RoundToInt((centre.x - ox) / unit + MeasureRes / 2f);      // columns run backwards across it
                int ToPy(float oy) => Mathf.RoundToInt((oy - centre.y) / unit + MeasureRes / 2f);

                var cc = SwirlCentre(portal);
                int cx = Mathf.Clamp(ToPx(cc.x), 0, MeasureRes - 1), cy = Mathf.Clamp(ToPy(cc.y), 0, MeasureRes - 1);

                // The frame with its gaps closed.
                var solidified = Grow(filled, Close);
                // Holes stores null for this prefab, so later calls return the cached null and
                // never measure it again; the portal then shows no picture.
                if (solidified[cy * MeasureRes + cx]) { Holes[prefab] = null; Unmeasured(prefab, $"the swirl's centre ({cx}, {cy}) is on the model"); return null; }

                // Flood outwards from it; reaching the image's edge means the opening is not closed.
                var opened = new bool[px.Length];
                var stack = new Stack<int>(); stack.Push(cy * MeasureRes + cx); opened[cy * MeasureRes + cx] = true;
                while (stack.Count > 0) {
                    int i = stack.Pop(), x = i % MeasureRes, y = i / MeasureRes;
                    // Reaching any border pixel means the closed frame does not enclose the
                    // centre; the neighbour indices below also stay in range only because the fill
                    // stops here first.
                    if (x == 0 || y == 0 || x == MeasureRes - 1 || y == MeasureRes - 1) {
                        Holes[prefab] = null; Unmeasured(prefab, "the opening is not closed all round"); return null;
                    }
                    foreach (var j in new[] { i - 1, i + 1, i - MeasureRes, i + MeasureRes })
                        if (!opened[j] && !solidified[j]) { opened[j] = true; stack.Push(j); }
                }

                // Grown back out to the frame, less the frame's own pixels.
                var grown = Grow(opened, Close);
                var inner = new bool[px.Length];
                int minX = cx, maxX = cx, minY = cy, maxY = cy;
                // Growing the opened area by Close undoes the shrink that closing the gaps caused,
                // and dropping filled pixels keeps the frame itself out of the opening.
                for (int i = 0; i < px.Length; i++) if (grown[i] && !filled[i]) {
                    inner[i] = true;
                    int x = i % MeasureRes, y = i / MeasureRes;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
                // The margin keeps the 3x3 coverage sums inside the image: inner pixels never
                // touch the border, because the flood fill would have failed first.
                minX--; minY--; maxX++; maxY++;                 // one pixel of margin all round
                hole = new Hole { W = maxX - minX + 1, H = maxY - minY + 1 };
                hole.Alpha = new float[hole.W * hole.H];
                for (int y = 0; y < hole.H; y++)
                    for (int x = 0; x < hole.W; x++) {
                        int mx = minX + x, my = minY + y;
                        float cover = 0f;
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dx = -1; dx <= 1; dx++)
                                if (inner[(my + dy) * MeasureRes + mx + dx]) cover += 1f / 9f;
                        // Coverage is the share of a 3x3 block inside the opening, doubled and
                        // capped, so a pixel half covered is already fully opaque; for example 3
                        // of 9 gives 0.67.
                        hole.Alpha[y * hole.W + x] = cover > 0f ? Mathf.Min(1f, cover * 2f) : 0f;
                    }
                // Pixel column maxX is the leftmost in model space, hence left uses maxX and right
                // uses minX; the half pixel widens each side to the pixel's outer edge.
                float left = centre.x - (maxX + 0.5f - MeasureRes / 2f) * unit, right = centre.x - (minX - 0.5f - MeasureRes / 2f) * unit;
                float bottom = centre.y + (minY - 0.5f - MeasureRes / 2f) * unit, top = centre.y + (maxY + 0.5f - MeasureRes / 2f) * unit;
                hole.Min = new Vector2(left, bottom);
                hole.Size = new Vector2(right - left, top - bottom);
                return Holes[prefab] = hole;
            } catch (Exception e) { PerfectUIPlugin.Log.LogWarning("Portal view: could not measure " + prefab + ": " + e.Message); Holes[prefab] = null; return null; }
            finally {
                if (scene != null) UnityEngine.Object.Destroy(scene);
                if (rt != null) rt.Release();
                if (image != null) UnityEngine.Object.Destroy(image);
                if (material != null) UnityEngine.Object.Destroy(material);
            }
        }

        private static Hole Unmeasured(string prefab, string why) {
            PerfectUIPlugin.Log.LogWarning("Portal view: could not measure " + prefab + "'s opening - " + why + "; it shows no picture");
            return null;
        }

        /// Every pixel within r of a set pixel; two passes of a running count, so it does not depend on how wide r is.
        private static bool[] Grow(bool[] set, int r) {
            const int n = MeasureRes;
            var across = new bool[set.Length];
            for (int row = 0; row < n; row++) {
                int run = 0;
                // The window for output i covers set[i-r..i+r]: each step adds the pixel entering
                // on the right and drops the one leaving on the left, so the cost per pixel does
                // not change with r.
                for (int i = -r; i < n; i++) {
                    if (i + r < n && set[row * n + i + r]) run++;
                    if (i - r - 1 >= 0 && set[row * n + i - r - 1]) run--;
                    if (i >= 0) across[row * n + i] = run > 0;
                }
            }
            var both = new bool[set.Length];
            for (int col = 0; col < n; col++) {
                int run = 0;
                // The same window run down each column over the row result, which gives a square
                // of side 2r+1 rather than a disc.
                for (int i = -r; i < n; i++) {
                    if (i + r < n && across[(i + r) * n + col]) run++;
                    if (i - r - 1 >= 0 && across[(i - r - 1) * n + col]) run--;
                    if (i >= 0) both[i * n + col] = run > 0;
                }
            }
            return both;
        }

        /// The middle of the swirl, in the portal's own space.
        private static Vector3 SwirlCentre(TeleportWorld portal) {
            var tf = portal.m_target_found != null ? portal.m_target_found.transform : null;
            var at = tf != null ? (tf.Find("Particle System") ?? tf.Find("portcal_center")) : null;
            return at != null ? portal.transform.InverseTransformPoint(at.position) : new Vector3(0, 1.5f, 0);
        }

        /// A layer nothing is drawn on, for the model to be measured alone.
        private static int FreeLayer() { for (int i = 31; i > 0; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i; return 30; }

        /// The destination's picture cut to the opening: centred and cropped to the opening's aspect,
        /// with the opening's coverage as its alpha.
        private static Texture2D PictureFor(ZDOID id, byte[] bytes, string prefab, Hole hole) {
            // A new byte array for the same ZDO, compared by reference, replaces the decoded
            // texture; the old one is destroyed first.
            if (!Raw.TryGetValue(id, out var picture) || picture.bytes != bytes) {
                if (picture.texture != null) UnityEngine.Object.Destroy(picture.texture);
                var image = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!image.LoadImage(bytes, false)) { UnityEngine.Object.Destroy(image); image = null; }
                picture = (bytes, image);
                Raw[id] = picture;
            }
            if (picture.texture == null) return null;
            // The cut is cached per destination and portal kind and rebuilt only when its source
            // texture changes.
            if (Cut.TryGetValue((id, prefab), out var done) && done.raw == picture.texture) return done.cut;
            if (done.cut != null) UnityEngine.Object.Destroy(done.cut);

            int w = hole.W, h = hole.H;
            float pictureAspect = (float)picture.texture.width / picture.texture.height;
            float windowAspect = hole.Size.x / hole.Size.y;
            // The narrower of the two aspects is cropped: a window narrower than the picture uses
            // a middle slice of its width, otherwise a middle slice of its height.
            float fitX = windowAspect < pictureAspect ? (windowAspect / pictureAspect) : 1f;
            float fitY = windowAspect < pictureAspect ? 1f : (pictureAspect / windowAspect);
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    float cover = hole.Alpha[y * w + x];
                    if (cover <= 0f) { pixels[y * w + x] = new Color32(0, 0, 0, 0); continue; }
                    float u = 0.5f + ((x + 0.5f) / w - 0.5f) * fitX, v = 0.5f + ((y + 0.5f) / h - 0.5f) * fitY;   // centred crop
                    var c = picture.texture.GetPixelBilinear(u, v); c.a = cover;   // soft edge from the opening's coverage
                    pixels[y * w + x] = c;
                }
            var cut = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "JALVATOR.PerfectUI.PortalView" };
            cut.wrapMode = TextureWrapMode.Clamp;
            cut.SetPixels32(pixels);
            cut.Apply(true, true);
            Cut[(id, prefab)] = (picture.texture, cut);
            return cut;
        }

        /// Each pixel's distance from the hole's edge, in pixels, scaled to 0..1 over Inset.
        private static float[] InsideOf(Hole hole) {
            if (hole.Inside != null) return hole.Inside;
            int w = hole.W, h = hole.H;
            var d = new float[w * h];
            // Pixels not fully inside the opening are edge and start at 0; the rest start
            // effectively infinite.
            for (int i = 0; i < d.Length; i++) d[i] = hole.Alpha[i] < 0.99f ? 0f : 1e6f;
            const float diag = 1.4142f;                               // a diagonal step
            // Two passes of an approximate distance transform, forward then backward, with
            // diagonal steps costing about the square root of two.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    if (d[i] == 0f) continue;
                    float v = d[i];
                    if (x > 0) v = Mathf.Min(v, d[i - 1] + 1f);
                    if (y > 0) v = Mathf.Min(v, d[i - w] + 1f);
                    if (x > 0 && y > 0) v = Mathf.Min(v, d[i - w - 1] + diag);
                    if (x < w - 1 && y > 0) v = Mathf.Min(v, d[i - w + 1] + diag);
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1) v = Mathf.Min(v, 1f);   // the picture's own border counts as edge
                    d[i] = v;
                }
            for (int y = h - 1; y >= 0; y--)
                for (int x = w - 1; x >= 0; x--) {
                    int i = y * w + x;
                    if (d[i] == 0f) continue;
                    float v = d[i];
                    if (x < w - 1) v = Mathf.Min(v, d[i + 1] + 1f);
                    if (y < h - 1) v = Mathf.Min(v, d[i + w] + 1f);
                    if (x < w - 1 && y < h - 1) v = Mathf.Min(v, d[i + w + 1] + diag);
                    if (x > 0 && y < h - 1) v = Mathf.Min(v, d[i + w - 1] + diag);
                    d[i] = v;
                }
            // Scaled over Inset pixels: a pixel 13 pixels in gets 0.5, one 26 or more gets 1.
            for (int i = 0; i < d.Length; i++) d[i] = Mathf.Clamp01(d[i] / Inset);
            return hole.Inside = d;
        }

        /// Restores every portal when the mod turns off.
        internal static void Remove() {
            // Destroying each Surface also destroys its mesh, material and child object through
            // OnDestroy.
            foreach (var p in Portals) if (p != null && p.TryGetComponent<Surface>(out var s)) UnityEngine.Object.Destroy(s);
            foreach (var c in Cut.Values) if (c.cut != null) UnityEngine.Object.Destroy(c.cut);
            foreach (var r in Raw.Values) if (r.texture != null) UnityEngine.Object.Destroy(r.texture);
            Cut.Clear(); Raw.Clear(); Holes.Clear();
            if (_camera != null) UnityEngine.Object.Destroy(_camera.gameObject);
            if (_target != null) _target.Release();
            if (_read != null) UnityEngine.Object.Destroy(_read);
            _camera = null; _target = null; _read = null;
            Portals.Clear(); FirstSeen.Clear(); _scanned = false;
        }

        /// The picture, behind and around where the swirl is drawn.
        internal sealed class Surface : MonoBehaviour {
            private const int Cells = 32;
            private static readonly Color Fire = new Color(1f, 0.62f, 0.32f, 1f);

            private TeleportWorld _portal;
            private MeshRenderer _renderer;
            private Material _material;
            private Mesh _mesh;
            private Hole _meshFor;
            private Vector2[] _base, _uv;
            private float[] _inside, _radius;
            private Color[] _colors;
            private float _next, _phase;
            private bool _has;

            private void Awake() { _portal = GetComponent<TeleportWorld>(); _phase = UnityEngine.Random.value * 100f; }   // the edge flutters to its own beat, not to the others'

            private void LateUpdate() {
                try {
                    if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.5f; Refresh(); }
                    if (!_has) return;
                    // The picture fades with the swirl's intensity and is hidden while the swirl
                    // is nearly off.
                    float intensity = _portal.m_target_found != null ? _portal.m_target_found.m_intensity : 0f;   // how far the portal's swirl is showing
                    var cam = Utils.GetMainCamera();
                    bool show = intensity > 0.01f && cam != null;
                    if (_renderer.enabled != show) _renderer.enabled = show;
                    if (!show) return;
                    _material.color = new Color(1, 1, 1, intensity);
                    var t = _renderer.transform;
                    bool behind = Vector3.Dot(cam.transform.position - t.position, transform.forward) < 0f;
                    // From behind the picture is mirrored on x and drawn later, so it reads the
                    // right way round from either side.
                    float flip = behind ? -1f : 1f;            // mirrored when seen from behind
                    if (t.localScale.x != flip) t.localScale = new Vector3(flip, 1f, 1f);
                    int order = behind ? 2 : 0;
                    if (_renderer.sortingOrder != order) _renderer.sortingOrder = order;
                    Animate(Time.time + _phase);
                } catch (Exception e) { if (!_surfaceFailed) PerfectUIPlugin.Log.LogWarning("Portal view failed: " + e); _surfaceFailed = true; enabled = false; }
            }

            /// Turns, zooms and ripples the picture, most where a point is deep inside the opening,
            /// and tints it towards the fire colour near the edge.
            private void Animate(float t) {
                float twist = 0.07f * Mathf.Sin(t * 0.45f), zoom = 1f - 0.035f * (0.5f + 0.5f * Mathf.Sin(t * 0.8f));
                float pulse = 0.85f + 0.15f * Mathf.Sin(t * 6.1f) * Mathf.Sin(t * 2.3f + 1f);   // some flicker in the edge's tint
                for (int i = 0; i < _base.Length; i++) {
                    float keep = _inside[i];                     // 0 at the opening's edge, 1 well inside it
                    var p = _base[i] - new Vector2(0.5f, 0.5f);
                    float r = _radius[i];                        // 0 at the middle, 1 towards the border
                    // Twist and zoom are strongest deep inside and towards the middle, so the
                    // opening's rim stays put.
                    float a = twist * keep * (1f - r);
                    float c = Mathf.Cos(a), s = Mathf.Sin(a);    // turns
                    p = new Vector2(p.x * c - p.y * s, p.x * s + p.y * c);
                    float wobble = 0.006f * keep * Mathf.Sin(r * 22f - t * 2.6f);  // and ripples
                    // The ripple is divided by r so it shifts each point by about the same UV
                    // distance whatever its radius; at the very middle it is left out to avoid
                    // dividing by zero.
                    float z = Mathf.Lerp(1f, zoom, keep) + (r > 0.001f ? wobble / r : 0f);
                    _uv[i] = new Vector2(0.5f, 0.5f) + p * z;
                    float fire = 1f - Mathf.SmoothStep(0, 1, keep);
                    var tint = Color.Lerp(Color.white, Fire * pulse, fire);   // tinted towards the edge
                    tint.a = 1f;
                    _colors[i] = tint;
                }
                _mesh.uv = _uv; _mesh.colors = _colors;
            }

            /// The destination's picture, and the opening to put it in; nothing while one is missing.
            private void Refresh() {
                Texture2D picture = null; Hole hole = null;
                if (ModConfig.PortalView.Value && _portal != null && _portal.m_nview != null && _portal.m_nview.IsValid() && _portal.TargetFound()) {
                    // The picture comes from the portal this one connects to; the destination
                    // photographed itself.
                    var id = _portal.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);   // what this one connects to, not what links back
                    var other = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                    var bytes = other?.GetByteArray(PortalView.ViewKey);   // the destination's own photograph
                    if (bytes != null && bytes.Length > 0 && (hole = PortalView.HoleOf(_portal)) != null)
                        picture = PortalView.PictureFor(id, bytes, Utils.GetPrefabName(gameObject), hole);
                }
                _has = picture != null;
                if (!_has) { if (_renderer != null && _renderer.gameObject.activeSelf) _renderer.gameObject.SetActive(false); return; }
                if (_renderer == null) {
                    // On the effect layer when it exists, which the capture camera culls, so
                    // portal pictures do not show up in other portals' photographs.
                    var go = new GameObject("JALVATOR_PerfectUI_PortalView"); go.layer = LayerMask.NameToLayer("effect") >= 0 ? LayerMask.NameToLayer("effect") : 0;
                    go.transform.SetParent(transform, false);
                    // Turned half round so the quad faces the same way as the opening seen from
                    // the portal's front.
                    go.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                    _mesh = new Mesh { name = "JALVATOR.PerfectUI.PortalView" }; _mesh.MarkDynamic();
                    go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                    _renderer = go.AddComponent<MeshRenderer>();
                    _material = new Material(Shader.Find("Sprites/Default"));
                    _renderer.sharedMaterial = _material;
                    _renderer.sortingOrder = 0;
                    _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _renderer.receiveShadows = false;
                    _renderer.enabled = false;                                          // shown by LateUpdate
                }
                if (_material.mainTexture != picture) _material.mainTexture = picture;
                // The grid is rebuilt only when the hole changes; holes are shared per prefab, so
                // this is a reference compare.
                if (_meshFor != hole) Build(hole);
                _renderer.transform.localPosition = new Vector3(hole.Min.x + hole.Size.x / 2f, hole.Min.y + hole.Size.y / 2f, SwirlCentre(_portal).z);   // centred on the opening, at the swirl's depth
                if (!_renderer.gameObject.activeSelf) _renderer.gameObject.SetActive(true);
            }

            /// A grid the size of the opening, with each point's depth inside it, for Animate.
            private void Build(Hole hole) {
                _meshFor = hole;
                var depth = PortalView.InsideOf(hole);             // each pixel's depth inside the opening
                int n = Cells + 1;
                var verts = new Vector3[n * n];
                _base = new Vector2[n * n]; _uv = new Vector2[n * n]; _inside = new float[n * n]; _radius = new float[n * n]; _colors = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++) {
                        int i = y * n + x; float u = x / (float)Cells, v = y / (float)Cells;
                        verts[i] = new Vector3((u - 0.5f) * hole.Size.x, (v - 0.5f) * hole.Size.y, 0f);
                        _base[i] = _uv[i] = new Vector2(u, v);
                        // Each grid point takes the depth of the nearest hole pixel; clamping
                        // keeps the corners in range.
                        int px = Mathf.Clamp(Mathf.RoundToInt(u * (hole.W - 1)), 0, hole.W - 1), py = Mathf.Clamp(Mathf.RoundToInt(v * (hole.H - 1)), 0, hole.H - 1);
                        _inside[i] = depth[py * hole.W + px];
                        _radius[i] = Mathf.Min(1f, (new Vector2(u - 0.5f, v - 0.5f)).magnitude * 2f);
                        _colors[i] = Color.white;
                    }
                var tris = new int[Cells * Cells * 6]; int ti = 0;
                for (int y = 0; y < Cells; y++)
                    for (int x = 0; x < Cells; x++) {
                        // Two triangles per cell, wound the same way for every cell.
                        int i0 = y * n + x; tris[ti++] = i0; tris[ti++] = i0 + n; tris[ti++] = i0 + 1; tris[ti++] = i0 + 1; tris[ti++] = i0 + n; tris[ti++] = i0 + n + 1;
                    }
                _mesh.Clear(); _mesh.vertices = verts; _mesh.uv = _uv; _mesh.colors = _colors; _mesh.triangles = tris; _mesh.RecalculateBounds();
            }

            private void OnDestroy() {
                if (_renderer != null) UnityEngine.Object.Destroy(_renderer.gameObject);
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
                if (_material != null) UnityEngine.Object.Destroy(_material);
            }
        }
    }
}
