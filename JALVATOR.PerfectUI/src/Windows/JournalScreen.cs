using System;
using System.Collections.Generic;
using System.Globalization;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Windows;

// The journal (the raven in the inventory) as tabs: the effects on the player with
// their time left, the message log, what has been learnt with a search over it, and
// the character's statistics, with the pictures of the things they count.
internal sealed class JournalScreen : MonoBehaviour
{
    private const string RootName = "JALVATOR_PerfectUI_Journal";
    private const string Layout = "Layout_1";
    private const float Width = 1024f;
    private const float Height = 840f;
    private const float TabW = 180f;
    private const float CloseSpace = 78f;
    // A statistics section shows this many rows until it is opened in full.
    private const int Fold = 8;
    private const string EffectsTopic = "$inventory_activeeffects";

    private enum Tab { Effects, Messages, Knowledge, Stats }

    private static JournalScreen _shown;
    private TextsDialog _dialog;
    private Player _player;
    private RectTransform _list;
    private ScrollRect _scroll;
    private TMP_Text _title, _summary, _empty;
    private TMP_InputField _search;
    private Tab _tab;
    private float _nextTick;
    private readonly List<(WindowKit.Pick Pick, Tab Which)> _tabs = new();
    private readonly List<Row> _rows = new();
    // The effect rows' time labels, moved on while the effects tab is up.
    private readonly List<(TMP_Text Text, StatusEffect Effect)> _timers = new();
    // The statistics sections opened in full, by their title key.
    private readonly HashSet<Translations.Key> _open = new();

    // An existing root that holds the Layout marker child is reused; one without it is rebuilt.
    internal static void Install(TextsDialog dialog)
    {
        if (dialog == null) return;
        var existing = dialog.transform.Find(RootName);
        if (existing != null)
        {
            if (existing.Find(Layout) != null) return;
            UnityEngine.Object.DestroyImmediate(existing.gameObject);
        }
        // The game's own journal is hidden, not destroyed, so unloading brings it back.
        foreach (Transform child in dialog.transform)
            if (!child.name.StartsWith("JALVATOR")) Revert.Hide(child.gameObject);
        var root = WindowKit.Window(dialog.transform, RootName, new Vector2(Width, Height));
        Ui.Rect(Layout, root).gameObject.SetActive(false);
        var screen = root.gameObject.AddComponent<JournalScreen>();
        screen._dialog = dialog;
        screen.Build(root);
    }

    // Does nothing until Install has added the screen to this dialog.
    internal static void Fill(TextsDialog dialog, Player player)
    {
        if (dialog == null || player == null) return;
        var screen = dialog.transform.Find(RootName)?.GetComponent<JournalScreen>();
        screen?.Show(player);
    }

    // Whether the player is typing in the knowledge search.
    internal static bool SearchFocused =>
        _shown != null && _shown._search != null && _shown.gameObject.activeInHierarchy && _shown._search.isFocused;

