/*
 * Replaces the stock achievements panel with a grid window built from the shared window kit.
 * Install builds the window once under the stock panel, hides the stock frame and resizes the
 * detail popup's cover to fit it. Fill and Refresh call Show, which orders the achievements, grows
 * a reusable pool of cards, and writes the earned count and the cheated banner. Each card keeps
 * the achievement it shows, and a click goes back through Open to the stock panel's detail popup.
 */
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JALVATOR.PerfectUI.Windows
{
    /// <summary>
    /// The achievement panel as a window on the shared kit. The
    /// achievements are gathered in one grid of cards and sorted by
    /// the difficulty stated in their icon names.
    /// </summary>
    internal sealed class AchievementsScreen : MonoBehaviour
    {
        /// <summary>
        /// Install uses this child name to detect a window that is already there, and Fill uses it
        /// to find the window again.
        /// </summary>
        const string RootName = "JALVATOR_PerfectUI_Achievements";
        const int Columns = 7;
        const float CardW = 138f, CardH = 222f, Gap = 10f, CloseSpace = 78f;
        const float Width = 1088f, Height = 880f;

        InventoryGui _gui;
        RectTransform _list;
        ScrollRect _scroll;
        TMP_Text _earned;
        TMP_Text _cheated;
        RectTransform _cheatedBanner;
        /// <summary>
        /// Name of an inactive marker child. If an existing root lacks it, Install destroys and
        /// rebuilds the root. If the root has it, Install returns without change.
        /// </summary>
        const string Layout = "Layout_5";
        /// <summary>
        /// The banner hangs 164 below the window top and the grid starts at 168. When the banner
        /// shows, Show moves the viewport top down to 168 + 36 = 204.
        /// </summary>
        const float BannerTop = 164f, GridTop = BannerTop + 4f;
        /// <summary>
        /// Card pool that only grows. Show hides the cards past the current achievement count
        /// instead of destroying them.
        /// </summary>
        readonly List<Card> _cards = new List<Card>();
        WindowKit.CheckBox _spoilers;

        internal static void Install(InventoryGui gui)
        {
            // With no gui or no stock panel there is nothing to attach to, so nothing is
            // installed.
            AchievementsGui stock = gui != null ? gui.m_achievementsPanel : null;
            if (stock == null) return;

            Transform existing = stock.transform.Find(RootName);
            if (existing != null)
            {
                if (existing.Find(Layout) != null) return;
                Object.DestroyImmediate(existing.gameObject);
            }

            RectTransform root = WindowKit.Window(stock.transform, RootName, new Vector2(Width, Height));
            Ui.Rect(Layout, root).gameObject.SetActive(false);
            // Taking the details popup's sibling index moves the popup one place later, so the
            // popup is drawn above this window.
            if (stock.transform.Find("AchDetails") is Transform d) root.SetSiblingIndex(d.GetSiblingIndex());
            AchievementsScreen screen = root.gameObject.AddComponent<AchievementsScreen>();
            screen._gui = gui;
            screen.Build(root, stock.transform);

            if (stock.transform.Find("AchFrame") is Transform frame) Revert.Hide(frame.gameObject);

            // The detail popup's cover is resized to this window and
            // centred on it.
            if (stock.transform.Find("AchDetails") is RectTransform details)
            {
                if (details.Find("coverInteraction") is RectTransform cover)
                {
                    Revert.Touch(cover);
                    cover.anchorMin = cover.anchorMax = cover.pivot = new Vector2(0.5f, 0.5f);
                    cover.sizeDelta = new Vector2(Width, Height);
                    // Offsets the cover from the details rect to the window's position, then
                    // corrects for the details pivot. For example, a pivot of (0, 1) on an 800×600
                    // rect adds (-0.5, 0.5) × (800, 600) = (-400, 300).
                    cover.anchoredPosition = root.anchoredPosition - details.anchoredPosition +
                        (details.pivot - new Vector2(0.5f, 0.5f)) * details.rect.size;
                }
            }
        }

        /// <summary>Fills the installed window, if there is one.</summary>
        internal static void Fill(InventoryGui gui)
        {
            // Each step of the chain may be null, so with no gui, no panel or no installed window,
            // nothing happens.
            AchievementsScreen screen = gui != null
                ? gui.m_achievementsPanel?.transform.Find(RootName)?.GetComponent<AchievementsScreen>() : null;
            screen?.Show();
        }

        /// <summary>Refills every open window, keeping its scroll
        /// position, and refreshes the spoiler toggle.</summary>
        internal static void Refresh()
        {
            // By default only active objects are found, and the isActiveAndEnabled check also
            // skips disabled components.
            foreach (AchievementsScreen screen in FindObjectsByType<AchievementsScreen>(FindObjectsSortMode.None))
                if (screen.isActiveAndEnabled)
                {
                    // Show always resets the scroll to the first row, so the position is saved
                    // before the call and restored after it.
                    float scroll = screen._scroll.verticalNormalizedPosition;
                    screen.Show();
                    screen._scroll.verticalNormalizedPosition = scroll;
                    screen._spoilers?.Refresh();
                }
        }

        void Build(RectTransform root, Transform panel)
        {
            // Reuses the stock panel's heading text and falls back to "Achievements" when the
            // label is missing or empty.
            string title = panel.Find("AchFrame/topic")?.GetComponent<TMP_Text>()?.text;
            WindowKit.Title(root, string.IsNullOrEmpty(title) ? "Achievements" : title, Width);

            _earned = WindowKit.Figure(WindowKit.SummaryRow(root, Width), "Earned");

            _cheatedBanner = Ui.Place(Ui.Rect("CheatedBanner", root),
                new Vector2(0.5f, 1f), new Vector2(0f, -BannerTop), new Vector2(972f, 30f));
            // A top-centre pivot makes the banner hang down from the 164 offset rather than
            // centring on it.
            _cheatedBanner.pivot = new Vector2(0.5f, 1f);
            _cheatedBanner.anchoredPosition = new Vector2(0f, -BannerTop);
            Widgets.RoundedImage(_cheatedBanner, Palette.WithAlpha(Palette.Notice, 0.16f), 6f, false);
            RectTransform frame = Ui.Stretch(Ui.Rect("Frame", _cheatedBanner), 0f, 0f, 0f, 0f);
            Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Notice, 0.75f), false,
                null, Sprites.Pixel, Palette.Clear);
            RectTransform sign = Ui.Place(Ui.Rect("Sign", _cheatedBanner), new Vector2(0f, 0.5f), new Vector2(Gap, 0f), new Vector2(20f, 20f));
            Ui.Image(sign, Sprites.Circle, Palette.Notice, false);
            TMP_Text mark = Ui.Label("Mark", sign, "!", Fonts.Heading, 16f, Color.white, TextAlignmentOptions.Center);
            Ui.Stretch(mark.rectTransform, 0f, 0f, 0f, 0f);
            mark.overflowMode = TextOverflowModes.Overflow;
            _cheated = Ui.Label("Cheated", _cheatedBanner, "", Fonts.BodyMedium, 15f,
                new Color(1f, 0.72f, 0.66f), TextAlignmentOptions.Center);
            Ui.Stretch(_cheated.rectTransform, 36f, 12f, 2f, 2f);
            _cheated.fontStyle = FontStyles.Bold;
            _cheated.enableAutoSizing = true;
            _cheated.fontSizeMin = 11f;
            _cheated.fontSizeMax = 15f;
            WindowKit.Shadowed(_cheated);

            (_scroll, _list) = WindowKit.Grid(root, GridTop, CloseSpace, new Vector2(CardW, CardH), new Vector2(Gap, Gap), Columns);

            // The close label is copied from the stock close button, and inactive children are
            // searched too. It may be null if the button is not found.
            string close = panel.Find("AchFrame/Closebutton")?.GetComponentInChildren<TMP_Text>(true)?.text;
            // Closing goes through the stock inventory GUI, so the game's own close handling runs.
            WindowKit.Close(root, close, () => _gui.OnCloseAchievements());

            // The box reads its state from the config value on each refresh, and a change is
            // passed to the kit's spoiler setter for this root.
            _spoilers = WindowKit.Check(root, "Spoilers", Translations.Get(Translations.Key.ShowSpoilers),
                () => ModConfig.ShowSpoilers.Value, v => WindowKit.SetSpoilers(root, v));
        }

        void Show()
        {
            try
            {
                // The pool grows to match the list length. For example, 55 achievements with 40
                // pooled cards adds 15 new ones.
                List<Achievement> all = Ordered();
                while (_cards.Count < all.Count)
                    _cards.Add(new Card(_list, this));

                int earned = 0;
                // Every pooled card is visited. With 60 cards and 55 achievements, cards 55 to 59
                // are hidden and skipped, and the rest are rebound and counted.
                for (int i = 0; i < _cards.Count; i++)
                {
                    bool on = i < all.Count;
                    _cards[i].Root.gameObject.SetActive(on);
                    if (!on) continue;
                    _cards[i].Set(all[i]);
                    if (all[i].m_unlocked) earned++;
                }

                // Shows something like "12 / 55": unlocked count over the total ordered
                // achievements.
                _earned.text = $"{Texts.AchievementsEarned}  {WindowKit.Value($"{earned} / {all.Count}")}";

                TMP_Text banner = _gui.m_achievementsCheatedText;
                // The banner is mirrored only when the stock cheated label exists, is active
                // itself and has text. Otherwise it is cleared and hidden.
                bool cheated = banner != null && banner.gameObject.activeSelf && !string.IsNullOrEmpty(banner.text);
                _cheated.text = cheated ? banner.text : "";
                _cheatedBanner.gameObject.SetActive(cheated);
                RectTransform vp = (RectTransform)_scroll.transform;
                // The viewport top is moved down 36 extra while the banner shows, so the banner
                // does not cover the first row.
                vp.offsetMax = new Vector2(vp.offsetMax.x, -(cheated ? GridTop + 36f : GridTop));

                // Open on the first row.
                _scroll.verticalNormalizedPosition = 1f;
            }
            catch (System.Exception e)
            {
                // Any failure is logged. The window then stays as far as the fill got.
                PerfectUIPlugin.Log.LogError("Achievements window fill failed: " + e);
            }
        }

        /// <summary>
        /// Stated difficulty from the two leading digits of the locked
        /// icon name, then in declaration order. Achievements with no
        /// stated difficulty sort last.
        /// </summary>
        static List<Achievement> Ordered()
        {
            // A SortedDictionary yields its bands in ascending key order, so lower stated
            // difficulty comes first and the int.MaxValue band comes last.
            SortedDictionary<int, List<Achievement>> bands = new SortedDictionary<int, List<Achievement>>();
            // With no achievements instance the list is empty, and Show hides all cards and shows
            // 0 / 0.
            if (Achievements.m_instance == null) return new List<Achievement>();
            foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
                if (list?.m_achievements != null)
                    foreach (Achievement a in list.m_achievements)
                    {
                        if (a == null) continue;
                        string icon = a.m_iconLocked != null ? a.m_iconLocked.name : "";
                        // For example, "03xyz" gives 3, while "ab" or a one-character name gives
                        // int.MaxValue. int.TryParse also accepts a sign, so "-1..." gives -1 and
                        // sorts before 0.
                        int difficulty = icon.Length >= 2
                            && int.TryParse(icon.Substring(0, 2), out int d) ? d : int.MaxValue;
                        // Each band keeps insertion order, which is list order and then position
                        // within the list, so ties stay in declaration order.
                        if (!bands.TryGetValue(difficulty, out var band)) bands[difficulty] = band = new List<Achievement>();
                        band.Add(a);
                    }
            List<Achievement> all = new List<Achievement>();
            foreach (List<Achievement> band in bands.Values)
                all.AddRange(band);
            return all;
        }

        void Open(Achievement achievement)
        {
            // A failure to open is logged as a warning with its message only, and the window stays
            // usable.
            try { _gui.m_achievementsPanel.OnOpenAchievementDetails(achievement, true); }
            catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning("Achievement details did not open: " + e.Message); }
        }

        /// <summary>
        /// One grid cell. It is built once with all its child graphics and then rebound by Set each
        /// time Show runs.
        /// </summary>
        sealed class Card
        {
            internal readonly RectTransform Root;
            readonly AchievementsScreen _screen;
            readonly CanvasGroup _group;
            readonly Image _icon;
            readonly TMP_Text _name, _text, _more;
            readonly WindowKit.Pick _pick;
            Achievement _achievement;

            internal Card(RectTransform parent, AchievementsScreen screen)
            {
                _screen = screen;
                Root = Ui.Rect("Achievement", parent);
                // The group's alpha dims the whole card, icon and text alike, for locked
                // achievements.
                _group = Root.gameObject.AddComponent<CanvasGroup>();
                Image plate = WindowKit.Plate(Root);
                _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", Root), new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(86f, 86f)), null, Color.white, false);
                _icon.preserveAspect = true;
                _name = Ui.Label("Name", Root, "", Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Center);
                Ui.Place(_name.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -102f), new Vector2(128f, 38f));
                _name.textWrappingMode = TextWrappingModes.Normal;
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 11f;
                _name.fontSizeMax = 15f;
                _name.lineSpacing = -6f;
                _text = Ui.Label("Text", Root, "", Fonts.Body, 12.5f, Palette.Dim, TextAlignmentOptions.Top);
                Ui.Place(_text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -142f), new Vector2(126f, 70f));
                _text.textWrappingMode = TextWrappingModes.Normal;
                _text.enableAutoSizing = true;
                _text.fontSizeMin = 9.5f;
                _text.fontSizeMax = 12.5f;
                _text.lineSpacing = -6f;
                _more = Ui.Label("More", Root, "›", Fonts.Heading, 24f, Palette.Accent, TextAlignmentOptions.Center);
                Ui.Place(_more.rectTransform, new Vector2(1f, 1f), new Vector2(-4f, -2f), new Vector2(18f, 30f));
                foreach (TMP_Text t in new[] { _name, _text, _more })
                    WindowKit.Shadowed(t);

                _pick = Root.gameObject.AddComponent<WindowKit.Pick>();
                _pick.Frame = plate;
                // Clicking does nothing until Set has bound an achievement. It then opens that
                // card's current achievement.
                _pick.Click = () => { if (_achievement != null) _screen.Open(_achievement); };
            }

            internal void Set(Achievement a)
            {
                _achievement = a;
                // A secret achievement stays masked while it is locked, unless the spoiler option
                // is on. An unlocked secret always shows its real name.
                bool hidden = a.m_isSecret && !a.m_unlocked && !ModConfig.ShowSpoilers.Value;
                _icon.sprite = a.m_unlocked ? a.m_icon : a.m_iconLocked;
                // When masked, the name and description come from the game's generic secret
                // localisation keys instead of the achievement's own.
                _name.text = Localization.instance.Localize(hidden ? "$inventory_achievement_secret" : a.m_name);
                _text.text = Localization.instance.Localize(hidden ? "$inventory_achievement_secret_description" : a.m_description);
                _name.color = a.m_unlocked ? Palette.Accent : Palette.Ink;
                _group.alpha = a.m_unlocked ? 1f : 0.62f;
                // The card responds to clicks and shows its arrow only for clickable achievements
                // that are not masked, so masked secrets cannot be opened.
                bool open = a.m_clickable && !hidden;
                _pick.Interactive = open;
                _more.gameObject.SetActive(open);
                _pick.Rest = a.m_unlocked ? 0.7f : 0.22f;
                _pick.Paint();
            }
        }
    }
}
