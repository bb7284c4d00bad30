using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI;

// The portal lends its effect while a teleport is underway: the screen zooms into the
// portal, whose ring shatters into four chunks that fall away. Local only; the teleport
// itself, the loading tips and the portal models are untouched.
[HarmonyPatch]
internal static class TeleportFx
{
  // How far the screen swells before the cut (0.2 = one fifth).
  private const Single Grow = 0.2f;
  /// <summary>
  /// A time constant in seconds. Multiplied by 3 in the exponent, the swell reaches about 95% of
  /// Grow after 6 s.
  /// </summary>
  private const Single GrowTime = 6f;
  private const Single ScreenTime = 1.5f;
  /// <summary>
  /// The final screen scale reached at the end of the arrival zoom.
  /// </summary>
  private const Single ScreenZoom = 10f;
  /// <summary>
  /// The share of ScreenTime at which the fade-out begins. With 1.5 s, that is after 1.2 s.
  /// </summary>
  private const Single FadeFrom = 0.8f;

  // The children of Swirl: the four chunks that fall away, in order.
  private static readonly String[] Centre = ["layer1", "layer2", "layer3", "layer4"];

  private const Single CentreFade = 0.65f;  // how long one chunk takes to fall away
  private const Single CentreStagger = 0.1f; // gap between chunks starting to fall
  private const Single PlateSize = 6f;      // the hole plate, in screen heights
  private const Single HoleRadius = 0.18f;  // where the hole is fully open
  private const Single HoleSoft = 0.3f;     // where it closes again
  private const Single CapRadius = 0.28f;   // the cap hides as it does
  private const Single CapSoft = 0.32f;

  private const String HoleName = "JALVATOR_PerfectUI_TeleportHole";
  private const String CapName = "JALVATOR_PerfectUI_TeleportCentre";
  private static Sprite? _holeSprite;
  private static Sprite? _capSprite;

  private static Boolean _teleporting;
  private static Boolean _failed;
  /// <summary>
  /// Caps the arrival step at one frame of 30 fps, so a long frame cannot skip most of the 1.5 s
  /// zoom.
  /// </summary>
  private const Single MaxStep = 1f / 30f;   // no jump out of a hitch
  private static Single _growFrom;           // when the swell began
  private static Single _arrived = -1f;      // the zoom's timer once arrival lifts it (-1: off)
  private static Single _zoom = 1f;
  private static Int32 _clockFrame = -1;
  private static RectTransform? _screen;
  private static RectTransform? _picture;