    private void Build(RectTransform root)
    {
        WindowKit.Title(root, "", Width);
        _title = root.Find("Title").GetComponent<TMP_Text>();
        _summary = WindowKit.Figure(WindowKit.SummaryRow(root, Width), "Count");
        for (var i = 0; i < 4; i++)
        {
            var tab = (Tab)i;
            var plate = Ui.Rect(tab.ToString(), root);
            plate.pivot = plate.anchorMin = plate.anchorMax = new Vector2(0f, 1f);
            plate.anchoredPosition = new Vector2(32f + i * (TabW + 6f), -164f);
            plate.sizeDelta = new Vector2(TabW, 36f);
            var frame = WindowKit.Plate(plate);
            var label = Ui.Label("Text", plate, TabName(tab), Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(label.rectTransform, 6f, 6f);
            WindowKit.Shadowed(label);
            var pick = plate.gameObject.AddComponent<WindowKit.Pick>();
            pick.Frame = frame;
            pick.Click = () => Open(tab);
            _tabs.Add((pick, tab));
        }
        _search = BuildField.Copy(root, "JALVATOR_PerfectUI_JournalSearch");
        if (_search != null)
        {
            var box = (RectTransform)_search.transform;
            box.pivot = box.anchorMin = box.anchorMax = new Vector2(0f, 1f);
            box.anchoredPosition = new Vector2(32f, -210f);
            box.sizeDelta = new Vector2(Width - 64f, 36f);
            box.localScale = Vector3.one;
            _search.onValueChanged.AddListener(_ => ApplySearch());
            ClearButton.Attach(_search, null, 0f, 30f);
        }
        (_scroll, _list) = WindowKit.Column(root, 210f, CloseSpace, 6f);
        _empty = Ui.Label("Empty", _scroll.viewport, "", Fonts.BodyMedium, 20f, Palette.Dim, TextAlignmentOptions.Center);
        Ui.Stretch(_empty.rectTransform, 20f, 20f, 20f, 20f);
        _empty.textWrappingMode = TextWrappingModes.Normal;
        WindowKit.Shadowed(_empty);
        WindowKit.Close(root, Localization.instance.Localize("$menu_close"), Close);
        var nav = root.GetComponent<PadNav>();
        if (nav != null)
        {
            nav.Close = Close;
            nav.BumperLabel = Translations.Get(Translations.Key.PadTabs);
            // Adding 4 keeps the index non-negative when stepping back from the first tab.
            nav.Bumper = step => Open((Tab)(((int)_tab + (step < 0 ? -1 : 1) + 4) % 4));
        }
    }

    // The dialog is the game's; closing it is hiding it.
    private void Close() => _dialog.gameObject.SetActive(false);

    // Opening again keeps the tab last shown, with the search emptied.
    private void Show(Player player)
    {
        _player = player;
        _shown = this;
        _search?.SetTextWithoutNotify("");
        Open(_tab);
    }

    private void Open(Tab tab)
    {
        _tab = tab;
        foreach (var (pick, which) in _tabs) pick.Selected = which == tab;
        _title.text = TabName(tab);
        var search = tab == Tab.Knowledge && _search != null;
        if (_search != null) _search.gameObject.SetActive(search);
        // The list starts under the tabs, or under the search field when it shows.
        ((RectTransform)_scroll.transform).offsetMax = new Vector2(-18f, search ? -256f : -210f);
        Refill();
        _scroll.verticalNormalizedPosition = 1f;
    }

    private void Refill()
    {
        if (_player == null) return;
        // Deactivated before Destroy, which only takes effect at the end of the frame, so the
        // stale rows take no place in the layout of the new ones.
        for (var i = _list.childCount - 1; i >= 0; i--)
        {
            var stale = _list.GetChild(i).gameObject;
            stale.SetActive(false);
            Destroy(stale);
        }
        _rows.Clear();
        _timers.Clear();
        if (_tab == Tab.Effects) FillEffects();
        else if (_tab == Tab.Messages) FillMessages();
        else if (_tab == Tab.Knowledge) FillKnowledge();
        else FillStats();
        _summary.text = TabName(_tab) + "  " + WindowKit.Value(_rows.Count.ToString());
        ApplySearch();
        Lit.Apply(_list);
    }

    private void ApplySearch()
    {
        var text = _tab == Tab.Knowledge && _search != null ? _search.text : "";
        var words = text.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var shown = 0;
        foreach (var row in _rows)
        {
            var match = true;
            // Every word must appear in the topic or the text, in any order.
            foreach (var w in words)
                if (!row.Haystack.Contains(w)) { match = false; break; }
            row.Root.gameObject.SetActive(match);
            if (match) shown++;
        }
        _empty.text = _rows.Count > 0 ? Translations.Get(Translations.Key.NothingFound) : Translations.Get(
            _tab == Tab.Effects ? Translations.Key.JournalNoEffects
            : _tab == Tab.Messages ? Translations.Key.JournalNoLog
            : _tab == Tab.Knowledge ? Translations.Key.JournalNoKnowledge : Translations.Key.NothingFound);
        _empty.gameObject.SetActive(shown == 0);
    }

    // The effects tab's times run on while it is up; an effect that began or ended rebuilds it.
    private void Update()
    {
        if (_tab != Tab.Effects || _player == null || Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 0.5f;
        var now = Effects();
        if (now.Count != _timers.Count || !_timers.TrueForAll(t => now.Contains(t.Effect))) { Refill(); return; }
        foreach (var (text, effect) in _timers) text.text = Left(effect);
    }

    private List<StatusEffect> Effects()
    {
        var list = new List<StatusEffect>();
        foreach (StatusEffect effect in _player.GetSEMan().GetStatusEffects())
            if (effect != null && !string.IsNullOrEmpty(effect.m_name)) list.Add(effect);
        return list;
    }

    private void FillEffects()
    {
        foreach (var effect in Effects())
        {
            // The tooltip is the game's description of the effect, with the lines other patches
            // add to it, such as the skill gain.
            var tip = effect.GetTooltipString();
            var row = Add(effect.m_icon, Localization.instance.Localize(effect.m_name), Left(effect),
                string.IsNullOrEmpty(tip) ? null : Localization.instance.Localize(tip).Trim());
            _timers.Add((row.Value, effect));
        }
    }

    // A timed effect counts down to 0:00; one without a time lasts while its cause does.
    private static string Left(StatusEffect effect) => effect.m_ttl > 0f
        ? Clock(Mathf.Max(0f, effect.m_ttl - effect.m_time))
        : Translations.Get(Translations.Key.JournalPermanent);

    private static string Clock(float seconds)
    {
        var s = Mathf.CeilToInt(seconds);
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
    }

    // Newest first, each with the time it came: today's by the clock, older ones with the date.
    private void FillMessages()
    {
        var log = MessageLog.For(_player);
        for (var i = log.Count - 1; i >= 0; i--)
        {
            var e = log[i];
            var at = e.At.Date == DateTime.Today ? e.At.ToString("t", CultureInfo.CurrentCulture) : e.At.ToString("g", CultureInfo.CurrentCulture);
            Add(e.Icon, e.Text, at, null);
        }
    }

    // What the dialog's Setup has just listed for the player, topic over text. The effects have
    // their own tab, so the game's entry for them is left out here.
    private void FillKnowledge()
    {
        if (_dialog.m_texts == null) return;
        foreach (TextsDialog.TextInfo text in _dialog.m_texts)
            if (text.m_topic != EffectsTopic) Add(null, Localization.instance.Localize(text.m_topic), "", Localization.instance.Localize(text.m_text));
    }

    // The character's counts, summed over every stats record of the profile, section by section.
    private void FillStats()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile?.m_playerStats == null) return;
        var keys = new[] { Translations.Key.JournalStats, Translations.Key.SecKilled, Translations.Key.SecPicked,
            Translations.Key.SecCrafted, Translations.Key.SecBuilt, Translations.Key.SecEaten, Translations.Key.SecGathered,
            Translations.Key.SecDeaths, Translations.Key.SecWorlds };
        var sums = Array.ConvertAll(keys, _ => new Dictionary<string, float>());
        foreach (var stats in profile.m_playerStats)
        {
            if (stats == null) continue;
            Sum(sums[0], stats.m_stats);
            if (stats.m_enemyStats != null) foreach (var enemies in stats.m_enemyStats) Sum(sums[1], enemies);
            Sum(sums[2], stats.m_itemPickupStats);
            Sum(sums[3], stats.m_itemCraftStats);
            Sum(sums[4], stats.m_piecesPlacedStats);
            Sum(sums[5], stats.m_foodEatenStats);
            Sum(sums[6], stats.m_pickableStats);
            Sum(sums[8], stats.m_knownWorlds);
        }
        // The causes of death are stats of their own, shown as their own section.
        foreach (var key in new List<string>(sums[0].Keys))
            if (key.StartsWith("DeathBy")) { sums[7][key] = sums[0][key]; sums[0].Remove(key); }
        // The stats keep their own order, the rest come largest first. World names are the
        // player's own words, so they are shown as written and without a count.
        for (var i = 0; i < keys.Length; i++) Section(keys[i], sums[i], byAmount: i > 0, world: i == 8);
    }

