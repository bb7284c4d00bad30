/*
 * Replaces the contents of the game's trophies panel with a scrolling album of every trophy item
 * the object database holds. Install builds the window once, hooks up its hunt screen and hides
 * the game's own frame. Fill and Refresh then rebuild the tiles through Show. Show reads the local
 * player's trophies and groups the items into biome sections with Sections. It loads fold states
 * into the static Folds map, which every copy shares and which Save writes back to the character
 * on each fold click. Each tile's click handlers capture the tile's index into _tiles, and the
 * selection survives rebuilds by trophy name.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;

namespace JALVATOR.PerfectUI.Windows;

// The trophy album, gems on velvet. Trophies gather under biome banners
// that fold away by a click, a click on a tile shows its lore, and a
// right click can track a trophy on the HUD.
internal sealed class TrophiesScreen : MonoBehaviour
{
    /// <summary>
    /// Install and Fill both find the window under the trophies panel by this name, so it must stay
    /// unique there.
    /// </summary>
    private const string RootName = "JALVATOR_PerfectUI_Trophies";
    /// <summary>
    /// An inactive empty child with this name marks the current build; Install rebuilds any window
    /// that lacks it.
    /// </summary>
    private const string Layout = "Layout_6";
    internal const float Width = 1024f;
    internal const float Height = 840f;
    internal const float TileH = 150f;
    internal const float InfoHeight = 96f;
    internal const float CloseSpace = 78f;
    internal const int Columns = 7;
    /// <summary>
    /// Seven columns of 128 px with 10 px gaps make 7 × 128 + 6 × 10 = 956 px of grid inside the
    /// 1024 px window.
    /// </summary>
    internal const float TileW = 128f;
    private const float GemSize = 86f;

    private InventoryGui _gui;
    private RectTransform _list;
    private ScrollRect _scroll;
    private TMP_Text _collected;
    /// <summary>
    /// Tiles in the order they were made; the index each tile's click closures captured is its
    /// position here, so the list is cleared whenever the tiles are rebuilt.
    /// </summary>
    private readonly List<Tile> _tiles = new List<Tile>();
    private WindowKit.Info _info;
    private TrophyHuntScreen _hunt;
    /// <summary>
    /// Prefab name of the selected trophy, or null when none is selected.
    /// </summary>
    private string _selected;
    private WindowKit.CheckBox _spoilers;

    // The folds persist in the character's custom data.
    private const string FoldKey = "jalvator.perfectui.trophyfolds";
    /// <summary>
    /// Keyed by section key (a biome localisation key or "other"), true meaning open; a section
    /// with no entry opens only when the player has found one of its trophies.
    /// </summary>
    private static readonly Dictionary<string, bool> Folds = new Dictionary<string, bool>();

    // The game's trophy ids under each biome banner, led by the banner's
    // localisation key and a fallback name.
    internal static readonly (string Key, string Fallback, string[] Ids)[] Biomes =
    {
        ("$biome_meadows", "Meadows",
            new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr" }),
        ("$biome_blackforest", "Black Forest",
            new[] { "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman",
                "TrophySkeletonPoison", "TrophySkeleton", "TrophyGhost", "TrophyFrostTroll",
                "TrophyBjorn", "TrophySkeletonHildir", "TrophyTheElder" }),
        ("$biome_ocean", "Ocean",
            new[] { "TrophySerpent" }),
        ("$biome_swamp", "Swamp",
            new[] { "TrophyAbomination", "TrophyBlob", "TrophyDraugr", "TrophyDraugrElite",
                "TrophyLeech", "TrophySurtling", "TrophyWraith", "TrophyKvastur",
                "TrophyWrithan", "TrophyBonemass" }),
        ("$biome_mountain", "Mountain",
            new[] { "TrophyCultist", "TrophyHatchling", "TrophyFenring", "TrophyBlob_Frost",
                "TrophySGolem", "TrophyUlv", "TrophyWolf", "TrophyCultist_Hildir",
                "TrophyDragonQueen" }),
        ("$biome_plains", "Plains",
            new[] { "TrophyDeathsquito", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman",
                "TrophyGrowth", "TrophyLox", "TrophyBjornUndead", "TrophyGoblinBruteBrosShaman",
                "TrophyGoblinBruteBrosBrute", "TrophyGoblinKing" }),
        ("$biome_mistlands", "Mistlands",
            new[] { "TrophyDvergr", "TrophyHare", "TrophyGjall", "TrophySeeker", "TrophySeekerBrute",
                "TrophyTick", "TrophySeekerQueen" }),
        ("$biome_ashlands", "Ashlands",
            new[] { "TrophyAsksvin", "TrophyBonemawSerpent", "TrophyFallenValkyrie", "TrophyCharredArcher",
                "TrophyMorgen", "TrophyVolture", "TrophyCharredMage", "TrophyCharredMelee",
                "TrophyBlob_Lava", "TrophyFader" }),
        ("$biome_deepnorth", "Deep North",
            new[] { "TrophyBarka", "TrophyElaking", "TrophyMole", "TrophyJotunWitch",
                "TrophyJotunWarrior", "TrophyMoose", "TrophyBlob_Morkhalla", "TrophySeal" }),
    };

    // Trophies the game defines but never hands out.
    private static readonly HashSet<string> Unused = new HashSet<string> { "TrophyForestTroll", "TrophyDraugrFem" };

    /// <summary>
    /// Returns without building when there is no gui or trophies panel.
    /// </summary>
    internal static void Install(InventoryGui gui)
    {
        GameObject panel = gui?.m_trophiesPanel;
        if (panel == null) return;

        Transform old = panel.transform.Find(RootName);
        if (old != null)
        {
            // A current build is kept; an older layout is rebuilt along
            // with its hunt screen.
            if (panel.transform.Find("JALVATOR_PerfectUI_TrophyHunt") != null
                && old.Find(Layout) != null) return;
            // DestroyImmediate rather than Destroy, so the Find calls below and the new window of
            // the same name no longer see the old objects in this frame.
            UnityEngine.Object.DestroyImmediate(old.gameObject);
            Transform leftover = panel.transform.Find("JALVATOR_PerfectUI_TrophyHunt");
            if (leftover != null) UnityEngine.Object.DestroyImmediate(leftover.gameObject);
        }

        RectTransform root = WindowKit.Window(panel.transform, RootName, new Vector2(Width, Height));
        Ui.Rect(Layout, root).gameObject.SetActive(false);
        TrophiesScreen screen = root.gameObject.AddComponent<TrophiesScreen>();
        screen._gui = gui;
        // The hunt screen stands beside this one and is built first.
        screen._hunt = TrophyHuntScreen.Install(panel.transform, gui, root);
        // Build runs after _hunt is set, because it writes the hunt screen's button texts and the
        // Hunt button opens it.
        screen.Build(root, panel.transform);

        // The game's own frame is passed to Revert.Hide only after the new window exists; its
        // topic and close texts are read by Build first.
        Transform original = panel.transform.Find("TrophiesFrame");
        if (original != null) Revert.Hide(original.gameObject);
    }

    /// <summary>
    /// Does nothing unless Install has already built the window under this gui's panel.
    /// </summary>
    internal static void Fill(InventoryGui gui)
    {
        TrophiesScreen screen = gui?.m_trophiesPanel != null
            ? gui.m_trophiesPanel.transform.Find(RootName)?.GetComponent<TrophiesScreen>() : null;
        screen?.Show();
    }

    private void Build(RectTransform root, Transform panel)
    {
        // The window title reuses the game frame's topic text, or "Trophies" when that is missing
        // or empty.
        string topic = panel.Find("TrophiesFrame/topic")?.GetComponent<TMP_Text>()?.text;
        WindowKit.Title(root, string.IsNullOrEmpty(topic) ? "Trophies" : topic, Width);

        _collected = WindowKit.Figure(WindowKit.SummaryRow(root, Width), "Collected");

        var (scroll, list) = WindowKit.Column(root, 158f, 186f, 14f);
        _scroll = scroll;
        _list = list;

        _info = new WindowKit.Info(root, CloseSpace, InfoHeight, Texts.TrophiesPick);

        WindowKit.Foot(
            root,
            "Hunt",
            Translations.Get(Translations.Key.TrophyHunt),
            0f,
            () => _hunt.Open());
        // May be null; the close button gets it as is, while the hunt screen falls back to
        // "Close".
        string close = panel.Find("TrophiesFrame/Closebutton")?.GetComponentInChildren<TMP_Text>(true)?.text;
        WindowKit.Close(
            root,
            close,
            () => _gui.OnCloseTrophies());

        // The hunt screen's back and close buttons borrow this window's words.
        _hunt.BackText = string.IsNullOrEmpty(topic) ? "Trophies" : topic;
        _hunt.CloseText = string.IsNullOrEmpty(close) ? "Close" : close;

        _spoilers = WindowKit.Check(root, "Spoilers", Translations.Get(Translations.Key.ShowSpoilers),
            () => ModConfig.ShowSpoilers.Value, v => WindowKit.SetSpoilers(root, v));

        // The gamepad's secondary label is only set when right-click tracking is on and the window
        // carries a PadNav.
        PadNav nav = root.GetComponent<PadNav>();
        if (nav != null && ModConfig.TrackByRightClick.Value) nav.SecondaryLabel = Translations.Get(Translations.Key.PadTrack);
    }

    /// <summary>
    /// Inactive copies are skipped, so a closed window keeps its old tiles until its next Fill.
    /// </summary>
    internal static void Refresh()
    {
        // Every active copy rebuilds, keeping its scroll position.
        TrophiesScreen[] screens = UnityEngine.Object.FindObjectsByType<TrophiesScreen>(FindObjectsSortMode.None);
        foreach (TrophiesScreen screen in screens)
            if (screen.isActiveAndEnabled)
            {
                // Show jumps to the top, so the scroll position is saved before and written back
                // after.
                float vertical = screen._scroll.verticalNormalizedPosition;
                screen.Show();
                screen._scroll.verticalNormalizedPosition = vertical;
                screen._spoilers?.Refresh();
            }
    }

    /// <summary>
    /// Any failure while filling is logged rather than thrown, so it cannot break the caller.
    /// </summary>
    private void Show()
    {
        try
        {
            _hunt.Back();
            Player player = Player.m_localPlayer;
            // Without a player or object database the previous tiles stay as they were.
            if (player == null || ObjectDB.instance == null) return;
            HashSet<string> have = new HashSet<string>(player.GetTrophies());

            List<(string Section, string Title, List<ItemDrop> Drops)> sections = Sections(have);
            // Folds and pins are loaded before the sections are built, because Section reads Folds
            // and each tile's pin mark reads Pins.
            Load(player);
            Pins.Pinned.Load(player);

            // The tile list is cleared alongside the old children so indexes restart at zero.
            for (int i = _list.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_list.GetChild(i).gameObject);
            _tiles.Clear();

            int done = 0, total = 0;
            foreach ((string section, string title, List<ItemDrop> drops) in sections)
            {
                int found = 0;
                foreach (ItemDrop drop in drops) if (have.Contains(drop.name)) found++;
                // A section holding 3 collected of 4 shows "3 / 4" and opens by default; one with
                // 0 found starts folded.
                RectTransform grid = Section(_list, section, title, found + " / " + drops.Count, drops.Count, TileH, found > 0);
                foreach (ItemDrop drop in drops)
                {
                    // Captured per tile: with four tiles in the first section, the first tile of
                    // the second gets index 4.
                    int index = _tiles.Count;
                    Tile tile = new Tile(grid, () => Click(index), () => Track(index));
                    // The spoiler setting is read once per fill, so changing it needs another fill
                    // before the tiles follow.
                    tile.Set(drop, have.Contains(drop.name), ModConfig.ShowSpoilers.Value);
                    tile.Pinned = Pins.Pinned.IsPinnedTrophy(drop.name);
                    _tiles.Add(tile);
                }
                done += found;
                total += drops.Count;
            }

            // Totals add over every section, giving for instance "12 / 60".
            _collected.text = Texts.TrophiesCollected + "  " + WindowKit.Value(done + " / " + total);
            _scroll.verticalNormalizedPosition = 1f;

            // The selection survives a rebuild by the trophy's name.
            int opened = _tiles.FindIndex(t => t.Drop != null && t.Drop.name == _selected);
            // A selected trophy that is no longer known, such as an uncollected one after spoilers
            // are turned off, is deselected.
            Select(opened >= 0 && _tiles[opened].Known ? opened : -1);
        }
        catch (Exception e)
        {
            PerfectUIPlugin.Log.LogError("Trophies window fill failed: " + e);
        }
    }

    // Every trophy the game has, grouped under its biome banner.
    private static List<(string Section, string Title, List<ItemDrop> Drops)> Sections(HashSet<string> have)
    {
        // Trophy items keyed by prefab name; the first item with a given name wins.
        Dictionary<string, ItemDrop> all = new Dictionary<string, ItemDrop>();
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                && !all.ContainsKey(go.name)) all[go.name] = drop;
        }

        List<(string, string, List<ItemDrop>)> result = new List<(string, string, List<ItemDrop>)>();
        HashSet<string> placed = new HashSet<string>();
        foreach ((string key, string fallback, string[] ids) in Biomes)
        {
            List<ItemDrop> drops = new List<ItemDrop>();
            foreach (string id in ids)
                if (all.TryGetValue(id, out ItemDrop drop)) { drops.Add(drop); placed.Add(id); }
            // Sections whose trophies are all missing from the database are left out.
            if (drops.Count > 0) result.Add((key, BiomeName(key, fallback), drops));
        }

        // Trophies no banner lists gather at the end: those the player
        // already has, and those some creature drops, bar the unused ones.
        List<ItemDrop> other = new List<ItemDrop>();
        foreach (KeyValuePair<string, ItemDrop> pair in all)
            if (!placed.Contains(pair.Key)
                && (have.Contains(pair.Key) || (!Unused.Contains(pair.Key) && TrophyOdds.Drops(pair.Key))))
                other.Add(pair.Value);
        // No section is ever returned empty, which Section's row count relies on.
        if (other.Count > 0) result.Add(("other", Texts.TrophiesOther, other));
        return result;
    }

    /// <summary>
    /// Folds is cleared first so one character's folds never carry over to another.
    /// </summary>
    private static void Load(Player player)
    {
        Folds.Clear();
        // Stored as comma-separated "key:1" or "key:0" pairs, for example
        // "$biome_meadows:0,other:1".
        if (player == null || !player.m_customData.TryGetValue(FoldKey, out string data) || string.IsNullOrEmpty(data)) return;
        foreach (string part in data.Split(','))
        {
            int colon = part.LastIndexOf(':');
            // Splitting at the last colon keeps any colon inside a key; a part with no key is
            // ignored, and any value but "1" means closed.
            if (colon > 0) Folds[part.Substring(0, colon)] = part.Substring(colon + 1) == "1";
        }
    }

    /// <summary>
    /// Without a player nothing is written, though Folds keeps the change until the next Load.
    /// </summary>
    private static void Save()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, bool> pair in Folds) parts.Add(pair.Key + ":" + (pair.Value ? "1" : "0"));
        player.m_customData[FoldKey] = string.Join(",", parts);
    }

    // A folding biome banner with its grid of tiles under it: a chevron,
    // the title and tally, and a fading rule beneath.
    private static RectTransform Section(RectTransform list, string key, string title, string tallyText,
        int count, float tileH, bool openByDefault)
    {
        RectTransform section = Ui.Rect("Section", list);
        VerticalLayoutGroup column = section.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = 8f;
        column.childControlWidth = column.childControlHeight = true;
        column.childForceExpandWidth = true;
        column.childForceExpandHeight = false;

        RectTransform heading = Ui.Rect("Heading", section);
        heading.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
        // The clear image gives the whole heading row a graphic, so pointer events can land on it.
        Ui.Image(heading, Sprites.Pixel, Palette.Clear, true);

        RectTransform chevron = Ui.Place(Ui.Rect("Chevron", heading), new Vector2(0f, .5f), Vector2.zero, new Vector2(14f, 14f));
        chevron.pivot = new Vector2(.5f, .5f);
        chevron.anchoredPosition = new Vector2(16f, 2f);
        Image arrow = Ui.Image(chevron, Shapes.Chevron, Palette.Accent);
        TextMeshProUGUI label = Ui.Label("Name", heading, title, Fonts.Heading, 19f, Palette.Accent, TextAlignmentOptions.Left, 4f);
        label.fontStyle = FontStyles.UpperCase;
        Ui.Stretch(label.rectTransform, 30f, 120f, 0f, 4f);
        TextMeshProUGUI tally = Ui.Label("Count", heading, tallyText, Fonts.Heading, 16f, Palette.Dim, TextAlignmentOptions.Right);
        Ui.Stretch(tally.rectTransform, 0f, 8f, 0f, 4f);
        WindowKit.Shadowed(label);
        WindowKit.Shadowed(tally);

        RectTransform rule = Ui.Rect("Rule", heading);
        rule.anchorMin = new Vector2(0f, 0f); rule.anchorMax = new Vector2(1f, 0f);
        rule.pivot = new Vector2(.5f, 0f); rule.sizeDelta = new Vector2(0f, 1f);
        Ui.Image(rule, Sprites.Gradient(Palette.WithAlpha(Palette.Accent, .55f), Palette.WithAlpha(Palette.Accent, 0f)), Color.white);

        RectTransform grid = Ui.Rect("Tiles", section);
        GridLayoutGroup gridGroup = grid.gameObject.AddComponent<GridLayoutGroup>();
        gridGroup.cellSize = new Vector2(TileW, tileH);
        gridGroup.spacing = new Vector2(10f, 10f);
        gridGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        gridGroup.constraintCount = Columns;
        gridGroup.childAlignment = TextAnchor.UpperLeft;
        // Rows are rounded up: 10 trophies give (10 + 6) / 7 = 2 rows, so the grid asks for 2 ×
        // 150 + 10 = 310 px.
        int rows = (count + Columns - 1) / Columns;
        grid.gameObject.AddComponent<LayoutElement>().preferredHeight = rows * tileH + (rows - 1) * 10f;

        // Hides or shows the grid and turns the chevron 90 degrees when folded; the list is marked
        // for rebuild so sections below move up or down.
        void apply(bool open)
        {
            grid.gameObject.SetActive(open);
            arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, open ? 0f : 90f);
            LayoutRebuilder.MarkLayoutForRebuild(list);
        }
        // A saved fold state overrides the default.
        apply(Folds.TryGetValue(key, out bool open) ? open : openByDefault);

        WindowKit.Pick pick = heading.gameObject.AddComponent<WindowKit.Pick>();
        pick.Frame = arrow;
        pick.Rest = .75f;
        pick.Paint();
        pick.Click = () =>
        {
            // The toggle follows the grid's current state and saves at once.
            bool now = !grid.gameObject.activeSelf;
            Folds[key] = now;
            Save();
            apply(now);
        };
        return grid;
    }

    // The game's localisation of a biome banner, when it resolved.
    internal static string BiomeName(string key, string fallback)
    {
        string text = Localization.instance.Localize(key);
        return Missing(text) || text == key ? fallback : text;
    }

    /// <summary>
    /// An index of -1 or out of range clears the selection; an unknown tile is ignored and the
    /// previous selection stays.
    /// </summary>
    private void Select(int index)
    {
        Tile tile = index >= 0 && index < _tiles.Count ? _tiles[index] : null;
        if (tile != null && (!tile.Known || tile.Drop == null)) return;
        _selected = tile?.Drop != null ? tile.Drop.name : null;
        foreach (Tile each in _tiles) each.Selected = each == tile;

        if (tile == null)
        {
            _info.Show(null, null);
            return;
        }

        // The lore key is the item's name key with "_lore" appended; unresolved lore shows as an
        // empty text.
        string lore = Localization.instance.Localize(tile.Drop.m_itemData.m_shared.m_name + "_lore");
        _info.Show(tile.Name, Missing(lore) ? "" : lore);
    }

    // The tile's right click, when the user has turned it to tracking.
    // Only known trophies that a creature drops are tracked, and no boss
    // trophy.
    private void Track(int index)
    {
        if (!ModConfig.TrackByRightClick.Value || index < 0 || index >= _tiles.Count) return;
        Tile tile = _tiles[index];
        if (!tile.Known || tile.Drop == null || !TrophyOdds.Drops(tile.Drop.name) || TrophyOdds.IsBoss(tile.Drop.name)) return;
        Pins.TrophyTrack.Toggle(tile.Drop.name);
        // After the toggle every tile's mark is set again from the pin list, not just this tile's.
        foreach (Tile each in _tiles) each.Pinned = each.Drop != null && Pins.Pinned.IsPinnedTrophy(each.Drop.name);
    }

    private void Click(int index)
    {
        // Clicking the already selected tile deselects it.
        bool collapse = index >= 0 && index < _tiles.Count && _tiles[index].Drop != null && _tiles[index].Drop.name == _selected;
        Select(collapse ? -1 : index);
    }

    // A trophy's localised name without its trailing "trophy", or a
    // readable form of its key when the game has none.
    internal static string TrophyName(ItemDrop.ItemData.SharedData shared)
    {
        string name = Localization.instance.Localize(shared.m_name);
        // Drops the seven characters of " trophy" in any case, so "Boar trophy" becomes "Boar".
        if (name.EndsWith(" trophy", StringComparison.OrdinalIgnoreCase)) name = name.Remove(name.Length - 7);
        return Missing(name) ? Readable(shared.m_name) : name;
    }

    /// <summary>
    /// Text that is empty or starts with "[" counts as unresolved.
    /// </summary>
    private static bool Missing(string text)
    {
        return string.IsNullOrEmpty(text) || text.StartsWith("[");
    }

    /// <summary>
    /// "$item_trophy_boar" loses "$", then "item_trophy_" (tried before "item_"), and becomes
    /// "Boar"; an empty result returns the key unchanged.
    /// </summary>
    private static string Readable(string key)
    {
        string text = key.TrimStart('$');
        foreach (string prefix in new[] { "item_trophy_", "item_" })
            if (text.StartsWith(prefix)) { text = text.Substring(prefix.Length); break; }
        text = text.Replace('_', ' ').Trim();
        return text.Length > 0 ? char.ToUpper(text[0]) + text.Substring(1) : key;
    }

    /// <summary>
    /// One tile's objects and state; the screen reads Drop, Known and Name when selecting and
    /// tracking.
    /// </summary>
    private sealed class Tile
    {
        internal readonly RectTransform Root;
        internal ItemDrop Drop;
        internal bool Known;
        internal string Name;

        private readonly CanvasGroup _group;
        private readonly Image _icon, _glow, _pinMark;
        private readonly TMP_Text _name, _question;
        private readonly WindowKit.Pick _pick;
        private readonly RectTransform _boss, _wash;

        // A boss trophy wears a gold ring and a faint gold wash.
        private static readonly Color BossGold = new Color(1f, .84f, .38f, 1f);

        internal bool Selected { set => _pick.Selected = value; }

        internal bool Pinned { set => _pinMark.gameObject.SetActive(value); }

        /// <summary>
        /// The boss ring, wash and pin mark are built hidden; Set and the Pinned setter decide when
        /// they show.
        /// </summary>
        internal Tile(RectTransform parent, Action click, Action rightClick)
        {
            Root = Ui.Rect("Trophy", parent);
            _group = Root.gameObject.AddComponent<CanvasGroup>();

            Image frame = WindowKit.Plate(Root);

            RectTransform gem = Gems.Gem(Root, "Gem", new Vector2(64f, 99f), GemSize, .85f);
            _glow = Ui.Image(Ui.Stretch(Ui.Rect("Glow", gem), 14f, 14f, 14f, 14f),
                Sprites.DiamondFill, Palette.WithAlpha(Palette.Accent, .14f));
            _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", gem), new Vector2(.5f, .5f), Vector2.zero, new Vector2(58f, 58f)), null, Color.white);
            _icon.preserveAspect = true;
            _question = Ui.Label("Unknown", gem, "?", Fonts.Heading, 36f, Palette.Dim, TextAlignmentOptions.Center);
            Ui.Stretch(_question.rectTransform, 0f, 0f, 0f, 0f);

            _name = Ui.Label("Name", Root, "", Fonts.BodyMedium, 14f, Palette.Ink, TextAlignmentOptions.Top);
            Ui.Place(_name.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 6f), new Vector2(118f, 40f));
            _name.rectTransform.pivot = new Vector2(.5f, 0f);
            _name.rectTransform.anchoredPosition = new Vector2(0f, 6f);
            _name.textWrappingMode = TextWrappingModes.Normal;
            _name.enableAutoSizing = true;
            _name.fontSizeMin = 11f;
            _name.fontSizeMax = 14f;
            _name.lineSpacing = -6f;
            WindowKit.Shadowed(_name);
            WindowKit.Shadowed(_question);

            _boss = Ui.Stretch(Ui.Rect("Boss", Root), 0f, 0f, 0f, 0f);
            Image bossRing = Ui.Image(Ui.Stretch(Ui.Rect("Frame", _boss), 0f, 0f, 0f, 0f),
                Sprites.RoundedOutline, BossGold);
            bossRing.pixelsPerUnitMultiplier = 2f;
            _wash = Ui.Stretch(Ui.Rect("BossWash", Root), 0f, 0f, 0f, 0f);
            Widgets.RoundedImage(_wash, Palette.WithAlpha(BossGold, .018f), 6f);
            // As first sibling the wash draws behind the tile's plate and gem.
            _wash.SetAsFirstSibling();
            _wash.gameObject.SetActive(false);
            // The ring's graphics take no raycasts, so clicks reach the tile beneath.
            foreach (Graphic graphic in _boss.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            _boss.gameObject.SetActive(false);

            RectTransform mark = Ui.Place(Ui.Rect("Pinned", Root), new Vector2(1f, 1f), new Vector2(-14f, -14f), new Vector2(18f, 18f));
            _pinMark = Ui.Image(mark, Shapes.Pin, Palette.Accent);
            _pinMark.preserveAspect = true;
            mark.gameObject.SetActive(false);

            _pick = Root.gameObject.AddComponent<WindowKit.Pick>();
            _pick.Frame = frame;
            _pick.Click = click;
            _pick.RightClick = rightClick;
        }

        // Known means collected or revealed by spoilers: the icon and name
        // show, and only a known tile can be picked.
        internal void Set(ItemDrop drop, bool collected, bool spoilers)
        {
            bool known = collected || spoilers;
            Drop = drop; Known = known; Name = known ? TrophyHuntScreen.ShortName(drop.m_itemData.m_shared) : null;
            _icon.gameObject.SetActive(known);
            _glow.gameObject.SetActive(collected);
            _question.gameObject.SetActive(!known);
            if (known) _icon.sprite = drop.m_itemData.GetIcon();
            _name.text = known ? Name : "???";
            _name.color = collected ? Palette.Ink : Palette.Dim;
            _icon.color = collected ? Color.white : new Color(.45f, .45f, .45f, 1f);
            // A collected tile is fully opaque, a spoiler-only tile 0.4, and an unknown tile 0.5.
            _group.alpha = collected ? 1f : spoilers ? .4f : .5f;
            _pick.Interactive = known;

            // The boss ring and wash show even on an unknown tile.
            bool boss = TrophyOdds.IsBoss(drop.name);
            _boss.gameObject.SetActive(boss);
            _wash.gameObject.SetActive(boss);
        }
    }
}
