/*
 * Builds and reuses a modal window, parented under the inventory screen, that sets the pickup
 * filter's mode (off, black or white) and checks items into its list. Open loads the filter for
 * the local player, finds or builds the window, raises its input group above all others and fills
 * it. While it is the shown window, Update closes it on Esc, repaints when PickupFilter.Version
 * changes and refreshes the summary twice a second. Fill narrows a statically cached item
 * catalogue by the search words and the "only listed" box, and Paint then updates the mode
 * buttons, hint and clear button and calls Lay. Lay places a fixed pool of chips over the rows in
 * view, so the number of row objects stays the same however many items match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Windows
{
    using static WindowKit;

    /// <summary>
    /// The window for the pickup filter: pick its mode, search items by name and check
    /// the ones it lists.
    /// </summary>
    internal sealed class PickupFilterScreen : MonoBehaviour
    {
        /// <summary>
        /// Used both to name the root and to look it up again under the screen, so a later Open
        /// finds and reuses the window already built.
        /// </summary>
        private const string RootName = "JALVATOR_PerfectUI_PickupFilter";
        private const float Width = 1024f;
        private const float Height = 840f;
        /// <summary>
        /// Insets of the scrolling area from the window's top and bottom; the top one leaves room
        /// for the title, summary, mode row (at -164) and search row (at -210, 36 high).
        /// </summary>
        private const float Top = 256f;
        private const float Bottom = 78f;
        /// <summary>
        /// 14 pooled rows of 3 give 42 chips, which Lay moves to follow the scroll rather than
        /// making one per item.
        /// </summary>
        private const int Columns = 3;
        private const int PoolRows = 14;
        private const float ChipH = 44f;
        private const float Gap = 8f;
        /// <summary>
        /// Row pitch of 52; Fill drops the gap after the last row when sizing the content.
        /// </summary>
        private const float RowH = ChipH + Gap;
        /// <summary>
        /// With the buttons at x offsets 0, 156 and 312, this width leaves a 6-unit gap between the
        /// mode buttons.
        /// </summary>
        private const float ModeW = 150f;

        /// <summary>
        /// The one window currently open, or null; Update on any other instance returns at once.
        /// </summary>
        private static PickupFilterScreen _shown;
        private static int _closedFrame = -1;
        /// <summary>
        /// While the ask window is open, this is set every frame to the next frame's number, so in
        /// the frame it closes this window ignores Esc even if its Update runs after the ask window
        /// has already shut.
        /// </summary>
        private static int _askClosedFrame = -1;

        /// <summary>
        /// Full-screen root of the window; its active state is what open and closed mean.
        /// </summary>
        private RectTransform _shade;
        private RectTransform _content;
        private ScrollRect _scroll;
        private TMP_InputField _search;
        private TMP_Text _summary;
        private TMP_Text _hint;
        private TMP_Text _nothing;
        private CheckBox _onlyList;
        private FrostSelectable _clear;
        /// <summary>
        /// Its priority is raised on every Open so this window takes the input.
        /// </summary>
        private UIGroupHandler _group;
        /// <summary>
        /// The "only listed" box; it lives on the reused window, so it keeps its state between
        /// opens.
        /// </summary>
        private bool _onlyListed;
        /// <summary>
        /// Unscaled time at which Update next refreshes the summary.
        /// </summary>
        private float _nextSummary;

        /// <summary>
        /// True while the window is open, and in the frame it closed: Esc is polled, so the
        /// press that closed it is still seen by others in that frame.
        /// </summary>
        internal static bool TakesKeys => (_shown != null && _shown.isActiveAndEnabled)
                                          || Time.frameCount == _closedFrame;

        internal static void Open(InventoryGui gui)
        {
            // Any exception is logged here rather than passed up to the caller.
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || gui == null || gui.m_trophiesPanel == null) return;

                // Loaded before anything below reads the filter.
                PickupFilter.Load(local);

                // The inventory's own screen, because only things parented inside it are
                // faded with it and move with it.
                Transform screen = gui.m_trophiesPanel.transform.parent;
                // An earlier window under this screen is reused; Build runs only when none is
                // found.
                Transform found = screen.Find(RootName);
                PickupFilterScreen window = found != null ? found.GetComponent<PickupFilterScreen>() : null;
                if (window == null) window = Build(screen, gui);

                // Last sibling so it draws over everything else under the inventory screen.
                window._shade.SetAsLastSibling();

                // Raised above every other group so it takes the input.
                if (window._group != null)
                {
                    // Example: with other groups at priorities 3 and 10 this one gets 11; its own
                    // group is skipped so repeated opens do not keep raising it.
                    int lead = 0;
                    foreach (UIGroupHandler group in UIGroupHandler.m_groups)
                        if (group != null && group != window._group) lead = Mathf.Max(lead, group.m_groupPriority);
                    window._group.m_groupPriority = lead + 1;
                }

                window._shade.gameObject.SetActive(true);
                _shown = window;

                // Cleared on every open, so a leftover query does not filter the list.
                window._search?.SetTextWithoutNotify("");
                // Forces the next Update to repaint even when Fill returns early because ObjectDB
                // is missing.
                window._version = -1;
                window.Fill();
                Lit.Apply(window._shade);
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogError("Pickup filter window failed: " + e);
            }
        }

        internal static void Close()
        {
            if (_shown == null) return;
            // Hiding the shade deactivates this component too, so Update stops running.
            if (_shown._shade != null) _shown._shade.gameObject.SetActive(false);
            _shown = null;
            // Recorded for TakesKeys, which still reports true in this frame.
            _closedFrame = Time.frameCount;
        }

        private void Update()
        {
            if (_shown != this) return;

            // Esc is ignored while a question is open and in the frame one closed, so one press
            // closes only the topmost window.
            if (ZInput.GetKeyDown(KeyCode.Escape) && !AskWindow.Open && Time.frameCount != _askClosedFrame)
            {
                Close();
                return;
            }
            if (AskWindow.Open)
                _askClosedFrame = Time.frameCount + 1;

            // Repainted whenever the filter changed.
            if (_version != PickupFilter.Version) Paint();

            // Polled because auto-pickup can change with no filter version change.
            if (Time.unscaledTime >= _nextSummary) PaintSummary();
        }

        // -----------------------------------------------------------------
        // Building
        // -----------------------------------------------------------------

        private static PickupFilterScreen Build(Transform screen, InventoryGui gui)
        {
            // The shade covers the whole screen; everything else of the window hangs under it.
            RectTransform shade = Ui.Stretch(Ui.Rect(RootName, screen));

            // Dark backdrop that catches clicks beside the window and closes it.
            RectTransform back = Ui.Stretch(Ui.Rect("Back", shade));
            Ui.Image(back, Sprites.Pixel, new Color(0f, 0f, 0f, 0.55f), raycast: true);
            back.gameObject.AddComponent<Pick>().Click = Close;

            RectTransform root = Window(shade, "Window", new Vector2(Width, Height));
            // Put on the shade, so activating and deactivating the shade starts and stops Update.
            PickupFilterScreen w = shade.gameObject.AddComponent<PickupFilterScreen>();
            w._shade = shade;
            shade.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;

            w._group = shade.gameObject.AddComponent<UIGroupHandler>();

            Title(root, Translations.Get(Translations.Key.PickupFilter), Width);

            w._summary = Figure(SummaryRow(root, Width), "Listed");
            // The last argument maps null to off, false to black and true to white; Paint compares
            // it with the filter to pick the lit button.
            w.ModeButton(root, 0f, Translations.Get(Translations.Key.PickupOff), null);
            w.ModeButton(root, 156f, Translations.Get(Translations.Key.PickupBlack), false);
            w.ModeButton(root, 312f, Translations.Get(Translations.Key.PickupWhite), true);

            // Placed at x 512, right of the mode buttons, which end at 32 + 312 + 150 = 494; its
            // 482 width ends 30 short of the 1024 window edge.
            w._hint = Ui.Label("Hint", root, "", Fonts.Body, 15f, Palette.Dim, TextAlignmentOptions.MidlineLeft);
            w._hint.rectTransform.pivot = w._hint.rectTransform.anchorMax = w._hint.rectTransform.anchorMin = new Vector2(0f, 1f);
            w._hint.rectTransform.anchoredPosition = new Vector2(512f, -164f);
            w._hint.rectTransform.sizeDelta = new Vector2(482f, 36f);
            w._hint.enableAutoSizing = true;
            w._hint.fontSizeMin = 11f;
            w._hint.fontSizeMax = 15f;
            Shadowed(w._hint);

            // The getter feeds the box its state; the setter stores it and refills, since it
            // changes which items show.
            w._onlyList = Check(root, "OnlyList", Translations.Get(Translations.Key.PickupOnlyListed),
                () => w._onlyListed, v => { w._onlyListed = v; w.Fill(); });
            RectTransform onlyRow = (RectTransform)w._onlyList.transform;
            onlyRow.pivot = onlyRow.anchorMax = onlyRow.anchorMin = new Vector2(1f, 1f);
            // Anchored to the top right, on the same row as the search box.
            onlyRow.anchoredPosition = new Vector2(-28f, -210f);
            onlyRow.sizeDelta = new Vector2(onlyRow.sizeDelta.x, 36f);

            // The search box may be missing; Fill then treats the query as empty.
            w._search = BuildField.Copy(root, "JALVATOR_PerfectUI_PickupSearch");
            if (w._search != null)
            {
                RectTransform box = (RectTransform)w._search.transform;
                box.pivot = box.anchorMax = box.anchorMin = new Vector2(0f, 1f);
                box.anchoredPosition = new Vector2(32f, -210f);
                box.sizeDelta = new Vector2(560f, 36f);
                box.localScale = Vector3.one;

                // Every change of the query refills the list.
                w._search.onValueChanged.AddListener(_ => w.Fill());

                Look.ClearButton.Attach(w._search, null, 0f, 30f);
            }

            RectTransform area = Ui.Stretch(Ui.Rect("Area", root), 28f, 18f, Top, Bottom + 6f);
            // Clips the pooled chips to the area.
            area.gameObject.AddComponent<RectMask2D>();
            // A transparent target so wheel and drag over the gaps between chips still reach the
            // ScrollRect.
            Ui.Image(area, Sprites.Pixel, Palette.Clear, raycast: true);

            w._scroll = area.gameObject.AddComponent<ScrollRect>();
            w._scroll.horizontal = false;
            // Clamped, so the list cannot be dragged past its ends.
            w._scroll.movementType = ScrollRect.MovementType.Clamped;
            w._scroll.scrollSensitivity = 30f;

            w._content = Ui.Rect("List", area);
            // Anchored to the top and stretched across, 14 units narrower than the area; its
            // height is set by Fill.
            w._content.anchorMin = new Vector2(0f, 1f);
            w._content.anchorMax = new Vector2(1f, 1f);
            w._content.pivot = new Vector2(0.5f, 1f);
            w._content.sizeDelta = new Vector2(-14f, 0f);
            w._scroll.content = w._content;
            w._scroll.viewport = area;

            Widgets.Scrollbar(w._scroll, 2f, expandViewport: false);
            // Scrolling re-lays the chips only when the first row in view changes.
            w._scroll.onValueChanged.AddListener(_ => w.Lay(force: false));

            // The whole pool is built once here; Lay only moves, fills and hides these chips.
            for (int i = 0; i < PoolRows * Columns; i++)
                w._chips.Add(new Chip(w._content, w.Toggle));

            // Shown by Fill only when nothing matches.
            w._nothing = Ui.Label("NothingFound", area, Translations.Get(Translations.Key.NothingFound), Fonts.BodyMedium, 20f, Palette.Dim, TextAlignmentOptions.Center);
            Ui.Stretch(w._nothing.rectTransform, 20f, 20f, 20f, 20f);
            Shadowed(w._nothing);

            // Does nothing when the list is empty; otherwise asks with the count filled in, and
            // only on confirm clears the list and refills.
            w._clear = Foot(root, "Clear", Translations.Get(Translations.Key.PickupClear), 0f, () =>
            {
                if (PickupFilter.Count == 0) return;
                Ask(root, Translations.Get(Translations.Key.PickupClear),
                    Translations.Get(Translations.Key.PickupClearAsk).Replace("{0}", PickupFilter.Count.ToString()),
                    () => { PickupFilter.Clear(); w.Fill(); }, small: true);
            }).GetComponentInParent<FrostSelectable>();
            // Lets Paint's disabling of the button show while nothing is listed.
            if (w._clear != null) w._clear.DimWhenDisabled = true;

            // Reuses the text of the inventory's own close button when it has one, else the
            // localized "$menu_close".
            string closeText = gui.m_trophiesPanel.transform.Find("TrophiesFrame/Closebutton")?.GetComponentInChildren<TMP_Text>(true)?.text;
            WindowKit.Close(root, string.IsNullOrEmpty(closeText) ? Localization.instance.Localize("$menu_close") : closeText, Close);

            // The window may have no pad navigation; the pad wiring below is then skipped.
            PadNav nav = root.GetComponent<PadNav>();
            if (nav != null)
            {
                nav.Close = Close;

                // On a pad the bumpers cycle the mode.
                nav.BumperLabel = Translations.Get(Translations.Key.PickupOff) + " / " + Translations.Get(Translations.Key.PickupBlack) + " / " + Translations.Get(Translations.Key.PickupWhite);
                nav.Bumper = step =>
                {
                    // Off, black and white are 0, 1 and 2, the same order as the mode buttons.
                    int current = !PickupFilter.On ? 0 : PickupFilter.White ? 2 : 1;
                    // The extra + 3 and % 3 undo C#'s negative remainder: from off (0) a step back
                    // gives (-1 % 3 + 3) % 3 = 2, white; from white a step forward gives 0, off.
                    int next = ((current + (step < 0 ? -1 : 1)) % 3 + 3) % 3;
                    if (next == 0) PickupFilter.SetOn(false); else PickupFilter.SetWhite(next == 2);
                    w.Fill();
                };
            }

            return w;
        }

        /// <summary>
        /// Builds one mode button and records it in _modes so Paint can light the active one; white
        /// is null for off.
        /// </summary>
        private void ModeButton(RectTransform root, float x, string text, bool? white)
        {
            RectTransform button = Ui.Rect(white == null ? "Off" : white.Value ? "White" : "Black", root);
            button.pivot = button.anchorMax = button.anchorMin = new Vector2(0f, 1f);
            button.anchoredPosition = new Vector2(32f + x, -164f);
            button.sizeDelta = new Vector2(ModeW, 36f);

            Image frame = Plate(button);

            TMP_Text label = Ui.Label("Text", button, text, Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(label.rectTransform, 6f, 6f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 11f;
            label.fontSizeMax = 15f;
            Shadowed(label);

            Pick pick = button.gameObject.AddComponent<Pick>();
            pick.Frame = frame;
            // Sets the mode, then refills so the list and hint follow it.
            pick.Click = () =>
            {
                if (white == null) PickupFilter.SetOn(false);
                else PickupFilter.SetWhite(white.Value);
                Fill();
            };

            _modes.Add((pick, label, white));
        }

        // -----------------------------------------------------------------
        // Filling
        // -----------------------------------------------------------------

        private readonly List<(Pick pick, TMP_Text text, bool? white)> _modes = new List<(Pick, TMP_Text, bool?)>();
        private readonly List<Chip> _chips = new List<Chip>();
        /// <summary>
        /// The entries that currently match, in display order; entry k sits at row k / 3, column k
        /// % 3.
        /// </summary>
        private readonly List<Entry> _shownEntries = new List<Entry>();
        /// <summary>
        /// The filter version last painted; -1 forces a repaint.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// First row Lay last placed; Lay skips work unless this changes or it is forced.
        /// </summary>
        private int _firstRow = -1;

        /// <summary>An item the filter could ever be asked about.</summary>
        private sealed class Entry
        {
            internal string Prefab;
            internal string Name;
            /// <summary>
            /// The text shown; Untwin may append the dimmed prefab name to it.
            /// </summary>
            internal string Label;
            /// <summary>
            /// Lower-cased localized name plus prefab name, so a search word can match either.
            /// </summary>
            internal string Lower;
            internal Sprite Icon;
        }

        /// <summary>
        /// Every item with an icon and a name, cached per ObjectDB and language; the twins
        /// are the items kept out of the main list.
        /// </summary>
        private static List<Entry> _entries;
        private static List<Entry> _twins;
        /// <summary>
        /// The ObjectDB and language the cache was built for; a change of either rebuilds it.
        /// </summary>
        private static ObjectDB _entriesFor;
        private static string _entriesLanguage;

        /// <summary>
        /// Builds the item list, sorted by name. Items nothing in the game produces, and
        /// the unobtainable ones among items sharing a name, go to the twins list instead.
        /// </summary>
        private static List<Entry> Entries()
        {
            string language = Localization.instance.GetSelectedLanguage();
            // The cached list is returned as long as neither ObjectDB nor the language changed.
            if (_entries != null && _entriesFor == ObjectDB.instance && _entriesLanguage == language) return _entries;

            List<Entry> built = new List<Entry>();
            // A prefab name met again later in the item list is skipped; the first one wins.
            HashSet<string> seen = new HashSet<string>();
            List<Entry> historical = new List<Entry>();
            // Built only when first needed, at most once per rebuild.
            HashSet<string> obtainable = null;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                // Only items with at least one icon and a name token starting with "$" are listed.
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0
                    || shared.m_name == null || !shared.m_name.StartsWith("$")) continue;
                if (!seen.Add(prefab.name)) continue;

                string name = Localization.instance.Localize(shared.m_name);
                if (string.IsNullOrEmpty(name) || name.StartsWith("[") || name.StartsWith("$")) continue;

                Entry entry = new Entry { Prefab = prefab.name, Name = name, Label = name,
                    Lower = (name + " " + prefab.name).ToLowerInvariant(), Icon = shared.m_icons[0] };

                // A top-level prefab that no source in the game produces stays out of the
                // main list.
                if (prefab.transform.parent == null && ZNetScene.instance != null)
                {
                    HashSet<string> keep = obtainable ?? (obtainable = Obtainable());
                    if (!keep.Contains(prefab.name)) { historical.Add(entry); continue; }
                }
                built.Add(entry);
            }

            // Items sharing a name are sorted out first; the unobtainable ones join the rest
            // outside the main list.
            List<Entry> twins;
            // If sorting out twins fails the main list is kept and no items are moved out.
            try { twins = Untwin(built); }
            catch (Exception e) { PerfectUIPlugin.Log.LogWarning("Pickup filter: could not sort out items sharing a name: " + e); twins = new List<Entry>(); }
            twins.AddRange(historical);

            // Only the main list is sorted here; Fill sorts again whenever it mixes twins in.
            built.Sort(ByName);
            _entriesFor = ObjectDB.instance;
            _entriesLanguage = language;
            // Stored together so the cache key and both lists always match.
            _twins = twins;
            return _entries = built;
        }

        /// <summary>By name ignoring case, then by prefab name.</summary>
        private static int ByName(Entry a, Entry b)
        {
            // Case is ignored under the invariant culture, so "Bronze" and "bronze" tie and the
            // ordinal prefab comparison decides, keeping the order the same on every build.
            int order = string.Compare(a.Name, b.Name, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
            return order != 0 ? order : string.CompareOrdinal(a.Prefab, b.Prefab);
        }

        /// <summary>
        /// Among items sharing a name, takes out the unobtainable ones when at least one is
        /// obtainable, and labels the ones still ambiguous with their prefab name. Returns
        /// what was taken out.
        /// </summary>
        private static List<Entry> Untwin(List<Entry> entries)
        {
            // Groups by the localized name exactly as spelled.
            Dictionary<string, List<Entry>> names = new Dictionary<string, List<Entry>>();
            foreach (Entry entry in entries)
            {
                if (!names.TryGetValue(entry.Name, out List<Entry> group))
                    names[entry.Name] = group = new List<Entry>();
                group.Add(entry);
            }

            HashSet<string> obtainable = null;
            HashSet<Entry> removed = new HashSet<Entry>();
            foreach (List<Entry> group in names.Values)
            {
                // Single names are left alone, and Obtainable is computed only once a shared name
                // is found.
                if (group.Count < 2) continue;
                obtainable = obtainable ?? Obtainable();

                // Example: if A is obtainable and B not, contenders is 1, B is taken out and only
                // B gets the prefab suffix. With both obtainable, none is taken out and both get
                // it; with neither, contenders is 0, none is taken out and both get it too.
                int contenders = 0;
                foreach (Entry entry in group) if (obtainable.Contains(entry.Prefab)) contenders++;

                if (contenders > 0)
                    foreach (Entry entry in group) if (!obtainable.Contains(entry.Prefab)) removed.Add(entry);

                // The prefab name, dimmed, tells apart rows that would read the same.
                foreach (Entry entry in group)
                    if (contenders != 1 || removed.Contains(entry))
                        entry.Label = entry.Name + "<size=80%><color=#8C8C8C>  " + entry.Prefab + "</color></size>";
            }

            List<Entry> twins = new List<Entry>(removed);
            // Taken out of the caller's list in place, which is why Entries can keep using it.
            if (removed.Count > 0) entries.RemoveAll(removed.Contains);
            return twins;
        }

        /// <summary>
        /// Every item the game can hand the player: recipes, loot, containers, pickables,
        /// mining, trees, processing stations, traders and building materials.
        /// </summary>
        private static HashSet<string> Obtainable()
        {
            // Collects prefab names, which Entries and Untwin compare with item prefab names.
            HashSet<string> result = new HashSet<string>();

            // Recipes: everything a crafting station turns out.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_item != null) Produced(recipe.m_item.gameObject, result);

            if (ZNetScene.instance == null) return result;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;

                // Killed: creature loot.
                CharacterDrop creature = prefab.GetComponent<CharacterDrop>();
                if (creature != null && creature.m_drops != null)
                    foreach (CharacterDrop.Drop drop in creature.m_drops) Produced(drop.m_prefab, result);

                // Destroyed: what it drops.
                Produced(prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, result);

                // Opened and picked.
                Produced(prefab.GetComponent<Container>()?.m_defaultItems, result);
                Pickable pickable = prefab.GetComponent<Pickable>();
                if (pickable != null) { Produced(pickable.m_itemPrefab, result); Produced(pickable.m_extraDrops, result); }

                // Caught: the fish itself and what it gives.
                Fish fish = prefab.GetComponent<Fish>();
                if (fish != null)
                {
                    // The fish prefab itself counts as obtained, besides what it gives.
                    Produced(prefab, result);
                    Produced(fish.m_pickupItem, result);
                    Produced(fish.m_extraDrops, result);
                }

                PickableItem pickup = prefab.GetComponent<PickableItem>();
                if (pickup != null)
                {
                    if (pickup.m_itemPrefab != null) Produced(pickup.m_itemPrefab.gameObject, result);
                    if (pickup.m_randomItemPrefabs != null)
                        foreach (PickableItem.RandomItem item in pickup.m_randomItemPrefabs)
                            if (item.m_itemPrefab != null) Produced(item.m_itemPrefab.gameObject, result);
                }

                // Mined, felled and smashed.
                Produced(prefab.GetComponent<MineRock>()?.m_dropItems, result);
                Produced(prefab.GetComponent<MineRock5>()?.m_dropItems, result);
                Produced(prefab.GetComponent<TreeBase>()?.m_dropWhenDestroyed, result);
                Produced(prefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed, result);
                Destructible smashed = prefab.GetComponent<Destructible>();
                if (smashed != null) Produced(smashed.m_spawnWhenDestroyed, result);
                Produced(prefab.GetComponent<LootSpawner>()?.m_items, result);

                // Bred.
                Procreation egg = prefab.GetComponent<Procreation>();
                if (egg != null) Produced(egg.m_offspring, result);

                // Processing stations.
                Smelter smelter = prefab.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                    foreach (Smelter.ItemConversion conversion in smelter.m_conversion) if (conversion.m_to != null) Produced(conversion.m_to.gameObject, result);
                Fermenter fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.m_conversion != null)
                    foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion) if (conversion.m_to != null) Produced(conversion.m_to.gameObject, result);

                CookingStation station = prefab.GetComponent<CookingStation>();
                if (station != null)
                {
                    if (station.m_conversion != null)
                        foreach (CookingStation.ItemConversion conversion in station.m_conversion) if (conversion.m_to != null) Produced(conversion.m_to.gameObject, result);
                    if (station.m_overCookedItem != null) Produced(station.m_overCookedItem.gameObject, result);
                }
                Incinerator incinerator = prefab.GetComponent<Incinerator>();
                if (incinerator != null)
                {
                    if (incinerator.m_defaultResult != null) Produced(incinerator.m_defaultResult.gameObject, result);
                    if (incinerator.m_conversions != null)
                        foreach (Incinerator.IncineratorConversion it in incinerator.m_conversions) if (it.m_result != null) Produced(it.m_result.gameObject, result);
                }

                Beehive hive = prefab.GetComponent<Beehive>();
                if (hive != null && hive.m_honeyItem != null) Produced(hive.m_honeyItem.gameObject, result);
                SapCollector sap = prefab.GetComponent<SapCollector>();
                if (sap != null && sap.m_spawnItem != null) Produced(sap.m_spawnItem.gameObject, result);
                Trader trader = prefab.GetComponent<Trader>();
                if (trader != null && trader.m_items != null)
                    foreach (Trader.TradeItem item in trader.m_items) if (item.m_prefab != null) Produced(item.m_prefab.gameObject, result);

                // Built: the materials pieces take.
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_resources != null)
                    foreach (Piece.Requirement requirement in piece.m_resources) if (requirement.m_resItem != null) Produced(requirement.m_resItem.gameObject, result);
            }

            return result;
        }

        /// <summary>
        /// Adds the prefab's name to the set; null prefabs are skipped so callers can pass optional
        /// fields straight in.
        /// </summary>
        private static void Produced(GameObject prefab, in HashSet<string> into)
        {
            if (prefab != null) into.Add(prefab.name);
        }

        /// <summary>Every item a drop table can give.</summary>
        private static void Produced(DropTable table, in HashSet<string> into)
        {
            // A missing table or drop list adds nothing.
            if (table?.m_drops != null)
                foreach (DropTable.DropData item in table.m_drops) Produced(item.m_item, into);
        }

        private void Fill()
        {
            if (ObjectDB.instance == null) return;

            // The query is split on spaces with empty pieces dropped, so an empty query has no
            // words and matches every item.
            string query = (_search != null ? _search.text : "").ToLowerInvariant();
            string[] words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            _shownEntries.Clear();
            bool Matches(Entry entry)
            {
                // Every word must appear somewhere in Lower: "iron ore" keeps only entries
                // containing both "iron" and "ore", in any order.
                foreach (string word in words) if (!entry.Lower.Contains(word)) return false;
                return true;
            }
            foreach (Entry entry in Entries())
                if ((!_onlyListed || PickupFilter.Contains(entry.Prefab)) && Matches(entry)) _shownEntries.Add(entry);
            int listed = _shownEntries.Count;

            // Items outside the main list show only while they are listed.
            foreach (Entry entry in _twins) if (PickupFilter.Contains(entry.Prefab) && Matches(entry)) _shownEntries.Add(entry);
            // Sorted again only when twins were added, so they land in name order among the rest.
            if (_shownEntries.Count > listed) _shownEntries.Sort(ByName);

            // Rows round up: 7 entries give (7 + 2) / 3 = 3 rows and a height of 3 * 52 - 8 = 148;
            // no entries give 0.
            int rows = (_shownEntries.Count + Columns - 1) / Columns;
            _content.sizeDelta = new Vector2(_content.sizeDelta.x, Mathf.Max(0f, rows * RowH - Gap));
            // Each fill starts from the top of the list.
            _content.anchoredPosition = Vector2.zero;
            _nothing.gameObject.SetActive(_shownEntries.Count == 0);

            // The box may have been switched by its own setter or not, so it is brought in line
            // here.
            _onlyList.Refresh();
            Paint();
        }

        /// <summary>
        /// Redraws all that depends on the filter and records the version, so Update does not
        /// repaint again until the filter changes.
        /// </summary>
        private void Paint()
        {
            _version = PickupFilter.Version;

            foreach ((Pick pick, TMP_Text text, bool? white) in _modes)
            {
                // Off is lit while the filter is off; black or white is lit only while it is on
                // and in that mode.
                bool active = white == null ? !PickupFilter.On : (PickupFilter.On && PickupFilter.White == white.Value);
                pick.Selected = active;
                text.color = active ? Palette.Accent : Palette.Dim;
            }

            _hint.text = Translations.Get(!PickupFilter.On ? Translations.Key.PickupOffHint
                : PickupFilter.White ? Translations.Key.PickupWhiteHint : Translations.Key.PickupBlackHint);

            // The clear button is touched only when its enabled state must change.
            if (_clear != null && _clear.interactable != PickupFilter.Count > 0)
            {
                _clear.interactable = PickupFilter.Count > 0;
                _clear.Apply(hot: false);
            }

            PaintSummary();
            // Forced, because check marks change even when the first row has not.
            Lay(force: true);
        }

        private void PaintSummary()
        {
            // Called from Paint too, so this also pushes back the next timed refresh.
            _nextSummary = Time.unscaledTime + 0.5f;

            // Rechecked twice a second: auto-pickup can be switched while this is open.
            string summary = Translations.Get(Translations.Key.PickupListed).Replace("{0}", Value(PickupFilter.Count.ToString()));
            // Adds a warning while the player has auto-pickup switched off.
            if (!Player.m_enableAutoPickup) summary += "   ·   <color=#E07A5F>" + Translations.Get(Translations.Key.PickupAutoOff) + "</color>";
            // The text is assigned only when it differs.
            if (_summary.text != summary) _summary.text = summary;
        }

        // -----------------------------------------------------------------
        // The pool
        // -----------------------------------------------------------------

        /// <summary>Places the pooled chips over the rows in view.</summary>
        private void Lay(bool force)
        {
            // One row of slack above the first visible one.
            int first = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / RowH) - 1);
            if (!force && first == _firstRow) return;
            _firstRow = first;

            // Three columns share the width minus two gaps: 960 wide gives (960 - 16) / 3 ≈ 314.7
            // per chip.
            float width = (_content.rect.width - Gap * (Columns - 1)) / Columns;

            for (int i = 0; i < _chips.Count; i++)
            {
                // Chip i covers row first + i / 3, column i % 3: with first 9, chip 4 is row 10,
                // column 1, entry 31, placed at y -520.
                int slot = i / Columns;
                int column = i % Columns;
                int row = first + slot;
                int index = row * Columns + column;

                Chip chip = _chips[i];
                // Chips past the last entry are hidden until a longer list or a scroll needs them.
                if (index >= _shownEntries.Count) { chip.Hide(); continue; }

                Entry entry = _shownEntries[index];
                chip.Show(entry.Prefab, entry.Label, entry.Icon, PickupFilter.Contains(entry.Prefab),
                    new Vector2(column * (width + Gap), -row * RowH), width);
            }
        }

        /// <summary>
        /// Flips one item in the filter and redraws; a chip's click reaches here with its prefab
        /// name.
        /// </summary>
        private void Toggle(string prefab)
        {
            PickupFilter.Toggle(prefab);

            // Under "only listed" an unchecked item leaves the list, so refill but keep
            // the scroll where it was.
            if (_onlyListed)
            {
                // Fill resets the scroll to the top, so the position is saved and restored and the
                // chips laid again for it.
                float scroll = _content.anchoredPosition.y;
                Fill();
                _content.anchoredPosition = new Vector2(0f, scroll);
                Lay(force: true);
            }
            else Paint();
        }

        /// <summary>
        /// One pooled cell, reused for whichever entry Lay assigns it.
        /// </summary>
        private sealed class Chip
        {
            private readonly RectTransform _root;
            private readonly Image _icon;
            private readonly Image _mark;
            private readonly TMP_Text _name;
            private readonly Pick _pick;
            /// <summary>
            /// The entry shown, or null while hidden, when a click does nothing.
            /// </summary>
            private string _prefab;

            internal Chip(RectTransform parent, Action<string> toggle)
            {
                _root = Ui.Rect("Item", parent);
                _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);

                Image frame = Plate(_root);

                _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", _root), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(32f, 32f)),
                    null, Color.white, raycast: false);
                _icon.preserveAspect = true;

                _name = Ui.Label("Name", _root, "", Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.MidlineLeft);
                Ui.Stretch(_name.rectTransform, left: 48f, right: 40f);
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 11f;
                _name.fontSizeMax = 15f;
                _name.overflowMode = TextOverflowModes.Ellipsis;
                Shadowed(_name);

                // A check box at the right end of the row.
                RectTransform box = Ui.Place(Ui.Rect("Box", _root), new Vector2(1f, 0.5f), new Vector2(-30f, 0f), new Vector2(20f, 20f));
                Plate(box);
                _mark = Ui.Image(Ui.Place(Ui.Rect("Mark", box), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(14f, 14f)),
                    Shapes.Check, Palette.Accent, raycast: false);
                _mark.preserveAspect = true;

                // One hit target for the whole row, not the check inside it.
                foreach (Graphic graphic in box.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;

                _pick = _root.gameObject.AddComponent<Pick>();
                _pick.Frame = frame;
                _pick.Click = () => { if (_prefab != null) toggle(_prefab); };

                // Chips start hidden until Lay assigns them an entry.
                Hide();
            }

            internal void Show(string prefab, string name, Sprite icon, bool listed, Vector2 at, float width)
            {
                _prefab = prefab;
                // SetActive is called only when the state actually changes.
                if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

                _root.anchoredPosition = at;
                _root.sizeDelta = new Vector2(width, ChipH);
                _icon.sprite = icon;
                _name.text = name;
                // A listed item reads in the accent color, shows its check mark and is drawn
                // selected.
                _name.color = listed ? Palette.Accent : Palette.Ink;
                _mark.enabled = listed;
                _pick.Selected = listed;
            }

            internal void Hide()
            {
                // Clearing the prefab stops a hidden chip from toggling an item.
                _prefab = null;
                if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            }
        }
    }
}
