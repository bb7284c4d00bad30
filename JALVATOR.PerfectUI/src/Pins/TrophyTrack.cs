/*
 * Lets the player pin trophy hunts and shows an info card over creatures they aim at. Harmony
 * patches cover inventory right-clicks and creature hover text. Tick uses per-frame timing and is
 * called from outside this class; it picks the aimed creature, handles the Use button and drives
 * the Plate and AimRing widgets. The aim state (_aiming, _aimStart, _kept), the widgets and the
 * trophy cache are static, so every path here shares them. Remove tears down both widgets and
 * clears that state. Pin state lives in Pinned, and drop odds come from TrophyOdds.
 */
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Windows;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Pins;

// Trophy hunts from the inventory and the world: right-clicking a trophy, or pressing Use on a wild
// creature, toggles the pin for that trophy. The trophy is taken from the creature's own drop table and
// only the first huntable drop counts; bosses are never trackable.
// Crouching and holding aim on a creature for CreatureAimSeconds keeps a plate over it with health,
// distance, trophy odds and taming state, and an aim ring fills while the aim is held.
internal static class TrophyTrack
{
    private const float VanillaReach = 50f;

    // target prefab name -> trophy prefab name, "" when the creature drops none
    private static readonly Dictionary<string, string> TrophyOf = new();
    /// <summary>
    /// Shared buffer for RaycastNonAlloc in FarCreature, reused so each ray allocates nothing; hits
    /// past the 32nd are not reported.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    /// <summary>
    /// A value of -1 means the layer mask has not been built yet; FarCreature builds it on its
    /// first call and keeps it.
    /// </summary>
    private static int _mask = -1;

    /// <summary>
    /// Returns the trophy prefab name only when the item is a Trophy-type item that TrophyOdds says
    /// drops and is not a boss trophy; a null item, missing shared data or any failed check gives
    /// null.
    /// </summary>
    internal static string Huntable(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
            return null;
        // Prefers the item's own drop prefab and falls back to searching ObjectDB by the shared
        // display name.
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : PrefabOf(item.m_shared);
        return name != null && TrophyOdds.Drops(name) && !TrophyOdds.IsBoss(name) ? name : null;
    }