    private static void Sum<T>(Dictionary<string, float> into, Dictionary<T, float> from)
    {
        if (from == null) return;
        // Keys of any kind (stat types, names) are counted under their text.
        foreach (var kv in from)
            into[kv.Key.ToString()] = (into.TryGetValue(kv.Key.ToString(), out var had) ? had : 0f) + kv.Value;
    }

    // A heading and the section's rows. Only counts above zero are listed; a section with none
    // is left out.
    private void Section(Translations.Key title, Dictionary<string, float> values, bool byAmount = true, bool world = false)
    {
        var entries = new List<KeyValuePair<string, float>>();
        foreach (var kv in values) if (kv.Value > 0f) entries.Add(kv);
        if (entries.Count == 0) return;
        if (byAmount) entries.Sort((a, b) => b.Value.CompareTo(a.Value));
        var open = _open.Contains(title);
        var toggle = entries.Count <= Fold ? null : open ? Translations.Get(Translations.Key.JournalLess)
            : Translations.Get(Translations.Key.JournalMore).Replace("{0}", entries.Count.ToString());
        Heading(Translations.Get(title), toggle, () =>
        {
            if (!_open.Remove(title)) _open.Add(title);
            Refill();
        });
        for (var i = 0; i < entries.Count && (open || i < Fold); i++)
        {
            var key = entries[i].Key;
            if (world) { Add(null, key, "", null); continue; }
            var (name, icon) = Named(key);
            Add(icon, name, Amount(key, entries[i].Value), null);
        }
    }

