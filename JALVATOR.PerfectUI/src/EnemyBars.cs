using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Windows;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// Creature bars: our own in place of the game's widgets, or the game's bars with only our
    /// weakness plate under them. Each bar is built once for its widget and kept until it goes.
    [HarmonyPatch]
    internal static class EnemyBars
    {
        private const string Mine = "JALVATOR_PerfectUI_EnemyBar";

        internal const float PlateGap = 6f;
        private const float Width = 150f;
        private const float Tube = 8f;
        private const float Bulb = 26f;
        private const float BossWidth = 480f;
        private const float BossTube = 12f;
        private const float BossBulb = 40f;
        private const float Mark = 12f;
        private const float Pad = 7f;
        private const float TypesMax = 200f;

        private static bool _failed;
        /// <summary>
        /// One fade shared by all bars. Only the target's plate uses it.
        /// </summary>
        private static float _weakAlpha;

        // The rows for immune and for plain damage.
        private const int RowImmune = 6, RowNormal = 7;
        private const float WordLine = 19f;
        private const float RowGap = 4f; // between the rows
        private const float RowTop = 4f; // above the first row
        private const float RowBottom = 6f; // below the last row

        private static readonly Color Back = new Color(0.07f, 0.055f, 0.05f, 0.88f);
        private static readonly Color Lag = new Color(0.78f, 0.62f, 0.45f, 0.28f);
        private static readonly Color Hurt = new Color(0.5f, 0.13f, 0.1f, 1f);
        private static readonly Color Tame = new Color(0.24f, 0.4f, 0.17f, 1f);
        private static readonly Color Line = new Color(0.91f, 0.65f, 0.24f, 0.16f);
        private static readonly Color More = new Color(1f, 1f, 0f, 1f);
        private static readonly Color Less = new Color(0.6f, 0.6f, 0.6f, 1f);
        private static readonly Color None = new Color(1f, 0.25f, 0.2f, 1f);
        private static readonly Color Plain = Color.white;

        // The same eight the settings screen reads, in the native order of those words.
        private static readonly HitData.DamageType[] Types =
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit,
        };

        // One entry per bar on screen and nowhere else.
        private static readonly Dictionary<GameObject, Bar> Bars = new Dictionary<GameObject, Bar>();
        /// <summary>
        /// Reused every frame, so the sweep allocates nothing.
        /// </summary>
        private static readonly List<GameObject> Gone = new List<GameObject>();
        private static readonly List<(Bar bar, Character c)> Shown = new List<(Bar, Character)>();

        /// Where the top of a creature's bar is on screen, for whatever hangs over it. Only our
        /// bars have one. True once found.
        internal static bool TopOf(Character c, out Vector3 top)
        {
            top = Vector3.zero;
            EnemyHud.HudData data;
            // Only our own bars on a widget that is shown have a top. Plate-only bars always
            // answer false.
            if (c == null || EnemyHud.instance == null || !EnemyHud.instance.m_huds.TryGetValue(c, out data) || data?.m_gui == null || !data.m_gui.activeInHierarchy || !Bars.TryGetValue(data.m_gui, out var bar) || !bar.Ours) return false;
            return bar.Top(out top);
        }

        /// <summary>
        /// In step with Types: entry d names Types[d].
        /// </summary>
        private static readonly string[] TypeNames =
        {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire",
            "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit",
        };
        private static readonly string[] Rows =
        {
            "$inventory_veryweak", "$inventory_weak", "$inventory_slightlyweak",
            "$inventory_slightlyresistant", "$inventory_resistant", "$inventory_veryresistant",
            "$inventory_immune", null, // plain damage: worded from our own translations.
        };
        /// <summary>
        /// Indexed by row, in step with Rows. Both arrays must stay eight long.
        /// </summary>
        private static readonly string[] Times = { "2", "1.5", "1.25", "0.75", "0.5", "0.25", "0", "1" };

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        private static void UpdateHuds(EnemyHud __instance, Player player)
        {
            if (_failed) return;
            try
            {
                // Either setting alone keeps bars: ours with or without plates, or plates over the
                // game's bars.
                var mine = ModConfig.EnemyBars.Value;
                var plate = ModConfig.Weaknesses.Value;
                if (!mine && !plate)
                {
                    // With both off, everything is handed back to the game.
                    if (Bars.Count > 0) Remove();
                    return;
                }

                // The key does nothing while chat has focus or the console is open.
                var reveal = plate && Held(ModConfig.WeaknessKey.Value) && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible();
                // A full fade takes about 0.1 s at 10 per second. Unscaled, so it still fades
                // while the game's time is slowed or stopped.
                _weakAlpha = Mathf.MoveTowards(_weakAlpha, reveal ? 1f : 0f, Time.unscaledDeltaTime * 10f);

                Shown.Clear();
                foreach (var pair in __instance.m_huds)
                {
                    var data = pair.Value;
                    var c = pair.Key;
                    // Mounts and players never get a bar.
                    if (data?.m_gui == null || c == null || data.m_isMount || c.IsPlayer()) continue;

                    // Bosses keep the game's own show and hide. For others, our rule decides
                    // before the checks below.
                    if (mine && !c.IsBoss()) Show(data, c, player);

                    // Show may have just hidden it, and a hidden widget gets no update or plate.
                    if (!data.m_gui.activeSelf) continue;
                    // The mode changed since this bar was built (ours or plate-only), so it is
                    // torn down, which hands the game's widgets back, and built again below.
                    if (Bars.TryGetValue(data.m_gui, out var bar) && bar.Ours != mine) { bar.Destroy(); Bars.Remove(data.m_gui); bar = null; }
                    // Make gives null while the widget lacks its Health child or name, and then it
                    // is tried again next frame.
                    if (bar == null) { bar = Bar.Make(data, c.IsBoss(), mine); if (bar == null) continue; Bars[data.m_gui] = bar; }
                    bar.Update(data, c);
                    Shown.Add((bar, c));
                }

                // The target is only looked for while some plate can show.
                var target = _weakAlpha > 0f ? Target(player) : null;
                // Every shown bar is called, so the ones not targeted close their plate.
                foreach (var pair in Shown) pair.bar.Weaknesses(pair.c, pair.c == target ? _weakAlpha : 0f);

                Gone.Clear();
                // A widget the game destroyed compares equal to null under Unity's overloaded ==.
                // Our root was its child, so it went with it and only the entry is left to drop.
                // Keys are collected first because removing while enumerating Bars would throw.
                foreach (var pair in Bars) if (pair.Key == null) Gone.Add(pair.Key);
                foreach (var go in Gone) Bars.Remove(go);
            }
            catch (Exception error)
            {
                // Set first, so a failure turns the bars off for the rest of the session, even if
                // Remove itself throws.
                _failed = true;
                PerfectUIPlugin.Log.LogWarning("Creature bars failed, the game's are back: " + error);
                Remove();
            }
        }

        /// Shows a bar while it was hovered lately, or while its creature is alert to the player.
        private static void Show(EnemyHud.HudData data, Character c, Player player)
        {
            // Showing lasts as long as the hover timer stays under the configured seconds.
            var show = data.m_hoverTimer < ModConfig.EnemyBarSeconds.Value;
            if (!show && data.m_hoverTimer < 10000f && player != null)
            {
                var ai = c.GetBaseAI();
                if (ai != null && (ai.IsAlerted() || ai.HaveTarget()) && BaseAI.IsEnemy(player, c)) show = true;
            }

            if (show && !data.m_gui.activeSelf)
            {
                // Placed over its creature before it shows, so it does not flash where it last was;
                // left hidden while the creature's top is behind the camera.
                var cam = Utils.GetMainCamera();
                var at = cam != null ? Utils.WorldToScreenPointScaled(cam, c.GetTopPoint()) : Vector3.zero;
                // A z at or below zero means the point is behind the camera.
                if (cam == null || at.z <= 0f) show = false;
                else data.m_gui.transform.position = at;
            }

            if (data.m_gui.activeSelf != show) data.m_gui.SetActive(show);
        }

        /// Who to draw the weaknesses on: the one you target, or the one nearest the crosshair.
        private static Character Target(Player player)
        {
            var hover = player != null ? player.GetHoverCreature() : null;
            // The hovered creature wins only if it has a bar this frame.
            foreach (var (_, c) in Shown) if (c == hover) return c;

            var cam = Utils.GetMainCamera();
            if (cam == null) return null;
            var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Character best = null;
            var near = float.MaxValue;
            foreach (var (_, c) in Shown)
            {
                var at = cam.WorldToScreenPoint(c.GetCenterPoint());
                if (at.z <= 0f) continue;
                // Squared distance orders the creatures the same as true distance.
                var away = ((Vector2)at - center).sqrMagnitude;
                if (away >= near) continue;
                near = away;
                best = c;
            }
            return best;
        }

        internal static void Remove()
        {
            foreach (var pair in Bars) pair.Value.Destroy();
            Bars.Clear();
        }

        private static bool Held(KeyboardShortcut key)
        {
            // An unbound key is never held.
            if (key.MainKey == KeyCode.None) return false;
            try
            {
                if (!ZInput.GetKey(key.MainKey, false)) return false;
                // Every modifier must be held along with the main key.
                foreach (var modifier in key.Modifiers) if (!ZInput.GetKey(modifier, false)) return false;
                return true;
            }
            catch { return false; }
        }

        // The order settings lists them in, not the game's Immune-to-Weak.
        private static int Row(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak: return 0;
                case HitData.DamageModifier.Weak: return 1;
                case HitData.DamageModifier.SlightlyWeak: return 2;
                case HitData.DamageModifier.SlightlyResistant: return 3;
                case HitData.DamageModifier.Resistant: return 4;
                case HitData.DamageModifier.VeryResistant: return 5;
                case HitData.DamageModifier.Immune:
                // Ignore is listed with Immune.
                case HitData.DamageModifier.Ignore: return RowImmune;
                // Anything else, Normal included, is plain damage.
                default: return RowNormal;
            }
        }

        /// The word for a row and how much more, less, or none - as settings words it.
        private static string Words(int row)
        {
            // The plain row has no entry in Rows, which is null there, so it takes our own word.
            var word = row == RowNormal ? Translations.Get(Translations.Key.DmgNormal) : Localization.instance.Localize(Rows[row]);
            return word + "  <color=#9A8C78>×" + Times[row] + "</color>";
        }

        /// <summary>
        /// Rows 0 to 2 are more damage, 3 to 5 less, 6 none, and 7 plain.
        /// </summary>
        private static Color RowColor(int row) => row <= 2 ? More : row < RowImmune ? Less : row == RowImmune ? None : Plain;

        /// One creature's bar: the game's widgets hidden and our tube, bulb, name and stars built
        /// in their place, or, over the game's own bar, only the weakness plate.
        private sealed class Bar
        {
            private readonly bool _boss;
            private float _width;
            private float _bulb;
            private float _tube;

            internal bool Ours { get; }
            private RectTransform _lag;

            // Ours only: the tube's fills, the bulb, the name and health, and the stars; the
            // weakness plate below is made for every bar.
            private RectTransform _fill;
            private RectTransform _root;
            private Image _fillImage, _bulbFill;
            private TMP_Text _name, _hp;
            private RectTransform _weak;
            private CanvasGroup _weakGroup;
            private float _lagWait;
            private string _text;
            private int _hpNow = -1, _starLevel = -1;
            private readonly List<GameStar.Star> _stars = new List<GameStar.Star>();
            private readonly List<(CanvasGroup group, bool made, float alpha)> _hidden = new List<(CanvasGroup, bool, float)>();

            internal static Bar Make(EnemyHud.HudData data, bool boss, bool ours)
            {
                var origin = data.m_gui.transform.Find("Health") as RectTransform;
                var name = data.m_name != null ? data.m_name.transform : null;
                return origin != null && name != null ? new Bar(data, origin, boss, ours) : null;
            }

            private Bar(EnemyHud.HudData data, RectTransform health, bool boss, bool ours)
            {
                _boss = boss;
                Ours = ours;
                _width = boss ? BossWidth : Width;
                _bulb = boss ? BossBulb : Bulb;
                _tube = boss ? BossTube : Tube;

                // The root sits where the game's health widget is; the game's widgets are only
                // hidden, so they can be handed back.
                _root = Ui.Rect(Mine, data.m_gui.transform);
                _root.anchorMin = health.anchorMin;
                _root.anchorMax = health.anchorMax;
                _root.pivot = new Vector2(0.5f, 0.5f);
                // Plate-only bars take the game bar's size, so the plate hangs under its real
                // bottom edge.
                _root.sizeDelta = ours ? new Vector2(_width, _bulb) : health.rect.size;
                // Moves from the game widget's pivot to its centre, because our root pivots at
                // 0.5. For example, a pivot x of 0 and a width of 100 shift it +50.
                _root.localPosition = health.localPosition + new Vector3((0.5f - health.pivot.x) * health.rect.width, (0.5f - health.pivot.y) * health.rect.height, 0f);
                // UI draws in sibling order, so as the first child ours sits beneath the game's
                // other children.
                _root.SetAsFirstSibling();
                if (ours) Build(data, health, boss);
                Plate();
            }

            private void Build(EnemyHud.HudData data, RectTransform health, bool boss)
            {
                foreach (var kept in new[] { health, data.m_name.transform, data.m_level2, data.m_level3 })
                {
                    if (kept == null) continue;
                    var group = kept.GetComponent<CanvasGroup>();
                    var made = group == null;
                    if (made) group = kept.gameObject.AddComponent<CanvasGroup>();
                    // Keeps the old alpha and whether the group was added by us, so Destroy can
                    // undo exactly this.
                    _hidden.Add((group, made, group.alpha));
                    group.alpha = 0f;
                }

                var radius = boss ? 4f : 3f;

                var tube = Ui.Rect("Tube", _root);
                tube.anchorMin = tube.anchorMax = new Vector2(0f, 0.5f);
                tube.pivot = new Vector2(0f, 0.5f);
                // The tube starts at the bulb's centre and ends at the bar's right edge: 150 - 13
                // = 137 long.
                tube.anchoredPosition = new Vector2(_bulb / 2f, 0f);
                tube.sizeDelta = new Vector2(_width - _bulb / 2f, _tube);

                // A black edge, then the dark back.
                Widgets.RoundedImage(Ui.Stretch(Ui.Rect("Edge", tube), -1f, -1f, -1f, -1f), new Color(0f, 0f, 0f, 0.9f), radius + 1f);
                Widgets.RoundedImage(Ui.Stretch(Ui.Rect("Back", tube), 0f, 0f, 0f, 0f), Back, radius);

                // The trailing loss behind the fill.
                _lag = Fill(tube, "Lag", Lag, radius);
                _fill = Fill(tube, "Fill", Hurt, radius);
                _fillImage = _fill.GetComponent<Image>();

                // A shine and a shade over it, to draw what the rounding cannot: depth.
                var shine = Ui.Rect("Shine", _fill);
                shine.anchorMin = new Vector2(0f, 0.5f);
                shine.anchorMax = new Vector2(1f, 1f);
                shine.offsetMin = new Vector2(1f, 0f);
                shine.offsetMax = new Vector2(-1f, -1f);
                Widgets.RoundedImage(shine, new Color(1f, 1f, 1f, 0.035f), radius - 1f);
                var shade = Ui.Rect("Shade", _fill);
                shade.anchorMin = new Vector2(0f, 0f);
                shade.anchorMax = new Vector2(1f, 0.35f);
                shade.offsetMin = new Vector2(1f, 1f);
                shade.offsetMax = new Vector2(-1f, 0f);
                Widgets.RoundedImage(shade, new Color(0f, 0f, 0f, 0.2f), radius - 1f);

                // A hairline over the whole thing, to catch the eye against the light ground.
                var hairline = Ui.Image(Ui.Stretch(Ui.Rect("Hairline", tube), 0f, 0f, 0f, 0f), Sprites.RoundedOutline, Line, false);
                // A radius of 3 gives 4 and a boss's radius of 4 gives 3, keeping the outline's
                // corners in line with the fill's.
                hairline.pixelsPerUnitMultiplier = 12f / radius;

                // The bulb: a round dark head at the tube's left end.
                var bulb = Ui.Rect("Bulb", _root);
                bulb.anchorMin = bulb.anchorMax = new Vector2(0f, 0.5f);
                bulb.pivot = new Vector2(0.5f, 0.5f);
                bulb.anchoredPosition = new Vector2(_bulb / 2f, 0f);
                bulb.sizeDelta = new Vector2(_bulb, _bulb);
                Ui.Image(Ui.Stretch(Ui.Rect("Edge", bulb), -1f, -1f, -1f, -1f), Sprites.Circle, new Color(0f, 0f, 0f, 0.9f), false);
                Ui.Image(Ui.Stretch(Ui.Rect("Back", bulb), 0f, 0f, 0f, 0f), Sprites.Circle, Back, false);
                _bulbFill = Ui.Image(Ui.Stretch(Ui.Rect("Fill", bulb), 2f, 2f, 2f, 2f), Sprites.Circle, Hurt, false);
                Ui.Image(Ui.Stretch(Ui.Rect("Ring", bulb), 0f, 0f, 0f, 0f), Sprites.Ring, Line, false);

                // Their health, within the circle.
                _hp = Ui.Label("Health", bulb, "", Fonts.Heading, boss ? 16f : 11f, Palette.Ink, TextAlignmentOptions.Center);
                Ui.Stretch(_hp.rectTransform, 2f, 2f, 2f, 2f);
                _hp.verticalAlignment = VerticalAlignmentOptions.Geometry;
                _hp.enableAutoSizing = true;
                _hp.fontSizeMin = 6f;
                _hp.fontSizeMax = boss ? 16f : 11f;
                _hp.overflowMode = TextOverflowModes.Overflow;
                WindowKit.Shadowed(_hp);

                // The name, above the tube.
                _name = Ui.Label("Name", _root, "", boss ? Fonts.Heading : Fonts.BodyMedium, boss ? 17f : 12f, new Color(0.9f, 0.86f, 0.78f, 1f), TextAlignmentOptions.BottomLeft);
                if (boss) { _name.fontStyle = FontStyles.UpperCase; _name.characterSpacing = 3f; }
                _name.overflowMode = TextOverflowModes.Ellipsis;
                WindowKit.Shadowed(_name);
                var nameRect = _name.rectTransform;
                nameRect.anchorMin = nameRect.anchorMax = new Vector2(0f, 0.5f);
                nameRect.pivot = new Vector2(0f, 0f);
                nameRect.anchoredPosition = new Vector2(_bulb + 2f, _tube / 2f + 1f);
                nameRect.sizeDelta = new Vector2(_width - _bulb - 2f, boss ? 24f : 18f);
            }

            private void Plate()
            {
                _weak = Ui.Rect("Weaknesses", _root);
                _weak.anchorMin = _weak.anchorMax = new Vector2(0.5f, 0f);
                _weak.pivot = new Vector2(0.5f, 1f);
                // Hangs PlateGap below the root's bottom centre.
                _weak.anchoredPosition = new Vector2(0f, -PlateGap);
                Widgets.RoundedImage(_weak, Palette.WithAlpha(Palette.Surface, 0.96f), 6f);
                var frame = Ui.Stretch(Ui.Rect("Frame", _weak), 0f, 0f, 0f, 0f);
                Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.30f), false, null, Sprites.Pixel, Palette.Clear);

                _weakGroup = _weak.gameObject.AddComponent<CanvasGroup>();
                // The plate never catches clicks.
                _weakGroup.blocksRaycasts = false;
                _weakGroup.alpha = 0f;
                _weak.gameObject.SetActive(false);
            }

            /// The top of the name, so whatever hangs over the creature sits above the plate and
            /// covers nothing of what it says. With no name yet, the top of the bulb.
            internal bool Top(out Vector3 top)
            {
                top = Vector3.zero;
                if (_root == null) return false;
                if (_name != null && !string.IsNullOrEmpty(_name.text))
                {
                    var b = _name.textBounds;
                    top = _name.rectTransform.TransformPoint(new Vector3(0f, b.max.y, 0f));
                }
                else top = _root.TransformPoint(new Vector3(0f, _bulb / 2f, 0f));
                return true;
            }

            /// A tube's fill, pivoted on its left edge and rounded to the tube's own corners.
            private static RectTransform Fill(RectTransform tube, string name, Color color, float radius)
            {
                var rect = Ui.Rect(name, tube);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(0f, 0f);
                Widgets.RoundedImage(rect, color, radius);
                return rect;
            }

            /// The length the tube shows, past the bulb that sits over its end.
            private float Length(float share) { return _bulb / 2f + share * (_width - _bulb); }

            /// Draws ours each frame the bar shows.
            internal void Update(EnemyHud.HudData data, Character c)
            {
                if (Ours) Draw(data, c);
            }

            private void Draw(EnemyHud.HudData data, Character c)
            {
                foreach (var (group, made, alpha) in _hidden)
                {
                    // Forced every frame, not only once, so the game's widgets stay hidden
                    // whatever set their alpha since.
                    if (group != null && group.alpha != 0f) group.alpha = 0f;
                }

                var text = data.m_name.text;
                // Level 1 gets no stars, and levels above 6 still show only five.
                var level = Mathf.Clamp(c.GetLevel() - 1, 0, 5);
                // Text and stars are touched only when the name or the level changes.
                if (text != _text || level != _starLevel) { _text = text; _starLevel = level; _name.text = text; Stars(level); }

                // The game's own health, not interpolated: the number and ours agree with it even as
                // a boss sheds the rest of a phase quickly. The tube trails the loss behind the fill.
                var ceiling = Mathf.CeilToInt(Mathf.Max(0f, c.GetHealth()));
                if (ceiling != _hpNow) { _hpNow = ceiling; _hp.text = ceiling.ToString(); }
                var now = Mathf.Clamp01(c.GetHealthPercentage());
                // Healing moves the trail up at once. After 0.35 s of steady loss it follows at
                // 0.6 of the bar per second, so a full drain catches up in about 1.7 s. Scaled
                // time, so it stops while the game is paused.
                if (now >= _lagValue) { _lagValue = now; _lagWait = 0f; }
                else if ((_lagWait += Time.deltaTime) > 0.35f) _lagValue = Mathf.MoveTowards(_lagValue, now, Time.deltaTime * 0.6f);
                _fill.sizeDelta = new Vector2(Length(now), 0f);
                _lag.sizeDelta = new Vector2(Length(_lagValue), 0f);
                // At zero health nothing of the fill is left showing.
                _fill.gameObject.SetActive(now > 0.001f);

                // Tamed and friendly creatures get the green fill.
                var player = Player.m_localPlayer;
                var mine = c.IsTamed() || (player != null && !BaseAI.IsEnemy(player, c));
                var color = mine ? Tame : Hurt;
                // Compared first, so the images are only dirtied when the colour flips.
                if (_fillImage.color != color) { _fillImage.color = color; _bulbFill.color = color; }
            }

            private void Stars(int count)
            {
                while (GameStar.Ready && _stars.Count < count) _stars.Add(GameStar.Make(_root, "Star" + _stars.Count));
                var size = _boss ? 23f : 18f;
                // The name keeps the tube's width; the stars stand left of the bar.
                var room = _width - _bulb - 2f;
                var nameRect = _name.rectTransform;
                nameRect.sizeDelta = new Vector2(room, nameRect.sizeDelta.y);
                for (var i = 0; i < _stars.Count; i++)
                {
                    var star = _stars[i];
                    star.Go.SetActive(i < count);
                    if (i >= count) continue;
                    var rt = star.Root;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(1f, 0.5f);
                    rt.sizeDelta = new Vector2(size, size);
                    // Stacks the stars centred on the bar, 1 px overlapped. For three stars of 18,
                    // the offsets are 17, 0 and -17.
                    rt.anchoredPosition = new Vector2(-1f, ((count - 1) / 2f - i) * (size - 1f));
                }
            }

            /// The weaknesses, in the same rows and words, colours and marks as settings, while you
            /// hold the reveal key. Rebuilt only when the creature's modifiers change.
            internal void Weaknesses(Character c, float alpha)
            {
                var open = alpha > 0f;
                // The plate stays inactive while closed, so it costs nothing.
                if (_weak.gameObject.activeSelf != open) _weak.gameObject.SetActive(open);
                if (!open) return;
                _weakGroup.alpha = alpha;

                var mods = c.GetDamageModifiers();
                var key = 0;
                // Packs the eight modifiers into one base-9 number, one digit per type in Types
                // order. With every digit between 0 and 8, the largest key is 9^8 - 1 =
                // 43,046,720, which fits in an int. The rows are rebuilt only when this number
                // changes.
                for (var d = 0; d < Types.Length; d++) key = key * 9 + ((int)mods.GetModifier(Types[d]) % 9);
                if (key == _weakKey) return;
                _weakKey = key;

                // Hide every part first, then draw the rows the settings screen's way: the word
                // leads, and how much more, less or none follows in its colours.
                foreach (var image in _weakImages) image.gameObject.SetActive(false);
                foreach (var label in _weakLabels) label.gameObject.SetActive(false);
                foreach (var label in _weakTypes) label.gameObject.SetActive(false);

                var types = new List<string>();
                var shown = new List<int>();
                int used = 0, marks = 0;
                float word = 0f, what = 0f;
                for (var row = 0; row < Rows.Length; row++)
                {
                    types.Clear();
                    for (var d = 0; d < Types.Length; d++)
                        if (Row(mods.GetModifier(Types[d])) == row) types.Add(Localization.instance.Localize(TypeNames[d]));
                    if (types.Count == 0) continue;

                    var words = Text(_weakLabels, used, Fonts.BodyMedium, RowColor(row));
                    words.text = Words(row);
                    var listed = Text(_weakTypes, used, Fonts.Body, RowColor(row));
                    listed.text = string.Join(", ", types);
                    word = Mathf.Max(word, words.GetPreferredValues(words.text).x);
                    // The type column is capped at TypesMax, with 1 px of slack against clipping
                    // the last letter.
                    what = Mathf.Max(what, Mathf.Min(TypesMax, listed.GetPreferredValues(listed.text).x + 1f));
                    shown.Add(row);
                    used++;
                }

                var indent = 24f;
                // One width serves both columns, so words and types line up across the rows.
                var column = Mathf.Max(word, what);
                var top = RowTop;
                for (var i = 0; i < used; i++)
                {
                    var row = shown[i];
                    var words = _weakLabels[i];
                    var listed = _weakTypes[i];
                    // The height the types need when wrapped at that width, plus 3.
                    var wrapped = listed.GetPreferredValues(listed.text, column, 0f).y + 3f;
                    if (i > 0) top += RowGap;

                    // Max width, so the colours line up whatever names the rows. The height is fixed
                    // and clips any overflow, so whatever the font draws sits inside its own line.
                    Place(words.rectTransform, indent, top, column + 2f, WordLine);
                    // The sign sits centred in the left pad, at x = 7 + 6 = 13, and 1 px below the
                    // word line's middle.
                    Sign(row, ref marks, Pad + Mark / 2f, top + WordLine / 2f + 1f);
                    Place(listed.rectTransform, indent, top + WordLine - 2f, column + 2f, wrapped);
                    // The types start 2 px into the word line. Each row advances 17 plus its
                    // wrapped height, with RowGap between rows.
                    top += WordLine - 2f + wrapped;
                }
                // Width: the indent, the shared column, and the pad on the right. Height: the last
                // row plus RowBottom.
                _weak.sizeDelta = new Vector2(indent + column + Pad, top + RowBottom);
            }

            private static void Place(RectTransform rt, float x, float y, float w, float h)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
            }

            /// One row's label from a pool, made once and kept, so drawing the weaknesses again
            /// makes nothing new.
            private TMP_Text Text(List<TMP_Text> pool, int index, TMP_FontAsset font, Color color)
            {
                // Grows only to the highest index asked for, and labels are never removed.
                while (pool.Count <= index)
                {
                    var name = Ui.Label("Text", _weak, "", font, 12.5f, color, TextAlignmentOptions.TopLeft);
                    name.richText = true;
                    name.textWrappingMode = TextWrappingModes.Normal;
                    name.overflowMode = TextOverflowModes.Overflow;
                    name.margin = new Vector4(0f, 2f, 0f, 0f);
                    pool.Add(name);
                }
                var widget = pool[index];
                widget.gameObject.SetActive(true);
                widget.font = font;
                widget.color = color;
                return widget;
            }

            // The sign beside a row: an arrow up or down, a cross for immune, a dash for plain damage.
            private void Sign(int row, ref int used, float x, float y)
            {
                var color = RowColor(row);
                if (row < RowImmune)
                {
                    var arrow = Image(ref used, Sprites.Play, color, x, y, Mark, Mark);
                    arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, row <= 2 ? 90f : -90f);
                }
                else if (row == RowImmune)
                {
                    for (var bar = 0; bar < 2; bar++)
                    {
                        var dash = Image(ref used, Sprites.Pixel, color, x, y, 13.8f, 2.5f);
                        dash.rectTransform.localRotation = Quaternion.Euler(0f, 0f, bar == 0 ? 45f : -45f);
                    }
                }
                else Image(ref used, Sprites.Pixel, color, x, y, 9.6f, 2.5f);
            }

            private Image Image(ref int used, Sprite sprite, Color color, float x, float y, float w, float h)
            {
                while (_weakImages.Count <= used)
                {
                    // No sprite at first: a sprite made here and thrown away is a Texture2D that
                    // stays, and a scene's worth is what the bars grew by.
                    var image = Ui.Image(Ui.Rect("Part", _weak), null, Color.white, false);
                    _weakImages.Add(image);
                }
                var part = _weakImages[used++];
                part.gameObject.SetActive(true);
                part.sprite = sprite;
                part.color = color;
                // Pixel parts stretch to w by h, and shaped sprites keep their proportions.
                part.preserveAspect = sprite != Sprites.Pixel;
                var rt = part.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(w, h);
                // Reset, because a reused part may still carry an arrow's or a cross's turn.
                rt.localRotation = Quaternion.identity;
                rt.anchoredPosition = new Vector2(x, -y);
                return part;
            }

            internal void Destroy()
            {
                foreach (var (group, made, alpha) in _hidden)
                {
                    if (group == null) continue;
                    // Groups we added are removed, and ones that were already there get their
                    // alpha back.
                    if (made) UnityEngine.Object.Destroy(group);
                    else group.alpha = alpha;
                }
                // Takes our tube, bulb, texts and plate with it.
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            }

            // Kept between frames: the trailing health, and the weakness parts that are reused.
            private float _lagValue = 1f;
            private readonly List<Image> _weakImages = new List<Image>();
            private readonly List<TMP_Text> _weakLabels = new List<TMP_Text>();
            private readonly List<TMP_Text> _weakTypes = new List<TMP_Text>();
            /// <summary>
            /// No key built from non-negative modifiers is -1, so the first open always draws the
            /// rows.
            /// </summary>
            private int _weakKey = -1;
        }
    }
}