    /// <summary>
    /// Linear scan of every ObjectDB item; the first prefab whose ItemDrop shares the same m_name
    /// wins. Returns null when ObjectDB is not ready or nothing matches.
    /// </summary>
    private static string PrefabOf(ItemDrop.ItemData.SharedData shared)
    {
        if (ObjectDB.instance == null) return null;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            if (go == null) continue;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData?.m_shared?.m_name == shared.m_name) return go.name;
        }

        return null;
    }

    // the trophy a living creature will yield, read once off its CharacterDrop; null when it has none
    internal static string TrophyOfCreature(Character c)
    {
        // Players never yield a trophy here.
        if (c == null || c.IsPlayer()) return null;
        string target = Utils.GetPrefabName(c.gameObject);
        // The cache is keyed by prefab name, so all clones of one creature share a single lookup;
        // misses are stored too, as "", and the last line turns them back into null.
        if (!TrophyOf.TryGetValue(target, out string trophy))
        {
            trophy = "";
            CharacterDrop drops = c.GetComponent<CharacterDrop>();
            if (drops?.m_drops != null)
                foreach (CharacterDrop.Drop d in drops.m_drops)
                {
                    if (d?.m_prefab == null) continue;
                    ItemDrop item = d.m_prefab.GetComponent<ItemDrop>();
                    // Each drop goes through Huntable, so a boss trophy or one TrophyOdds does not
                    // list is skipped and the scan moves on to the next drop.
                    string hit = item != null && Huntable(item.m_itemData) != null ? d.m_prefab.name : null;
                    if (hit != null) { trophy = hit; break; }
                }

            TrophyOf[target] = trophy;
        }

        return trophy.Length > 0 ? trophy : null;
    }

    // Toggle the trophy pin for a specific trophy prefab. Pinned.ToggleTrophy handles the
    // pin/unpin decision.
    internal static void Toggle(string trophy)
    {
        Player p = Player.m_localPlayer;
        if (p == null || trophy == null) return;
        Pinned.ToggleTrophy(trophy);
        // Looks up the ItemDrop only for the message; when there is none, the raw prefab name and
        // no icon are used.
        ItemDrop prefab = ObjectDB.instance.GetItemPrefab(trophy)?.GetComponent<ItemDrop>();
        string shown = prefab != null ? TrophyHuntScreen.ShortName(prefab.m_itemData.m_shared) : trophy;
        // Pin state is read after the toggle, so the message reports the new state: the tracking
        // text with the short name in {0}, or the nothing-tracked text after an unpin.
        string note = Pinned.IsPinnedTrophy(trophy)
            ? Translations.Get(Translations.Key.TrophyTracking).Replace("{0}", shown)
            : Translations.Get(Translations.Key.TrophyNothingTracked);
        p.Message(MessageHud.MessageType.TopLeft, note, 0, prefab != null ? prefab.m_itemData.GetIcon() : null);
    }

    // last line of a creature's hover text; empty while the trophy is already pinned
    private static string Hint(string trophy)
    {
        // Returns "" rather than null so callers can test Length; the key label is the localized
        // Use binding in bold yellow.
        return trophy != null && !Pinned.IsPinnedTrophy(trophy)
            ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + Translations.Get(Translations.Key.TrackTrophy)
            : "";
    }

    // right-clicking a huntable trophy in the inventory toggles its pin instead of using it
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class RightClick
    {
        /// <summary>
        /// Returning false skips vanilla OnRightClickItem. It returns true, letting the normal
        /// right-click run, when the option is off, the item is not huntable, or the toggle throws.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData item)
        {
            if (!ModConfig.TrackByRightClick.Value) return true;
            try
            {
                string trophy = Huntable(item);
                if (trophy == null) return true;
                Toggle(trophy);
                return false;
            }
            catch (System.Exception e)
            {
                PerfectUIPlugin.Log.LogWarning($"Trophy right click failed: {e.Message}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    private static class HoverHint
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Tamed creatures get no hint, which matches Tick refusing to toggle on them.
            if (!ModConfig.TrackByUse.Value || __instance.IsTamed()) return;
            try
            {
                string hint = Hint(TrophyOfCreature(__instance));
                // The hint is appended on its own line, or becomes the whole text when vanilla
                // returned nothing.
                if (hint.Length > 0) __result = string.IsNullOrEmpty(__result) ? hint : __result + "\n" + hint;
            }
            catch (System.Exception e)
            {
                PerfectUIPlugin.Log.LogWarning($"Creature hover hint failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Both widgets are created together on first need in Tick and nulled together in Remove, so
    /// _ring is null exactly when _plate is.
    /// </summary>
    private static Plate _plate;
    private static AimRing _ring;

    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        try
        {
            // look-at aim (vanilla's hoveringCreature) or the aimed ray that out-ranges it
            Character aimed = null;
            // Nothing is aimed while the player is dead, input is blocked, the HUD is hidden by
            // the user, or the camera is missing or in free fly.
            bool live = p != null && !p.IsDead() && p.TakeInput() && !Hud.IsUserHidden()
                && GameCamera.instance != null && !GameCamera.InFreeFly();
            if (live)
            {
                // Vanilla's hover creature wins; the longer ray runs only when nothing is hovered
                // and a feature that uses it is enabled.
                aimed = p.m_hoveringCreature;
                if (aimed == null && (ModConfig.CreaturePlate.Value || ModConfig.TrackByUse.Value))
                    aimed = FarCreature(p);
            }

            if (aimed != null && aimed.IsDead()) aimed = null;
            float aimFrac;
            // The plate only runs while crouching with CreaturePlate on; otherwise Forget wipes
            // the aim state, so standing up and crouching again restarts the aim timer.
            Character shown = live && ModConfig.CreaturePlate.Value && p.IsCrouching()
                ? Settle(aimed, p, out aimFrac) : Forget(out aimFrac);
            // Falls back to the kept creature, so Use still works on the plated creature after the
            // crosshair drifts off it.
            Character useTarget = aimed != null ? aimed : shown;

            // Use on a wild creature toggles its trophy, unless another interactable is hovered
            if (useTarget != null && ModConfig.TrackByUse.Value && !useTarget.IsTamed()
                && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
            {
                // Use counts as clear when nothing is hovered, the hovered object belongs to this
                // creature, or it is not an Interactable. Using a chest or door beside a creature
                // therefore does not toggle a trophy.
                bool clear = p.m_hovering == null || p.m_hovering.GetComponentInParent<Character>() == useTarget
                    || p.m_hovering.GetComponentInParent<Interactable>() == null;
                string trophy = clear ? TrophyOfCreature(useTarget) : null;
                if (trophy != null) Toggle(trophy);
            }

            // Widgets are built only when something needs drawing and Hud.instance exists; until
            // then Show calls are skipped through the null checks.
            if (shown != null || aimFrac > 0f)
            {
                if (_plate == null && Hud.instance != null)
                {
                    _plate = new Plate(Hud.instance.m_rootObject.transform);
                    _ring = new AimRing(Hud.instance.m_rootObject.transform);
                }
            }
            // Show returns false when the card cannot be placed or would leave the screen; the
            // kept creature is then dropped, and the player has to aim again.
            if (_plate != null && !_plate.Show(shown, p) && shown != null) Forget(out _);
            // The ring follows _aiming, which Settle clears once the aim completes, so the ring
            // disappears as the plate takes over.
            _ring?.Show(aimFrac, _aiming);
        }
        catch (System.Exception e)
        {
            PerfectUIPlugin.Log.LogWarning($"Creature tracking failed: {e.Message}");
            // After a failure both widgets are hidden so nothing stale stays on screen.
            _plate?.Show(null, null);
            _ring?.Show(0f, null);
        }
    }

    internal static void Remove()
    {
        // Destroys the widgets, resets the aim state and empties the trophy cache, so a later Tick
        // rebuilds everything from scratch.
        _plate?.Destroy();
        _plate = null;
        _ring?.Destroy();
        _ring = null;
        Forget(out _);
        TrophyOf.Clear();
    }

    /// <summary>
    /// _aiming is the creature whose aim timer is running, _kept the one whose aim completed, and
    /// _aimStart the unscaled time the current aim began.
    /// </summary>
    private static Character _aiming, _kept;
    private static float _aimStart;

    // a creature aimed at for CreatureAimSeconds is kept until it dies or leaves range;
    // progress is how far the current aim has come
    private static Character Settle(Character aimed, Player p, out float progress)
    {
        // Unscaled time, so the aim timer is not slowed or stopped by time scale.
        float now = Time.unscaledTime;
        progress = 0f;
        // A creature beyond CreaturePlateRange cannot start or continue an aim.
        if (aimed != null && !InRange(aimed, p)) aimed = null;
        // the creature being aimed at stays aimed while it is still near the crosshair
        if (aimed == null && _aiming != null && !_aiming.IsDead() && InRange(_aiming, p) && Near(_aiming))
            aimed = _aiming;
        // Aiming again at the kept creature does not restart the timer. Example: with
        // CreatureAimSeconds 1.5 and an aim begun at t=10, t=10.6 gives progress 0.4; at t=11.5 it
        // reaches 1, the creature becomes _kept, and progress resets to 0 so the ring hides. A
        // setting of 0 or less keeps the creature at once.
        if (aimed != null && aimed != _kept)
        {
            if (aimed != _aiming)
            {
                _aiming = aimed;
                _aimStart = now;
            }
            float needed = ModConfig.CreatureAimSeconds.Value;
            progress = needed > 0f ? Mathf.Clamp01((now - _aimStart) / needed) : 1f;
            if (progress >= 1f)
            {
                _kept = aimed;
                _aiming = null;
                progress = 0f;
            }
        }
        else _aiming = null;

        // The kept creature survives looking away and is dropped only when it dies or leaves
        // range.
        if (_kept != null && (_kept.IsDead() || !InRange(_kept, p))) _kept = null;
        return _kept;
    }

    // within CreatureAimTolerance pixels (at 1080p) of the screen center and in plain sight
    private static bool Near(Character c)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return false;
        // Pixel distances are scaled to a 1080-pixel-tall screen. Example: on a 2160-tall screen,
        // a 200 px offset counts as 100.
        Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f);
        float scale = 1080f / Mathf.Max(1, Screen.height);
        float best = float.MaxValue;
        // The closest of the centre, top and feet points counts, and only points in front of the
        // camera (z > 0); when all three are behind, best stays at MaxValue and the check fails.
        foreach (Vector3 point in new[] { c.GetCenterPoint(), c.GetTopPoint(), c.transform.position })
        {
            Vector3 screen = camera.WorldToScreenPoint(point);
            if (screen.z > 0f) best = Mathf.Min(best, Vector2.Distance(screen, center) * scale);
        }
        if (best > ModConfig.CreatureAimTolerance.Value) return false;
        // Terrain, static geometry and building pieces block the view; characters are not in this
        // mask, so other creatures do not.
        return !Physics.Linecast(camera.transform.position, c.GetCenterPoint(),
            LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore);
    }

    private static bool InRange(Character c, Player p)
    {
        // Plain straight-line distance between the two transforms, inclusive of the limit.
        return Vector3.Distance(p.transform.position, c.transform.position) <= ModConfig.CreaturePlateRange.Value;
    }

    /// <summary>
    /// Clears the whole aim state and returns null so it can stand in the conditional in Tick.
    /// </summary>
    private static Character Forget(out float progress)
    {
        progress = 0f;
        _aiming = null;
        _kept = null;
        return null;
    }

    // One ray out to CreaturePlateRange; the first thing it hits, other than the player, must be a
    // creature beyond the vanilla hover reach, else null.
    private static Character FarCreature(Player p)
    {
        if (_mask < 0)
            _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                "character", "character_net", "character_ghost", "character_noenv");
        Transform eye = GameCamera.instance.transform;
        // The ray starts at the game camera, not the player's eyes, and follows the view direction
        // out to CreaturePlateRange.
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, Hits, ModConfig.CreaturePlateRange.Value, _mask,
            QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc does not order its results, so hits are sorted nearest first before the
        // first blocker is chosen.
        System.Array.Sort(Hits, 0, count, HitOrder.Instance);
        for (int i = 0; i < count; i++)
        {
            Collider col = Hits[i].collider;
            // A collider on a rigidbody is resolved through the rigidbody's Character; otherwise
            // through its parents.
            Character hit = col.attachedRigidbody != null
                ? col.attachedRigidbody.GetComponent<Character>()
                : col.GetComponentInParent<Character>();
            // The player's own colliders are skipped so the ray can pass out of their body.
            if (hit == p) continue;
            // The nearest non-player hit decides: anything that is not a character blocks the view
            // and gives null.
            if (hit == null) return null;
            // Creatures within 48 m give null. Example: with a range of 80, a creature 60 m away
            // is returned, and one 30 m away is not.
            return Vector3.Distance(p.transform.position, hit.transform.position) > 48f ? hit : null;
        }

        return null;
    }

    /// <summary>
    /// Sorts hits by ascending distance; the single static instance keeps sorting allocation-free.
    /// </summary>
    private sealed class HitOrder : IComparer<RaycastHit>
    {
        internal static readonly HitOrder Instance = new();

        public int Compare(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }
    }

    // a card over the creature's head: name and level stars, health bar, distance, trophy and odds,
    // taming status with its bar, what it eats, and the tracking hint
    private sealed class Plate
    {
        /// <summary>
        /// Pad is the left inset, GemRoom the space held at the right for the trophy gem, and Line
        /// the height of one text row.
        /// </summary>
        private const float MinWidth = 240f, MaxWidth = 440f, Pad = 12f, GemRoom = 62f, Line = 20f;
        private readonly RectTransform _root, _health, _bar, _tameBar, _tameFill;
        private readonly TMP_Text _name, _info, _trophyName, _odds, _tame, _tameMore, _eats, _hint;
        private readonly Image _trophy;
        /// <summary>
        /// Star, food icon and food sprite lists are pools that grow as needed and are reused each
        /// frame; Layout hides entries it does not use.
        /// </summary>
        private readonly List<Image> _stars = [];
        private readonly List<Sprite> _food = [];
        private readonly List<Image> _foodImages = [];
        private static Sprite _star;
        private const float FoodIcon = 24f;

        /// <summary>
        /// Grows the pool until index exists, activates that image and returns it.
        /// </summary>
        private Image FoodImage(int index)
        {
            while (_foodImages.Count <= index)
            {
                Image i = Ui.Image(Ui.Rect("Food" + _foodImages.Count, _root), null, Color.white, false);
                i.preserveAspect = true;
                _foodImages.Add(i);
            }
            _foodImages[index].gameObject.SetActive(true);
            return _foodImages[index];
        }
        private readonly CanvasGroup _group;
        /// <summary>
        /// Current fade value; Show moves it toward 1 or 0 each frame.
        /// </summary>
        private float _alpha;

        internal Plate(Transform parent)
        {
            _root = Ui.Place(Ui.Rect("JALVATOR_PerfectUI_CreaturePlate", parent),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinWidth, 92f));
            // Bottom-centre pivot, so the position Follow sets is the card's bottom edge.
            _root.pivot = new Vector2(0.5f, 0f);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The card never takes clicks or focus away from the game.
            _group.blocksRaycasts = _group.interactable = false;
            _group.alpha = 0f;
            Widgets.RoundedImage(_root, Palette.WithAlpha(Palette.Surface, 0.93f), 6f, false);
            Skin.Tex(Ui.Stretch(Ui.Rect("Frame", _root), 0f, 0f, 0f, 0f),
                "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.3f), false,
                null, Sprites.Pixel, Palette.Clear);

            _name = Text("Name", Fonts.Heading, 18f, Palette.Ink);
            _bar = Ui.Rect("Health", _root);
            Ui.Image(_bar, Sprites.Pixel, new Color(0f, 0f, 0f, 0.5f), false);
            _health = Ui.Rect("Fill", _bar);
            _health.anchorMin = Vector2.zero;
            // Starts full; Show narrows anchorMax.x to the health fraction.
            _health.anchorMax = new Vector2(1f, 1f);
            _health.offsetMin = _health.offsetMax = Vector2.zero;
            Ui.Image(_health, Sprites.Pixel, new Color(0.85f, 0.22f, 0.18f, 0.95f), false);
            _info = Text("Info", Fonts.Body, 15f, Palette.Ink);
            _trophyName = Text("TrophyName", Fonts.BodyMedium, 15f, Palette.Accent);
            _odds = Text("Odds", Fonts.Body, 15f, new Color(0.93f, 0.89f, 0.80f));
            _tameBar = Ui.Rect("Taming", _root);
            Ui.Image(_tameBar, Sprites.Pixel, new Color(0f, 0f, 0f, 0.5f), false);
            _tameFill = Ui.Rect("Fill", _tameBar);
            _tameFill.anchorMin = Vector2.zero;
            // Starts empty; Layout widens anchorMax.x to the taming fraction.
            _tameFill.anchorMax = new Vector2(0f, 1f);
            _tameFill.offsetMin = _tameFill.offsetMax = Vector2.zero;
            Ui.Image(_tameFill, Sprites.Pixel, Palette.Accent, false);
            _tame = Text("Tame", Fonts.BodyMedium, 15f, new Color(0.62f, 0.85f, 0.45f));
            _tameMore = Text("TameMore", Fonts.Body, 15f, new Color(0.93f, 0.89f, 0.80f));
            _eats = Text("Eats", Fonts.Body, 14f, new Color(0.80f, 0.76f, 0.68f));
            _eats.textWrappingMode = TextWrappingModes.Normal; // a long food list wraps inside the plate
            _hint = Text("Hint", Fonts.Body, 14f, Palette.Dim);

            // the trophy sits in a gem at the top-right corner
            RectTransform gem = Gems.Gem(_root, "Gem", Vector2.zero, 44f, 0.8f, false);
            // Anchored to the top-right corner and inset 32 units on both axes, inside the GemRoom
            // strip.
            gem.anchorMin = gem.anchorMax = new Vector2(1f, 1f);
            gem.anchoredPosition = new Vector2(-32f, -32f);
            _trophy = Ui.Image(Ui.Place(Ui.Rect("Trophy", gem),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(28f, 28f)), null, Color.white, false);
            _trophy.preserveAspect = true;
        }

        private TMP_Text Text(string name, TMP_FontAsset font, float size, Color color)
        {
            // No wrapping and overflow allowed, so GetPreferredValues returns single-line widths
            // that Layout can size against.
            TMP_Text t = Ui.Label(name, _root, "", font, size, color, TextAlignmentOptions.Left, 0f);
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            WindowKit.Shadowed(t);
            return t;
        }

        /// <summary>
        /// Returns false only when a creature was given but the card could not be placed or would
        /// leave the screen; hiding or a missing player returns true.
        /// </summary>
        internal bool Show(Character c, Player p)
        {
            if (_root == null) return true;
            // Fades at 8 alpha per second, so a full fade in or out takes 0.125 s.
            _alpha = Mathf.MoveTowards(_alpha, c != null ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            _group.alpha = _alpha;
            // With no creature the card only fades out and keeps its last contents.
            if (c == null || p == null) return true;

            _name.text = Localization.instance.Localize(c.GetHoverName());

            // Level 1 shows no stars, level 3 shows two, and never more than five.
            int stars = Mathf.Clamp(c.GetLevel() - 1, 0, 5);
            _health.anchorMax = new Vector2(Mathf.Clamp01(c.GetHealthPercentage()), 1f);

            float distance = Vector3.Distance(p.transform.position, c.transform.position);
            // Two nested templates: UnitM formats the rounded metres, and FromYou wraps that text.
            string distanceText = Translations.Get(Translations.Key.FromYou).Replace("{0}", Translations.Get(Translations.Key.UnitM).Replace("{0}", Mathf.RoundToInt(distance).ToString()));

            string trophy = TrophyTrack.TrophyOfCreature(c);
            ItemDrop prefab = trophy != null ? ObjectDB.instance.GetItemPrefab(trophy)?.GetComponent<ItemDrop>() : null;
            if (prefab != null)
            {
                _info.text = distanceText;
                _trophyName.text = Localization.instance.Localize(prefab.m_itemData.m_shared.m_name);
                _odds.text = Odds(trophy);
                _trophy.sprite = prefab.m_itemData.GetIcon();
                _trophy.transform.parent.gameObject.SetActive(true);
                _hint.text = ModConfig.TrackByUse.Value && !c.IsTamed() ? TrophyTrack.Hint(trophy) : "";
            }
            else
            {
                _info.text = distanceText;
                _trophyName.text = "";
                _odds.text = "";
                _trophy.transform.parent.gameObject.SetActive(false);
                _hint.text = "";
            }

            float taming = Taming(c);
            // Within 10 m the distance line is blanked, and Layout then hides it and takes no
            // space for it.
            if (distance <= 10f) _info.text = "";
            Layout(stars, taming);
            if (!Follow(c) || !OnScreen())
            {
                // When placement fails the card snaps invisible instead of fading.
                _group.alpha = _alpha = 0f;
                return false;
            }
            return true;
        }

        private static string Odds(string trophy)
        {
            // Empty when the chance is zero or less; with kills left, the count comes first, then
            // the per-kill percent.
            TrophyOdds.Get(trophy, out float chance, out int left);
            if (chance <= 0f) return "";
            string perKill = Translations.Get(Translations.Key.TrophyPerKill).Replace("{0}", TrophyOdds.Percent(chance));
            return left <= 0
                ? perKill
                : Translations.Get(Translations.Key.TrophyLeft).Replace("{0}", left.ToString()) + "  ·  " + perKill;
        }

        // fills the taming lines and the food list; returns the taming progress, -1 when there is no bar
        private float Taming(Character c)
        {
            _tame.text = _tameMore.text = _eats.text = "";
            Tameable tameable = c.GetComponent<Tameable>();
            // -1 tells Layout to hide the taming bar; this also holds for tamed creatures, whose
            // progress stays -1.
            if (tameable == null || ZNet.instance == null) return -1f;
            string status = Localization.instance.Localize(tameable.GetStatusString());
            List<string> more = new();
            float progress = -1f;
            if (tameable.IsTamed())
            {
                _tame.text = Localization.instance.Localize("$hud_tame") + "  ·  " + status;
                if (tameable.m_commandable && c.GetBaseAI() is MonsterAI ai)
                    more.Add(Translations.Get(ai.GetFollowTarget() != null ? Translations.Key.TameFollows : Translations.Key.TameStays));
                Procreation procreation = c.GetComponent<Procreation>();
                if (procreation != null && procreation.m_nview != null && procreation.m_nview.IsValid())
                {
                    if (procreation.IsPregnant())
                    {
                        // The ZDO stores the start as DateTime ticks; time left is the duration
                        // minus the seconds since then, and Clock clamps a negative result to
                        // 0:00.
                        System.DateTime since = new System.DateTime(procreation.m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L));
                        double left = procreation.m_pregnancyDuration - (ZNet.instance.GetTime() - since).TotalSeconds;
                        more.Add(Translations.Get(Translations.Key.TamePregnant).Replace("{0}", Clock(left)));
                    }
                    else
                    {
                        more.Add(Translations.Get(Translations.Key.TameLove)
                            .Replace("{0}", procreation.GetLovePoints().ToString())
                            .Replace("{1}", procreation.m_requiredLovePoints.ToString()));
                    }
                }
            }
            else
            {
                // An untamed creature with tameness above 0 gets a bar; for example, 37 gives
                // progress 0.37.
                int tameness = tameable.GetTameness();
                if (tameness > 0)
                {
                    _tame.text = Localization.instance.Localize("$hud_tameness") + " " + tameness + "%  ·  " + status;
                    more.Add(Translations.Get(Translations.Key.TameToTame).Replace("{0}", Clock(tameable.GetRemainingTime())));
                    progress = tameness / 100f;
                }
                else _tame.text = Localization.instance.Localize("$hud_wild") + "  ·  " + status;
            }

            // Fed time is shown only while the creature is not hungry and some time remains.
            if (!tameable.IsHungry() && tameable.m_nview != null && tameable.m_nview.IsValid())
            {
                System.DateTime fed = new System.DateTime(tameable.m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
                double left = tameable.m_fedDuration - (ZNet.instance.GetTime() - fed).TotalSeconds;
                if (left > 0d) more.Add(Translations.Get(Translations.Key.TameFed).Replace("{0}", Clock(left)));
            }
            _tameMore.text = string.Join("  ·  ", more);

            // The food sprites are rebuilt on every call; foods with the same localized name are
            // listed once.
            _food.Clear();
            if (c.GetBaseAI() is MonsterAI monster && monster.m_consumeItems != null && monster.m_consumeItems.Count > 0)
            {
                List<string> names = new();
                foreach (ItemDrop item in monster.m_consumeItems)
                {
                    if (item?.m_itemData?.m_shared == null) continue;
                    string food = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                    if (names.Contains(food)) continue;
                    names.Add(food);
                    _food.Add(item.m_itemData.GetIcon());
                }
                // A CreatureFood setting of 0 shows the label alone, with its placeholder removed
                // and trimmed, followed by icons. Any other value lists names in the text and
                // clears the icons, so Layout wraps text instead.
                if (names.Count > 0)
                    _eats.text = ModConfig.CreatureFood.Value == 0
                        ? Translations.Get(Translations.Key.TameEats).Replace("{0}", "").TrimEnd()
                        : Translations.Get(Translations.Key.TameEats).Replace("{0}", string.Join(", ", names));
                if (ModConfig.CreatureFood.Value != 0) _food.Clear();
            }
            return progress;
        }

        private static string Clock(double seconds)
        {
            // Rounds up and clamps at 0. Example: 59.2 s gives 60, shown as "1:00"; 3725 s gives
            // "1:02:05".
            int total = Mathf.Max(0, (int)System.Math.Ceiling(seconds));
            return total < 3600
                ? string.Format("{0}:{1:00}", total / 60, total % 60)
                : string.Format("{0}:{1:00}:{2:00}", total / 3600, total / 60 % 60, total % 60);
        }

        // place the plate's rows: name with a star per level, health bar, taming bar, text lines,
        // the food row and the hint; the width follows the widest line
        private void Layout(int stars, float taming)
        {
            float nameWidth = _name.GetPreferredValues(_name.text).x;
            // Each star takes 17 units after a 6-unit gap.
            float starsWidth = stars > 0 ? 6f + stars * 17f : 0f;
            float contentW = Mathf.Max(nameWidth + starsWidth, Mathf.Max(Width(_info), Width(_odds), Width(_trophyName)),
                Mathf.Max(Width(_tame), Width(_tameMore)));
            // The width is clamped to 240–440. Example: 200 units of content gives 12 + 200 + 62 =
            // 274, unless the hint row needs more.
            float width = Mathf.Clamp(Mathf.Max(Pad + contentW + GemRoom, FoodIcon + Width(_hint)), MinWidth, MaxWidth);
            float textW = width - Pad - GemRoom;

            // y runs downward from the top edge as a negative offset.
            float y = -8f;
            TopLeft(_name.rectTransform, Pad, y, textW, FoodIcon);
            // Stars follow the name but are pulled left when the name would push them past the
            // text column.
            Stars(stars, Mathf.Min(nameWidth, textW - starsWidth));

            y -= 28f;
            TopLeft(_bar, Pad, y, textW, 4f);
            y -= 9f;
            _tameBar.gameObject.SetActive(taming >= 0f);
            if (taming >= 0f)
            {
                // The taming bar sits between health and text. Without it, text starts at y = -45;
                // with it, the bar is at -42 and text starts at -50.
                y += 3f;
                TopLeft(_tameBar, Pad, y, textW, 3f);
                _tameFill.anchorMax = new Vector2(Mathf.Clamp01(taming), 1f);
                y -= 8f;
            }

            foreach (TMP_Text line in new[] { _info, _trophyName, _odds, _tame, _tameMore })
            {
                // Empty lines are hidden and take no vertical space.
                line.gameObject.SetActive(line.text.Length > 0);
                if (line.text.Length == 0) continue;
                TopLeft(line.rectTransform, Pad, y, textW, Line);
                y -= 21f;
            }
            // food as icons after the label, wrapping to more rows, or as a wrapped line of names
            _eats.gameObject.SetActive(_eats.text.Length > 0);
            int images = 0;
            if (_eats.text.Length > 0 && _food.Count > 0)
            {
                float prefix = Width(_eats);
                // Each icon takes 24 units plus a 3-unit gap. Example: width 300 and label width
                // 60 give (300 - 24 - 60 - 6 + 3) / 27 = 7.9, so 7 icons per row.
                int perLine = Mathf.Max(1, Mathf.FloorToInt((width - FoodIcon - prefix - 6f + 3f) / 27f));
                float fillX = Pad + prefix + 6f;
                y -= 2f;
                _eats.verticalAlignment = VerticalAlignmentOptions.Geometry;
                TopLeft(_eats.rectTransform, Pad, y, prefix + 2f, FoodIcon);
                for (int i = 0; i < _food.Count; i++)
                {
                    // Every perLine icons starts a new row 26 units lower, back at the first
                    // column.
                    if (i > 0 && i % perLine == 0) y -= 26f;
                    RectTransform icon = FoodImage(images++).rectTransform;
                    _foodImages[images - 1].sprite = _food[i];
                    TopLeft(icon, fillX + i % perLine * 27f, y, FoodIcon, FoodIcon);
                }
                y -= 27f;
            }
            else if (_eats.text.Length > 0)
            {
                _eats.verticalAlignment = VerticalAlignmentOptions.Middle;
                // The wrapped text uses the full card width minus one icon's room, with at least
                // one row of height.
                float wrap = width - FoodIcon;
                float eatsHeight = Mathf.Max(Line, _eats.GetPreferredValues(_eats.text, wrap, 0f).y);
                TopLeft(_eats.rectTransform, Pad, y, wrap, eatsHeight);
                y -= eatsHeight + 1f;
            }
            // Pooled icons past those used this frame are hidden.
            for (int i = images; i < _foodImages.Count; i++)
                _foodImages[i].gameObject.SetActive(false);

            _hint.gameObject.SetActive(_hint.text.Length > 0);
            if (_hint.text.Length > 0)
            {
                TopLeft(_hint.rectTransform, Pad, y - 2f, width - FoodIcon, Line);
                y -= 23f;
            }

            // Height is the used depth plus 7 units of bottom padding, with a minimum of 66.
            _root.sizeDelta = new Vector2(width, Mathf.Max(-y + 7f, 66f));
        }

        private static float Width(TMP_Text t)
        {
            // Empty text measures 0, so hidden lines never widen the card.
            return !string.IsNullOrEmpty(t.text) ? t.GetPreferredValues(t.text).x : 0f;
        }

        // the whole plate must fit on screen
        private bool OnScreen()
        {
            Canvas canvas = _root.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas takes a null camera in RectTransformUtility; other
            // modes use the canvas camera.
            Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // Any corner outside the screen rectangle makes the whole card count as off screen.
            _root.GetWorldCorners(Corners);
            foreach (Vector3 corner in Corners)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
                if (screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height) return false;
            }
            return true;
        }

        // place above the target's head, pivot bottom-center so the card stands over it
        private bool Follow(Character c)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null || _root.parent is not RectTransform parent) return false;
            // A head behind the camera (z <= 0) cannot be placed.
            Vector3 screen = camera.WorldToScreenPoint(c.GetTopPoint());
            if (screen.z <= 0f) return false;
            Canvas canvas = _root.GetComponentInParent<Canvas>();
            Camera ui = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, ui, out Vector2 p)) return false;
            // The card's bottom edge sits 76 units above the projected head point.
            _root.localPosition = new Vector3(p.x, p.y + 76f, 0f);
            return true;
        }

        private void Stars(int count, float nameWidth)
        {
            count = Mathf.Clamp(count, 0, 5);
            Sprite sprite = StarSprite();
            while (_stars.Count < count)
            {
                RectTransform host = Ui.Rect("Star" + _stars.Count, _root);
                _stars.Add(Ui.Image(host, sprite, Color.white, false));
                _stars[_stars.Count - 1].preserveAspect = true;
            }
            for (int i = 0; i < _stars.Count; i++)
            {
                Image star = _stars[i];
                // Stars stay hidden when no sprite could be found.
                star.gameObject.SetActive(i < count && sprite != null);
                if (i >= count) continue;
                star.sprite = sprite;
                TopLeft(star.rectTransform, Pad + nameWidth + 6f + i * 17f, -11f, 16f, 16f);
            }
        }

        // the level star the vanilla enemy hud uses, cached
        private static Sprite StarSprite()
        {
            if (_star != null) return _star;
            // Reads the sprite from the vanilla enemy HUD's "level_2" child. A null result is
            // stored but fails the cache check, so later calls try again.
            Transform header = EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null
                ? EnemyHud.instance.m_baseHud.transform.Find("level_2") : null;
            Image vanilla = header != null ? header.GetComponentInChildren<Image>(true) : null;
            Sprite star = vanilla != null ? vanilla.sprite : null;
            _star = star;
            return star;
        }

        private static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            // Every row is measured from the card's top-left, with negative y going down.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
        }

        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// A single shared buffer for GetWorldCorners, reused by OnScreen.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
    }

    // a radial ring over the aimed creature's head that fills while the aim is held
    private sealed class AimRing
    {
        private const float Size = 22f;
        private readonly RectTransform _root;
        private readonly Image _fill;
        private readonly CanvasGroup _group;

        internal AimRing(Transform parent)
        {
            _root = Ui.Place(Ui.Rect("JALVATOR_PerfectUI_AimRing", parent),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Size, Size));
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = _group.interactable = false;
            _group.alpha = 0f;
            Ui.Image(Ui.Stretch(Ui.Rect("Track", _root), 0f, 0f, 0f, 0f), Sprites.ThickRing, new Color(0, 0, 0, 0.45f), false);
            _fill = Ui.Image(Ui.Stretch(Ui.Rect("Fill", _root), 0f, 0f, 0f, 0f), Sprites.ThickRing, Palette.Accent, false);
            // A radial fill that starts at the top (origin 2 for Radial360) and runs clockwise as
            // the progress rises.
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Radial360;
            _fill.fillOrigin = 2;
            _fill.fillClockwise = true;
            _fill.fillAmount = 0f;
        }

        internal void Show(float progress, Character c)
        {
            if (_root == null) return;
            // Visible only with positive progress, a creature and a successful placement; the fill
            // amount is updated even while hidden.
            bool on = progress > 0f && c != null && Place(c);
            _group.alpha = on ? 1f : 0f;
            _fill.fillAmount = progress;
        }

        private bool Place(Character c)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null || _root.parent is not RectTransform parent) return false;
            Vector3 screen = camera.WorldToScreenPoint(c.GetTopPoint());
            if (screen.z <= 0f) return false;
            Canvas canvas = _root.GetComponentInParent<Canvas>();
            Camera ui = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, ui, out Vector2 p)) return false;
            // The ring sits 19 units above the creature's projected head point.
            _root.localPosition = new Vector3(p.x, p.y + 11f + 8f, 0f);
            return true;
        }

        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
        }
    }
}