    private void Heading(string title, string toggle, Action click)
    {
        var heading = Ui.Rect("Section", _list);
        heading.gameObject.AddComponent<LayoutElement>().preferredHeight = 38f;
        var name = Ui.Label("Name", heading, title, Fonts.Heading, 19f, Palette.Accent, TextAlignmentOptions.Left, 4f);
        name.fontStyle = FontStyles.UpperCase;
        Ui.Stretch(name.rectTransform, 8f, 220f, 0f, 4f);
        WindowKit.Shadowed(name);
        // A fading rule under the heading.
        Ui.Image(Ui.Stretch(Ui.Rect("Rule", heading), 0f, 0f, 37f, 0f), Sprites.Gradient(Palette.WithAlpha(Palette.Accent, 0.55f), Palette.WithAlpha(Palette.Accent, 0f)), Color.white);
        if (toggle == null) return;
        var more = Widgets.Button(heading, "More", toggle, false, new Vector2(200f, 30f), click);
        Ui.Place((RectTransform)more.transform, new Vector2(1f, 0.5f), new Vector2(-4f, 2f), new Vector2(200f, 30f));
    }

    // Stats whose names say distance are kept in metres, and those that start with Time in
    // seconds; every other count is a plain number.
    private static string Amount(string key, float value)
    {
        if (key.Contains("Distance"))
            return value >= 1000f ? string.Format(Translations.Get(Translations.Key.UnitKm), (value / 1000f).ToString("0.0"))
                : string.Format(Translations.Get(Translations.Key.UnitM), Mathf.RoundToInt(value));
        if (key.StartsWith("Time"))
            return string.Format(Translations.Get(Translations.Key.UnitHoursMinutes), (int)(value / 3600f), (int)(value / 60f) % 60);
        return Mathf.RoundToInt(value).ToString("N0", CultureInfo.CurrentCulture);
    }

    // Things the game knows an item or a build piece for, by prefab name or by name token.
    private static readonly Dictionary<string, (string Name, Sprite Icon)> Known = new();
    private static ObjectDB _knownFor;
    private static string _knownLanguage;

