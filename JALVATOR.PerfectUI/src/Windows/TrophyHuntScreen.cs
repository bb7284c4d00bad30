/*
 * Shows a window of every non-boss trophy that some creature drops, either alphabetically or
 * grouped into biome sections that can fold, filtered by the words typed in its search field, and
 * lets the player pin one. Install makes the window hidden, Open builds it once and hides the
 * Trophies panel, and Fill throws away and rebuilds every row from ObjectDB. The selection is kept
 * as a drop name, not an index, so it lives through refills, while the row indexes captured by
 * click handlers hold only until the next Fill. The static _shown instance lets Refresh and
 * SearchFocused reach the open window, and fold choices are written into the local player's custom
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Pins;
using BepInEx.Logging;

namespace JALVATOR.PerfectUI.Windows
{
    // Every drop in the game that is actually a trophy, one per line,
    // alphabetical, filtered by what the player writes. Pinning one aims the
    // Table at the creature that drops it.
    internal sealed class TrophyHuntScreen : MonoBehaviour
    {
        /// <summary>
        /// Does nothing until some window has been opened and while that window is hidden; a
        /// failing Fill is logged rather than thrown, so the caller carries on.
        /// </summary>
        internal static void Refresh()
        {
            // Refill is also what picks up a pin the Table wrote on its own,
            // so the glyph catches up with the log.
            if (_shown == null || _shown._root == null || !_shown._root.gameObject.activeInHierarchy)
                return;
            try { _shown.Fill(); }
            catch (Exception e) { PerfectUIPlugin.Log.LogError("Trophy hunt refill failed: " + e); }
        }

        internal const string RootName = "JALVATOR_PerfectUI_TrophyHunt";

        /// <summary>
        /// Preferred height given to each row's LayoutElement in the Row constructor.
        /// </summary>
        private const float RowH = 58f;

        /// <summary>
        /// Every row built by the last Fill, in build order; a row's position here is the index its
        /// click handlers captured and the index Select and ScrollTo take. In biome mode it holds
        /// the rows of all sections, section by section.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Stays empty in alphabetical mode, since only the biome branch of Fill adds sections.
        /// </summary>
        private readonly List<Section> _sections = new List<Section>();

        // Where each biome's rows were last tucked. Without a saved fold, a
        // biome is open only while one of its trophies is pinned.
        private readonly Dictionary<string, bool> _folds = new Dictionary<string, bool>();
        /// <summary>
        /// Key in the player's m_customData under which SaveFolds stores the fold string and
        /// LoadFolds reads it back.
        /// </summary>
        private const string FoldKey = "jalvator.perfectui.huntfolds";

        private InventoryGui _gui;
        private RectTransform _root;
        private RectTransform _trophies;
        private RectTransform _list;
        private ScrollRect _scroll;
        private WindowKit.Info _info;
        private TMP_Text _tracking;
        private TMP_Text _trackLabel;
        private TMP_InputField _search;
        private TMP_Text _nothing;
        /// <summary>
        /// The last window opened; set in Open and read by Refresh and SearchFocused.
        /// </summary>
        private static TrophyHuntScreen _shown;
        /// <summary>
        /// Prefab name of the selected drop, so a refill can find the same trophy again among new
        /// rows.
        /// </summary>
        private string _selected;
        private bool _built;

        private WindowKit.CheckBox _byBiome;

        /// <summary>
        /// Both texts are read only when Build runs, so changing them after the first Open leaves
        /// the built buttons as they were.
        /// </summary>
        internal string BackText = "Trophies";
        internal string CloseText = "Close";

        internal static TrophyHuntScreen Install(Transform panel, InventoryGui gui, RectTransform trophies)
        {
            // The window is created at 1024 by 840 and starts hidden; nothing inside it is built
            // until the first Open.
            RectTransform root = WindowKit.Window(panel, RootName, new Vector2(1024, 840));
            TrophyHuntScreen screen = root.gameObject.AddComponent<TrophyHuntScreen>();
            screen._gui = gui;
            screen._root = root;
            screen._trophies = trophies;
            root.gameObject.SetActive(false);
            return screen;
        }

        private void Build()
        {
            // Set before any building, so a later Open never builds a second time even if this run
            // stopped partway.
            _built = true;
            WindowKit.Title(_root, Translations.Get(Translations.Key.TrophyHunt), 1024);
            _tracking = WindowKit.Figure(WindowKit.SummaryRow(_root, 1024), "Tracking");

            _search = BuildField.Copy(_root, "JALVATOR_PerfectUI_HuntSearch");
            // BuildField.Copy can hand back null; the window then has no search field and
            // ApplySearch filters with empty text.
            if (_search != null)
            {
                RectTransform f = _search.transform as RectTransform;
                f.anchorMin = f.anchorMax = f.pivot = new Vector2(0, 1);
                f.sizeDelta = new Vector2(440, 36);
                f.anchoredPosition = new Vector2(28, -164);
                f.localScale = Vector3.one;
                // Each keystroke reruns the filter over all rows.
                _search.onValueChanged.AddListener((string _) => ApplySearch());
                ClearButton.Attach(_search, null, 0, 30);
            }

            // The check box reads and writes the config value directly; Fill reads that value each
            // time, so the new order shows on the next refill.
            _byBiome = WindowKit.Check(_root, "ByBiome", Translations.Get(Translations.Key.HuntSortBiome),
                () => ModConfig.TrophyHuntOrder.Value == ModConfig.HuntSort.Biome,
                b => ModConfig.TrophyHuntOrder.Value = b ? ModConfig.HuntSort.Biome : ModConfig.HuntSort.Name);
            RectTransform bb = _byBiome.transform as RectTransform;
            bb.anchorMin = bb.anchorMax = bb.pivot = new Vector2(1, 1);
            bb.sizeDelta = new Vector2(bb.sizeDelta.x, 36);
            bb.anchoredPosition = new Vector2(-28, -164);

            // The scroll rect and its content come back as a pair; the content becomes _list,
            // which Fill empties and refills.
            var column = WindowKit.Column(_root, 210, 186, 6);
            _scroll = column.Item1;
            _list = column.Item2;

            // Needs _scroll, so it has to follow the column.
            EnsureNothingLabel();

            _info = new WindowKit.Info(_root, 78, 96,
                Translations.Get(Translations.Key.TrophyHuntPick));
            // The info panel's button pins or unpins the selected row; PaintTrack keeps its label
            // in step.
            _trackLabel = _info.Button(Translations.Get(Translations.Key.TrophyTrack), ToggleTrack);

            WindowKit.Foot(_root, "Back", BackText, 0, Back);
            WindowKit.Close(_root, CloseText, () => _gui.OnCloseTrophies());

            // When a PadNav is present, its close action goes back to the Trophies panel instead
            // of closing the inventory.
            PadNav nav = _root.GetComponent<PadNav>();
            if (nav != null)
            {
                nav.SecondaryLabel = Translations.Get(Translations.Key.PadTrack);
                nav.Close = Back;
            }
        }

        /// <summary>
        /// Puts the label in the viewport, not in _list, so Fill's clearing of _list never destroys
        /// it; any leftover object with the same name is removed first so two can't stack.
        /// </summary>
        private void EnsureNothingLabel()
        {
            if (_nothing != null || _scroll == null) return;

            RectTransform view = _scroll.viewport;
            Transform old = view.Find("NothingFound");
            if (old != null) DestroyImmediate(old.gameObject);

            _nothing = Ui.Label("NothingFound", view, Translations.Get(Translations.Key.NothingFound),
                Fonts.BodyMedium, 20, Palette.Dim, TextAlignmentOptions.Center, 0);
            Ui.Stretch(_nothing.rectTransform, 20, 20, 20, 20);
            WindowKit.Shadowed(_nothing);
            _nothing.gameObject.SetActive(false);
        }

        internal void Open()
        {
            try
            {
                // Order matters: the root must be active before Fill, because ScrollTo checks
                // activeInHierarchy on rows and would otherwise always jump to the top.
                if (!_built) Build();
                EnsureNothingLabel();
                _trophies.gameObject.SetActive(false);
                _root.gameObject.SetActive(true);
                FitTopRow();
                _shown = this;
                // Cleared without notifying, so the filter does not run on rows about to be
                // destroyed; each Open starts unfiltered.
                _search?.SetTextWithoutNotify("");
                _nothing?.gameObject.SetActive(false);
                Fill();
                Lit.Apply(_root);
            }
            catch (Exception e)
            {
                // Any failure is logged and the Trophies panel comes back.
                PerfectUIPlugin.Log.LogError("Trophy hunt window failed: " + e);
                Back();
            }
        }

        // Whether the player is typing in this window's search field.
        internal static bool SearchFocused
        {
            // False when no window has been opened, when it has no search field, or when it is
            // hidden.
            get { return _shown != null && _shown._search != null && _shown._root != null
                        && _shown._root.gameObject.activeInHierarchy && _shown._search.isFocused; }
        }

        private void ApplySearch()
        {
            // Text is lowercased and split on spaces, and a row matches only if every word is a
            // substring of its Haystack. Example: "  Ab cd " gives ["ab", "cd"]; empty text gives
            // no words, so every row matches.
            string text = _search != null ? _search.text : "";
            string[] words = text.ToLowerInvariant().Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            int shown = 0;
            foreach (Row r in _rows)
            {
                bool match = true;
                foreach (string w in words)
                {
                    if (!r.Haystack.Contains(w)) { match = false; break; }
                }
                // The active state is touched only when it changes.
                if (r.Root.gameObject.activeSelf != match) r.Root.gameObject.SetActive(match);
                if (match) shown++;
            }

            // A section that has nothing left to show goes too.
            foreach (Section s in _sections)
            {
                bool any = false;
                foreach (Row r in s.Rows)
                    any |= r.Root.gameObject.activeSelf;
                s.Root.gameObject.SetActive(any);

                // Writing opens what matched; clearing puts the folds back.
                s.Apply(words.Length > 0 || s.Open);
            }

            // The "nothing found" label shows only when rows exist and none matched; an empty list
            // keeps it hidden.
            if (_nothing != null) _nothing.gameObject.SetActive(shown == 0 && _rows.Count > 0);
            // After every filter the list jumps back to the top.
            _scroll.verticalNormalizedPosition = 1;
        }

        // The writing line is whatever is left of the top edge once the check box
        // takes what it needs, so the two can't fight over the same corner.
        private void FitTopRow()
        {
            // Before Build there is no check box and nothing to fit.
            if (_byBiome == null) return;

            RectTransform check = _byBiome.transform as RectTransform;
            TMP_Text label = check.GetComponentInChildren<TMP_Text>(true);
            label.ForceMeshUpdate();
            // Width is the box plus label plus padding: a label 112 wide gives 34 + 112 + 4 = 150.
            float w = 34 + label.GetPreferredValues(label.text).x + 4;
            check.sizeDelta = new Vector2(w, 36);
            check.anchoredPosition = new Vector2(-28, -164);

            if (_search != null)
            {
                RectTransform f = _search.transform as RectTransform;
                f.anchoredPosition = new Vector2(32, -164);
                // The field starts at 32 and stops 28 short of the check box. Example: a 150-wide
                // check box leaves 964 - 150 - 28 = 786 for the field.
                f.sizeDelta = new Vector2(964 - w - 28, 36);
            }
        }

        // The folds saved on the player, as "biome:1" or "biome:0" pairs.
        private void LoadFolds(Player player)
        {
            // Cleared first, so folds loaded for another player never carry over.
            _folds.Clear();
            string raw;
            if (!player.m_customData.TryGetValue(FoldKey, out raw) || string.IsNullOrEmpty(raw)) return;

            foreach (string pair in raw.Split(','))
            {
                // LastIndexOf keeps any colons inside the key. A cut at 0 or -1 skips pairs with
                // an empty key or no colon; any value other than "1" means closed, and a repeated
                // key keeps its last value.
                int cut = pair.LastIndexOf(':');
                if (cut <= 0) continue;
                _folds[pair.Substring(0, cut)] = pair.Substring(cut + 1) == "1";
            }
        }

        private void SaveFolds()
        {
            var player = Player.m_localPlayer;
            // With no local player nothing is written; _folds still holds the choice until the
            // next LoadFolds.
            if (player == null) return;

            var pairs = new List<string>();
            foreach (var kv in _folds) pairs.Add(kv.Key + ":" + (kv.Value ? "1" : "0"));
            player.m_customData[FoldKey] = string.Join(",", pairs);
        }

        // The same groups the Trophies screen draws, matched the same way, and
        // in the same order. Anything unmatched lands in Other, last.
        private static (string Id, string Title, int Order) BiomeOf(string trophy)
        {
            // The first biome whose list holds the trophy wins, and its position in Biomes becomes
            // the order; Other takes Biomes.Length, so it sorts after every real biome in Fill.
            for (int i = 0; i < TrophiesScreen.Biomes.Length; i++)
            {
                var (id, title, kin) = TrophiesScreen.Biomes[i];
                if (Array.IndexOf(kin, trophy) >= 0)
                    return (id, TrophiesScreen.BiomeName(id, title), i);
            }
            return ("other", Texts.TrophiesOther, TrophiesScreen.Biomes.Length);
        }

        internal void Back()
        {
            // Only swaps visibility; _shown keeps pointing here, and Refresh skips it because the
            // root is hidden.
            if (_root != null) _root.gameObject.SetActive(false);
            if (_trophies != null) _trophies.gameObject.SetActive(true);
        }

        // ItemDrops whose shared data is a trophy, each with its name already
        // shortened the way ShortName cuts it.
        internal static List<(ItemDrop drop, string name)> Huntable()
        {
            // Needs ObjectDB.instance to be set; Fill checks that before calling.
            var rows = new List<(ItemDrop, string)>();
            var seen = new HashSet<string>();

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // Skips null entries and items without an ItemDrop or its shared data.
                if (drop?.m_itemData?.m_shared == null) continue;
                if (drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                if (!TrophyOdds.Drops(item.name)) continue;
                // Boss trophies are left out
                if (TrophyOdds.IsBoss(item.name)) continue;
                // A prefab name already seen is not added twice.
                if (!seen.Add(item.name)) continue;

                rows.Add((drop, ShortName(drop.m_itemData.m_shared)));
            }

            // Case-insensitive, culture-independent order by name.
            rows.Sort((a, b) => string.Compare(a.Item2, b.Item2, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
            return rows;
        }

        // For a name with a colon ("Deer:Hunter"), keep the part after it
        // and uppercase its first letter.
        internal static string ShortName(ItemDrop.ItemData.SharedData shared)
        {
            string full = TrophiesScreen.TrophyName(shared);
            int cut = full.IndexOf(':');

            // No colon, or a colon as the last character, returns the full name. Example: "Abc:
            // def" trims to "def" and returns "Def"; "Abc:  " trims to nothing and returns the
            // full name.
            if (cut < 0 || cut >= full.Length - 1) return full;
            string tail = full.Substring(cut + 1).Trim();
            if (tail.Length == 0) return full;
            return char.ToUpper(tail[0]) + tail.Substring(1);
        }

        private void Fill()
        {
            Player player = Player.m_localPlayer;
            // With no player or no ObjectDB the old rows stay as they were.
            if (player == null || ObjectDB.instance == null) return;
            // Pins are read from the player before any row asks IsPinnedTrophy.
            Pinned.Load(player);

            // Destroy takes effect only at the end of the frame, so each old row is deactivated
            // first to drop out of the layout right away.
            for (int i = _list.childCount - 1; i >= 0; i--)
            {
                GameObject stale = _list.GetChild(i).gameObject;
                stale.SetActive(false);
                Destroy(stale);
            }
            // From here on, indexes captured by the old rows' handlers no longer match _rows.
            _rows.Clear();
            _sections.Clear();

            var rows = Huntable();
            bool grouped = ModConfig.TrophyHuntOrder.Value == ModConfig.HuntSort.Biome;
            var layout = _list.GetComponent<VerticalLayoutGroup>();
            // Sections get wider spacing than flat rows.
            if (layout != null) layout.spacing = grouped ? 14 : 6;

            if (grouped)
            {
                LoadFolds(player);

                // Trophies the player already holds count toward each tally.
                var held = new HashSet<string>(player.GetTrophies());
                // Keyed by biome order, so sections come out in Biomes order with Other last;
                // inside a section rows stay alphabetical because Huntable already sorted them.
                var bag = new SortedDictionary<int, (string Id, string Title, List<(ItemDrop ItemDrop, string Name)> Rows)>();

                foreach (var (drop, name) in rows)
                {
                    var (id, title, order) = BiomeOf(drop.name);
                    if (!bag.TryGetValue(order, out var crew))
                        bag[order] = crew = (id, title, new List<(ItemDrop, string)>());
                    crew.Rows.Add((drop, name));
                }

                foreach (var crew in bag.Values)
                {
                    int owned = 0;
                    bool tracked = false;
                    foreach (var (rowDrop, _) in crew.Rows)
                    {
                        if (held.Contains(rowDrop.name)) owned++;
                        tracked |= Pinned.IsPinnedTrophy(rowDrop.name);
                    }

                    // A saved fold wins; with none, the section opens only if one of its rows is
                    // pinned.
                    bool open = _folds.TryGetValue(crew.Id, out bool kept) ? kept : tracked;
                    var section = new Section(_list, crew.Id, crew.Title,
                        owned + " / " + crew.Rows.Count, open, ToggleSection);

                    foreach (var (drop, name) in crew.Rows)
                        section.Rows.Add(AddRow(section.Column, drop, name));

                    _sections.Add(section);
                }
            }
            else
            {
                // Alphabetical mode puts rows straight into _list with no sections.
                foreach (var (drop, name) in rows)
                    AddRow(_list, drop, name);
            }

            // The check box reads whatever mode it's left in, wherever it was flipped
            _byBiome?.Refresh();

            // The pinned trophy takes precedence over the last selection; if neither is found
            // FindIndex gives -1 and Select clears the panel.
            int selectedIndex = _rows.FindIndex(r => r.Drop.name == (Pinned.Trophy != null ? Pinned.Trophy : _selected));
            Select(selectedIndex);
            PaintTracking();
            // On a refill from Refresh the search text survives while the new rows all start
            // visible, so the filter is applied again.
            if (_search != null && _search.text.Length > 0) ApplySearch();

            // Layout is rebuilt now so ScrollTo reads final heights and positions.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
            ScrollTo(selectedIndex);
        }

        private Row AddRow(RectTransform parent, ItemDrop drop, string name)
        {
            // The captured index is the row's slot in _rows; a right-click selects the row and
            // then flips its pin.
            int index = _rows.Count;
            var row = new Row(parent,
                () => Click(index),
                () => { Select(index); ToggleTrack(); });

            row.Set(drop, name);
            row.Pinned = Pinned.IsPinnedTrophy(drop.name);
            _rows.Add(row);
            return row;
        }

        private void ToggleSection(Section s)
        {
            // Reads what is on screen rather than Open, because a search may have forced the
            // column open; the click always flips what the player sees.
            s.Open = !s.Column.gameObject.activeSelf;
            _folds[s.Key] = s.Open;
            SaveFolds();
            s.Apply(s.Open);
        }

        private void ScrollTo(int index)
        {
            float contentH = _list.rect.height;
            float viewH = _scroll.viewport.rect.height;
            // Stays at the top when nothing is selected, the content fits the view, or the row is
            // hidden by the filter or a closed fold.
            if (index < 0 || contentH <= viewH || !_rows[index].Root.gameObject.activeInHierarchy)
            {
                _scroll.verticalNormalizedPosition = 1;
                return;
            }

            // y is how far the row's centre lies below the list's origin, in list space.
            float y = -_list.InverseTransformPoint(
                _rows[index].Root.TransformPoint(_rows[index].Root.rect.center)).y;
            // Centres the row in the view. Example: content 2000, view 600, y 1000 gives (1000 -
            // 300) / 1400 = 0.5, so the scroll sits halfway.
            _scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01((y - viewH / 2) / (contentH - viewH));
        }

        private void Select(int index)
        {
            // Any out-of-range index, -1 included, clears the selection.
            Row r = index >= 0 && index < _rows.Count ? _rows[index] : null;
            _selected = r?.Drop != null ? r.Drop.name : null;

            // Only the chosen row is highlighted.
            foreach (Row row in _rows) row.Selected = row == r;

            if (r == null)
            {
                _info.Show(null, null);
                return;
            }

            // Who drops it is the whole point of the line
            string who = TrophyOdds.Creatures(r.Drop.name);
            string chance = Odds(r.Drop.name);
            // The dropper line and the coloured chance line are joined by a newline only when both
            // are present; either can be empty.
            string body = (who.Length > 0 ? Translations.Get(Translations.Key.TrophyDroppedBy).Replace("{0}", who) : "")
                + (chance.Length > 0 ? (who.Length > 0 ? "\n" : "") + "<color=#E9A53C>" + chance + "</color>" : "");
            _info.Show(r.Name, body);

            PaintTrack();
        }

        private static string Odds(string trophy)
        {
            TrophyOdds.Get(trophy, out float chance, out int killsTillFirst);
            // A chance of zero or less yields no line at all.
            if (chance <= 0) return "";

            string line = Translations.Get(Translations.Key.TrophyChance).Replace("{0}", TrophyOdds.Percent(chance));
            // A positive count adds the kills still left, a negative one adds the not-counted
            // note, and zero adds nothing.
            if (killsTillFirst > 0)
                line += "   ·   " + Translations.Get(Translations.Key.TrophyLeft).Replace("{0}", killsTillFirst.ToString());
            else if (killsTillFirst < 0)
                line += "   ·   " + Translations.Get(Translations.Key.TrophyNotCounted);
            return line;
        }

        private void ToggleTrack()
        {
            // With nothing selected the click does nothing.
            if (string.IsNullOrEmpty(_selected)) return;

            Pinned.ToggleTrophy(_selected);
            // Every row is repainted, not only the selected one, so each mark matches what Pinned
            // reports.
            foreach (Row row in _rows) row.Pinned = Pinned.IsPinnedTrophy(row.Drop.name);

            PaintTracking();
            // Unpinning clears the selection; pinning keeps it and relabels the button.
            if (!Pinned.IsPinnedTrophy(_selected)) Select(-1);
            else PaintTrack();
        }

        // Clicking the selected row again clears the selection.
        private void Click(int index)
        {
            // Compares names, so clicking the row already selected deselects it.
            bool same = index >= 0 && index < _rows.Count && _rows[index].Drop.name == _selected;
            Select(same ? -1 : index);
        }

        private void PaintTrack()
        {
            if (_trackLabel == null) return;
            // The label offers the opposite of the current state: Untrack when pinned, Track
            // otherwise.
            _trackLabel.text = Translations.Get(Pinned.IsPinnedTrophy(_selected)
                ? Translations.Key.TrophyUntrack
                : Translations.Key.TrophyTrack);
        }

        // Pinning a trophy aims the Table at something: say what, where
        private void PaintTracking()
        {
            // A pinned name that doesn't resolve to an ItemDrop with shared data shows "nothing
            // tracked".
            GameObject prefab = Pinned.Trophy != null ? ObjectDB.instance.GetItemPrefab(Pinned.Trophy) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            if (drop?.m_itemData?.m_shared == null)
            {
                _tracking.text = Translations.Get(Translations.Key.TrophyNothingTracked);
                return;
            }

            string origin = TrophyOdds.Line(Pinned.Trophy);
            _tracking.text = Translations.Get(Translations.Key.TrophyTracking)
                .Replace("{0}", WindowKit.Value(ShortName(drop.m_itemData.m_shared)))
                + (origin.Length > 0 ? "   ·   " + WindowKit.Value(origin) : "");
        }

        /// <summary>
        /// One list line: its visuals, plus the drop, name and lowercased Haystack that Select and
        /// ApplySearch read.
        /// </summary>
        private sealed class Row
        {
            internal readonly RectTransform Root;
            internal ItemDrop Drop;
            internal string Name;
            internal string Haystack = "";
            private readonly Image _icon;
            private readonly Image _pinMark;
            private readonly TMP_Text _name;
            private readonly TMP_Text _who;
            private readonly TMP_Text _odds;
            private readonly WindowKit.Pick _pick;

            /// <summary>
            /// Write-only; the Pick draws the highlight.
            /// </summary>
            internal bool Selected { set { _pick.Selected = value; } }
            /// <summary>
            /// _pinMark lives on the pin host, so this shows or hides the whole mark.
            /// </summary>
            internal bool Pinned { set { _pinMark.gameObject.SetActive(value); } }

            internal Row(RectTransform parent, Action click, Action rightClick)
            {
                Root = Ui.Rect("Trophy", parent);
                Root.gameObject.AddComponent<LayoutElement>().preferredHeight = RowH;

                // The plate behind the row, which the pick lights up
                Image frame = WindowKit.Plate(Root);

                // The trophy's own icon, set in a gem on the left.
                RectTransform gem = Gems.Gem(Root, "Gem", new Vector2(34, 29), 48, 0.85f, false);
                _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", gem),
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34, 34)), null, Color.white, false);
                _icon.preserveAspect = true;

                _name = Ui.Label("Name", Root, "", Fonts.BodyMedium, 17, Palette.Ink, TextAlignmentOptions.Left, 0);
                _name.rectTransform.anchorMin = new Vector2(0, 1);
                _name.rectTransform.anchorMax = new Vector2(1, 1);
                _name.rectTransform.pivot = new Vector2(0, 1);
                _name.rectTransform.offsetMin = new Vector2(70, -30);
                // Name and dropper lines stop 300 short of the right edge, leaving room for the
                // odds and the pin mark.
                _name.rectTransform.offsetMax = new Vector2(-300, -6);

                _who = Ui.Label("Who", Root, "", Fonts.Body, 14, Palette.Dim, TextAlignmentOptions.Left, 0);
                _who.rectTransform.anchorMin = new Vector2(0, 0);
                _who.rectTransform.anchorMax = new Vector2(1, 0);
                _who.rectTransform.pivot = new Vector2(0, 0);
                _who.rectTransform.offsetMin = new Vector2(70, 6);
                _who.rectTransform.offsetMax = new Vector2(-300, 26);

                _odds = Ui.Label("Odds", Root, "", Fonts.Heading, 16, Palette.Accent, TextAlignmentOptions.Right, 0);
                _odds.rectTransform.anchorMin = _odds.rectTransform.anchorMax = _odds.rectTransform.pivot = new Vector2(1, 0.5f);
                _odds.rectTransform.sizeDelta = new Vector2(260, 26);
                _odds.rectTransform.anchoredPosition = new Vector2(-38, 0);
                // The odds line shrinks from 16 down to 11 to fit its 260 width.
                _odds.enableAutoSizing = true;
                _odds.fontSizeMin = 11;
                _odds.fontSizeMax = 16;

                foreach (TMP_Text t in new[] { _name, _who, _odds }) WindowKit.Shadowed(t);

                // The pin mark sits at the right edge
                RectTransform pinHost = Ui.Place(Ui.Rect("Pinned", Root),
                    new Vector2(1, 0.5f), new Vector2(-12, 0), new Vector2(18, 18));
                _pinMark = Ui.Image(pinHost, Shapes.Pin, Palette.Accent, false);
                _pinMark.preserveAspect = true;
                // Starts hidden; AddRow sets it from the pin state right after Set.
                pinHost.gameObject.SetActive(false);

                // The Pick lights the frame plate and forwards left and right clicks to the
                // handlers from AddRow.
                _pick = Root.gameObject.AddComponent<WindowKit.Pick>();
                _pick.Frame = frame;
                _pick.Click = click;
                _pick.RightClick = rightClick;
            }

            internal void Set(ItemDrop drop, string name)
            {
                Drop = drop;
                Name = name;
                _icon.sprite = drop.m_itemData.GetIcon();

                _name.text = name;

                string who = TrophyOdds.Creatures(drop.name);
                _who.text = who.Length > 0 ? Translations.Get(Translations.Key.TrophyDroppedBy).Replace("{0}", who) : "";
                // Search words match the name or any dropper name, case ignored.
                Haystack = (name + " " + who).ToLowerInvariant();

                _odds.text = TrophyOdds.Line(drop.name);
            }
        }

        // One biome's crew: its own tally, its own fold, its own rows
        private sealed class Section
        {
            internal RectTransform Root;
            internal RectTransform Column;
            internal Image Arrow;
            internal string Key;
            /// <summary>
            /// The player's fold choice; a search can show a closed section without changing this.
            /// </summary>
            internal bool Open;
            internal readonly List<Row> Rows = new List<Row>();
            /// <summary>
            /// The outer list, marked for a relayout whenever this section opens or closes.
            /// </summary>
            private RectTransform _list;

            internal Section(RectTransform list, string key, string title, string tally, bool open, Action<Section> toggle)
            {
                _list = list;
                Key = key;
                Open = open;

                Root = Ui.Rect("Section", list);
                var layout = Root.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 8;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;

                RectTransform heading = Ui.Rect("Heading", Root);
                heading.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
                Ui.Image(heading, Sprites.Pixel, Palette.Clear, true);

                RectTransform turn = Ui.Place(Ui.Rect("Chevron", heading), new Vector2(0, 0.5f), Vector2.zero, new Vector2(14, 14));
                turn.pivot = new Vector2(0.5f, 0.5f);
                turn.anchoredPosition = new Vector2(16, 2);
                Arrow = Ui.Image(turn, Shapes.Chevron, Palette.Accent, false);

                TMP_Text name = Ui.Label("Name", heading, title, Fonts.Heading, 19, Palette.Accent, TextAlignmentOptions.Left, 4);
                name.fontStyle = FontStyles.UpperCase;
                Ui.Stretch(name.rectTransform, 30, 120, 0, 4);

                TMP_Text sum = Ui.Label("Count", heading, tally, Fonts.Heading, 16, Palette.Dim, TextAlignmentOptions.Right, 0);
                Ui.Stretch(sum.rectTransform, 0, 8, 0, 4);

                WindowKit.Shadowed(name);
                WindowKit.Shadowed(sum);

                // A fading rule under the heading
                RectTransform rule = Ui.Rect("Rule", heading);
                rule.anchorMin = new Vector2(0, 0);
                rule.anchorMax = new Vector2(1, 0);
                rule.pivot = new Vector2(0.5f, 0);
                rule.sizeDelta = new Vector2(0, 1);
                Ui.Image(rule, Sprites.Gradient(Palette.WithAlpha(Palette.Accent, 0.55f), Palette.WithAlpha(Palette.Accent, 0)),
                    Color.white, false);

                Column = Ui.Rect("Rows", Root);
                var inner = Column.gameObject.AddComponent<VerticalLayoutGroup>();
                inner.spacing = 6;
                inner.childControlWidth = inner.childControlHeight = true;
                inner.childForceExpandWidth = true;
                inner.childForceExpandHeight = false;

                // Clicking the heading hands this section to the toggle handler, ToggleSection in
                // Fill.
                var pick = heading.gameObject.AddComponent<WindowKit.Pick>();
                pick.Frame = Arrow;
                pick.Rest = 0.75f;
                pick.Paint();
                pick.Click = () => toggle(this);

                // Shows the column and chevron in their starting fold.
                Apply(open);
            }

            internal void Apply(bool open)
            {
                // Changes only what is shown; Open is left for ToggleSection to set.
                if (Column.gameObject.activeSelf != open) Column.gameObject.SetActive(open);

                RectTransform rt = Arrow.rectTransform;
                // The chevron points down when open and turns 90 degrees when closed.
                rt.localEulerAngles = new Vector3(0, 0, open ? 0 : 90);
                // The section's height has changed, so the whole list must lay out again.
                LayoutRebuilder.MarkLayoutForRebuild(_list);
            }
        }
    }
}