  // Hud.UpdateBlackScreen runs every Update with `player` null when no teleport is in
  // progress; it drives the screen's alpha from the shared timer.
  [HarmonyPostfix]
  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
  private static void Screen(Hud __instance, Player player)
  {
    try
    {
      // Switching off, or a failure earlier on, puts the screen back once and stops here.
      if (!ModConfig.TeleportEffect.Value || _failed || __instance.m_loadingScreen == null)
      {
        if (_screen != null)
          Reset();

        return;
      }

      Single now = Time.unscaledTime;
      Boolean teleporting = player != null && player.ShowTeleportAnimation() && !player.IsDead();
      // The postfix can run more than once in a frame, and the arrival clock should advance only
      // once per frame.
      Boolean newClock = _clockFrame != Time.frameCount;

      _clockFrame = Time.frameCount;

      Single step = Mathf.Min(Time.unscaledDeltaTime, MaxStep);

      if (teleporting && !_teleporting)
      {
        _growFrom = now;         // the teleport got under way
        _arrived = -1f;
      }

      // Arrival counts only when the player is still alive. A death mid-teleport leaves _arrived
      // off, so the game's own screen handling takes over.
      if (!teleporting && _teleporting && player != null && !player.IsDead())
        _arrived = 0f;           // arrived: the zoom does the clearing away
      else if (_arrived >= 0f && newClock)
        _arrived += step;

      _teleporting = teleporting;
      _screen = (RectTransform)__instance.m_loadingScreen.transform;
      _picture = __instance.m_loadingImage != null ? __instance.m_loadingImage.rectTransform : null;

      if (teleporting)
      {
        // Swelling: an ease-out press that settles around the 1.2 reached by the cut.
        _zoom = 1f + Grow * (1f - Mathf.Exp(-(now - _growFrom) / GrowTime * 3f));
        Scale(_screen, _zoom);
        Scale(_picture, 1f);
        Hole(__instance, false);        // the picture covers the world as usual
      }
      else if (_arrived >= 0f)
      {
        // t runs from 0 to 1 over ScreenTime. The scale runs from _zoom to ScreenZoom on a t²
        // curve, so it starts slow. From 1.2 at t = 0.5, for example, the scale is
        // 1.2·(10/1.2)^0.25, about 2.04.
        Single t = _arrived / ScreenTime;

        if (t >= 1f)
        {
          // Done: clear, let go of the screen, and hand the plates back.
          Scale(_screen, 1f);
          Scale(_picture, 1f);
          Hole(__instance, false);

          // Forces the screen shut, because the game stopped showing it when the teleport ended.
          if (__instance.m_loadingScreen.alpha > 0f)
          {
            __instance.m_loadingScreen.alpha = 0f;
            __instance.m_loadingScreen.gameObject.SetActive(false);
          }

          _arrived = -1f;
        }
        else
        {
          Hole(__instance, true, t);
          Scale(_screen, _zoom * Mathf.Pow(ScreenZoom / _zoom, t * t));

          // The game may hide the screen once the teleport ends, so it is shown again for the
          // zoom.
          if (!__instance.m_loadingScreen.gameObject.activeSelf)
            __instance.m_loadingScreen.gameObject.SetActive(true);

          __instance.m_loadingScreen.alpha = 1f - Mathf.SmoothStep(0f, 1f, (t - FadeFrom) / (1f - FadeFrom));
        }
      }
    }
    catch (Exception ex)
    {
      // Logs only the first failure. After that the effect stays off until the game restarts.
      if (!_failed)
        PerfectUIPlugin.Log.LogWarning($"Teleport effect failed: {ex}");

      _failed = true;
    }
  }

  // The hole plates sit just above the black backdrop, which is hidden while they show.
  private static void Hole(Hud hud, Boolean on, Single t = 0f)
  {
    Transform trans = hud.m_loadingScreen.transform;
    Transform? black = trans.Find("Bkg");
    Image? image;

    // The backdrop is written only when it differs, so it is hidden exactly while the plates show.
    if (black != null && black.TryGetComponent(out image) && image.enabled == on)
      image.enabled = !on;

    Transform? hole = trans.Find(HoleName);
    Transform? cap = trans.Find(CapName);
    Transform? swirl = hud.m_teleportingProgress != null ? hud.m_teleportingProgress.transform.Find("Swirl") : null;

    if (!on)
    {
      if (hole != null && hole.gameObject.activeSelf)
        hole.gameObject.SetActive(false);

      if (cap != null && cap.gameObject.activeSelf)
        cap.gameObject.SetActive(false);

      Dissolve(swirl, -1f);

      return;
    }

    Single height = ((RectTransform)trans).rect.height;

    if (hole == null)
      hole = Plate(trans, HoleName, HoleSprite());

    if (cap == null)
      cap = Plate(trans, CapName, CapSprite());

    // Keeps the hole directly above the backdrop and the cap above the hole. Without a backdrop
    // they go to 1 and 2.
    Int32 below = (black != null ? black.GetSiblingIndex() : 0);

    if (hole.GetSiblingIndex() != below + 1)
      hole.SetSiblingIndex(below + 1);

    if (cap.GetSiblingIndex() != below + 2)
      cap.SetSiblingIndex(below + 2);

    ((RectTransform)hole).sizeDelta = new Vector2(height * PlateSize, height * PlateSize);
    ((RectTransform)cap).sizeDelta = new Vector2(height * CapSoft * 2f, height * CapSoft * 2f);

    if (!hole.gameObject.activeSelf)
      hole.gameObject.SetActive(true);

    if (!cap.gameObject.activeSelf)
      cap.gameObject.SetActive(true);

    // The cap and the ring's chunks die down together, so the hole is clear once the
    // last chunk has gone.
    cap.GetComponent<CanvasRenderer>().SetAlpha(1f - Gone(t, 0));
    Dissolve(swirl, t);
  }

  // How much a chunk has gone by T: all together at first, then one after another.
  private static Single Gone(Single t, Int32 i) =>
      Mathf.SmoothStep(0f, 1f, (t - i * CentreStagger) / CentreFade);