    // An item or piece gives its own name and picture; anything else is named by StatNames.
    private static (string Name, Sprite Icon) Named(string key)
    {
        var odb = ObjectDB.instance;
        var language = Localization.instance.GetSelectedLanguage();
        // Rebuilt per ObjectDB and language, since both the things and their names depend on them.
        if (odb != _knownFor || language != _knownLanguage)
        {
            _knownFor = odb;
            _knownLanguage = language;
            Known.Clear();
            if (odb != null)
                foreach (var go in odb.m_items)
                {
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    var shared = drop?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    Learn(go.name, shared.m_name, shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null);
                    if (shared.m_buildPieces == null) continue;
                    foreach (var pg in shared.m_buildPieces.m_pieces)
                    {
                        var piece = pg != null ? pg.GetComponent<Piece>() : null;
                        if (piece != null) Learn(pg.name, piece.m_name, piece.m_icon);
                    }
                }
        }
        return Known.TryGetValue(key, out var known) ? known : (StatNames.Of(key), (Sprite)null);
    }

    // The first thing seen under a key keeps it.
    private static void Learn(string prefab, string token, Sprite icon)
    {
        var entry = (Localization.instance.Localize(string.IsNullOrEmpty(token) ? prefab : token), icon);
        if (!Known.ContainsKey(prefab)) Known[prefab] = entry;
        if (!string.IsNullOrEmpty(token) && !Known.ContainsKey(token)) Known[token] = entry;
    }

    private Row Add(Sprite icon, string name, string value, string body)
    {
        var row = new Row(_list, icon, name, value, body);
        _rows.Add(row);
        return row;
    }

    // The game's word for the tabs it had itself, in English where it has none.
    private static string TabName(Tab tab)
    {
        if (tab == Tab.Knowledge) return Translations.Get(Translations.Key.JournalKnowledge);
        if (tab == Tab.Stats) return Translations.Get(Translations.Key.JournalStats);
        var key = tab == Tab.Effects ? EffectsTopic : "$inventory_logs";
        var text = Localization.instance.Localize(key);
        return !StatNames.Missing(text, key) ? text : tab == Tab.Effects ? "Active effects" : "Messages";
    }

    // One line of the journal: a picture when there is one, the name with its value at the
    // right, and the text under them, wrapped to its full length.
    private sealed class Row
    {
        internal readonly RectTransform Root;
        internal readonly TMP_Text Value;
        internal readonly string Haystack;

        internal Row(RectTransform parent, Sprite icon, string name, string value, string body)
        {
            Root = Ui.Rect("Row", parent);
            var stack = Root.gameObject.AddComponent<VerticalLayoutGroup>();
            // A picture takes the left of the row and makes it tall enough for its gem.
            stack.padding = icon != null ? new RectOffset(70, 16, 14, 14) : new RectOffset(16, 16, 8, 8);
            stack.spacing = 2f;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            // The plate's frame lies over the row and takes no place in its stack.
            WindowKit.Plate(Root).gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            if (icon != null)
            {
                var gem = Gems.Gem(Root, "Gem", new Vector2(36f, -28f), 46f, 0.85f);
                gem.anchorMin = gem.anchorMax = new Vector2(0f, 1f);
                gem.anchoredPosition = new Vector2(36f, -28f);
                gem.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                var picture = Ui.Image(Ui.Place(Ui.Rect("Icon", gem), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30f, 30f)), icon, Color.white);
                picture.preserveAspect = true;
            }
            var head = Ui.Rect("Head", Root);
            head.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            var title = Ui.Label("Name", head, name, Fonts.BodyMedium, 17f, Palette.Ink, TextAlignmentOptions.Left);
            Ui.Stretch(title.rectTransform, 0f, string.IsNullOrEmpty(value) ? 0f : 210f, 0f, 0f);
            Value = Ui.Label("Value", head, value, Fonts.Heading, 17f, Palette.Accent, TextAlignmentOptions.Right);
            Ui.Place(Value.rectTransform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(200f, 28f));
            WindowKit.Shadowed(title);
            WindowKit.Shadowed(Value);
            if (!string.IsNullOrEmpty(body))
            {
                var text = Ui.Label("Text", Root, body, Fonts.Body, 15f, Palette.Dim, TextAlignmentOptions.TopLeft);
                text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Overflow;
                WindowKit.Shadowed(text);
            }
            Haystack = (name + " " + body).ToLowerInvariant();
        }
    }
}