  // Dissolves the portal's own chunks; t < 0 puts them back, for when the picture reappears.
  private static void Dissolve(Transform? swirl, Single t)
  {
    if (swirl == null)
      return;

    for (Int32 i = 0; i < Centre.Length; i++)
    {
      Transform? chunk = swirl.Find(Centre[i]);
      CanvasRenderer? fade;

      if (chunk != null && chunk.TryGetComponent(out fade))
        fade.SetAlpha(t < 0 ? 1f : 1f - Gone(t, i));
    }
  }

  /// <summary>
  /// A black centred plate. The sprite's alpha cuts the shape, so the hole sprite is clear in the
  /// middle and opaque outside.
  /// </summary>
  private static Transform Plate(Transform root, String name, Sprite sprite)
  {
    GameObject go = new(name, typeof(RectTransform));

    go.layer = root.gameObject.layer;

    RectTransform rt = (RectTransform)go.transform;

    rt.SetParent(root, false);
    rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.anchoredPosition = Vector2.zero;

    Image image = go.AddComponent<Image>();

    image.sprite = sprite;
    image.color = Color.black;
    image.raycastTarget = false;   // clicks pass through, as with the picture it covers

    return rt;
  }

  // White, antialiased rings, drawn once; the radii are in plate units.
  private static Sprite HoleSprite() =>
      _holeSprite != null ? _holeSprite
          : _holeSprite = Circle("teleporthole", 1024, HoleRadius / (PlateSize / 2f), HoleSoft / (PlateSize / 2f), false);

  /// <summary>
  /// The cap is 2·CapSoft tall, so its edge falls at 1 and its soft start at 0.28/0.32 = 0.875.
  /// </summary>
  private static Sprite CapSprite() =>
      _capSprite != null ? _capSprite : _capSprite = Circle("teleportcentre", 256, CapRadius / CapSoft, 1f, true);

  private static Sprite Circle(String name, Int32 size, Single inner, Single outer, Boolean disc)
  {
    Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { name = $"JALVATOR.PerfectUI.{name}" };

    texture.filterMode = FilterMode.Bilinear;
    texture.wrapMode = TextureWrapMode.Clamp;
    texture.hideFlags = HideFlags.HideAndDontSave;

    Color32[] pixels = new Color32[size * size];

    for (Int32 y = 0; y < size; y++)
    {
      for (Int32 x = 0; x < size; x++)
      {
        Single dx = (x + 0.5f) / size * 2f - 1f;
        Single dy = (y + 0.5f) / size * 2f - 1f;
        Single d = Mathf.Sqrt(dx * dx + dy * dy);
        // 0 inside the inner radius, 1 past the outer one. Inner must be below outer, or the
        // division breaks.
        Single inside = Mathf.SmoothStep(0f, 1f, (d - inner) / (outer - inner));

        pixels[y * size + x] = new Color32(255, 255, 255, (Byte)((disc ? 1f - inside : inside) * 255f));
      }
    }

    texture.SetPixels32(pixels);
    texture.Apply(false, true);

    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
        SpriteMeshType.FullRect);

    sprite.name = texture.name;
    sprite.hideFlags = HideFlags.HideAndDontSave;

    return sprite;
  }

  private static void Scale(RectTransform? rt, Single s)
  {
    // Changes only on a real difference, which avoids rebuilding the layout every frame.
    if (rt != null && Mathf.Abs(rt.localScale.x - s) > 0.0001f)
      rt.localScale = new Vector3(s, s, 1f);
  }

  // Leaving the game: hand the screen back at its usual size and remove what was added.
  internal static void Reset()
  {
    // Runs even without a Hud, so the cached transforms are always let go of.
    Scale(_screen, 1f);
    Scale(_picture, 1f);

    if (Hud.instance != null && Hud.instance.m_loadingScreen != null)
    {
      Hole(Hud.instance, false);

      foreach (String part in new[] { HoleName, CapName })
      {
        Transform? plate = Hud.instance.m_loadingScreen.transform.Find(part);

        if (plate != null)
          UnityEngine.Object.Destroy(plate.gameObject);
      }
    }

    _picture = null;
    _screen = null;
    _arrived = -1f;
    _teleporting = false;
  }
}
