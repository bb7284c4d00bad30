/*
 * Builds a custom skills window inside an existing skills dialog and fills it with one card per
 * skill: learnt skills first in their saved order, then dimmed placeholders for defined skills the
 * player has not learnt. Install creates the root once and attaches this component, and Fill calls
 * Show whenever the dialog is populated. Show reuses a growing pool of cards, updates the three
 * summary figures and restores the selection by skill type. Selection drives the info panel and
 * pin button, and pin toggles, mouse drags and gamepad bumpers all write through Pins.Pinned or
 * SkillOrder before Show redraws with the scroll kept. Drag state is shared by BeginDrag, Drag and
 * EndDrag, and OnDisable tears it down if the window closes mid-drag.
 */
using System;
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Windows;

// Skills page: pin, drag to reorder, right-click pins
internal sealed class SkillsScreen : MonoBehaviour
{
    /// <summary>
    /// Name of the root child under the dialog transform, used by Install to detect an existing
    /// window and by Fill to find the component.
    /// </summary>
    private const string RootName = "JALVATOR_PerfectUI_Skills";
    /// <summary>
    /// Name of an inactive marker child; Install keeps an existing root only when this child is
    /// present, and destroys and rebuilds any other.
    /// </summary>
    private const string Layout = "Layout_7";
    private const float Width = 820f;
    private const float Height = 820f;
    private const float Pad = 28f;
    internal const float CardWidth = 370f;
    internal const float CardHeight = 70f;
    /// <summary>
    /// Short aliases of the shared card size used throughout layout and drag maths.
    /// </summary>
    private const float CardW = CardWidth;
    private const float CardH = CardHeight;
    private const float Gap = 12f;
    private const float InfoHeight = 84f;
    private const float CloseSpace = 78f;
    /// <summary>
    /// Each card shows this many diamond pips, and each pip covers ten levels, so 100 levels fill
    /// all of them.
    /// </summary>
    private const int Pips = 10;
    /// <summary>
    /// Pool of cards that only grows; outside a drag, each card's sibling index equals its position
    /// here, and EndDrag and OnDisable restore that.
    /// </summary>
    private readonly List<Card> _cards = new();
    private SkillsDialog _dialog;
    private RectTransform _list;
    private TextMeshProUGUI _total;
    private TextMeshProUGUI _best;
    private TextMeshProUGUI _learnt;
    private TextMeshProUGUI _infoName;
    private TextMeshProUGUI _infoText;
    private TextMeshProUGUI _infoHint;
    private TMP_Text _pinLabel;
    private RectTransform _pin;
    private Player _player;
    private Card _dragging;
    /// <summary>
    /// Index of the dragged card within _order.
    /// </summary>
    private int _origin;
    /// <summary>
    /// Snapshot of the active learnt cards taken when a drag starts; _origin and _target index into
    /// it.
    /// </summary>
    private readonly List<Card> _order = new();
    /// <summary>
    /// Drop cell index in _order, or -1 while the pointer is over no valid cell.
    /// </summary>
    private int _target = -1;
    private RectTransform _gap;
    /// <summary>
    /// Offset from the pointer to the dragged card's position, so the card does not jump to centre
    /// on the pointer.
    /// </summary>
    private Vector3 _grab;
    private ScrollRect _scroll;
    /// <summary>
    /// The selection is kept by skill type rather than card index, so Show can find the same skill
    /// again after a reorder moves it to another card.
    /// </summary>
    private Skills.SkillType _selected;
    private PadNav _nav;
    /// <summary>
    /// Last instance to run Awake; the static Refresh reaches the window through it.
    /// </summary>
    private static SkillsScreen _live;
    private GridLayoutGroup _grid;

    /// <summary>
    /// Creates the window under the dialog, does nothing on a null dialog, and returns early if a
    /// root with the marker child already exists, so repeated calls are cheap.
    /// </summary>
    internal static void Install(SkillsDialog dialog)
    {
        if (dialog == null) return;
        var existing = dialog.transform.Find(RootName);
        if (existing != null)
        {
            if (existing.Find(Layout) != null) return;
            // A root without the marker is removed immediately so the rebuilt root can reuse the
            // same name without Find returning the stale one.
            UnityEngine.Object.DestroyImmediate(existing.gameObject);
        }
        var root = Ui.Place(Ui.Rect(RootName, dialog.transform),
            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
        Ui.Rect(Layout, root).gameObject.SetActive(false);
        var window = root.gameObject.AddComponent<SkillsScreen>();
        window._dialog = dialog;
        window.Build(root);
        var frame = dialog.transform.Find("SkillsFrame");
        // The stock frame is hidden through Revert.Hide so only this window shows.
        if (frame != null) Revert.Hide(frame.gameObject);
    }

    /// <summary>
    /// Does nothing until Install has created the root, because the lookup then yields no
    /// component.
    /// </summary>
    internal static void Fill(SkillsDialog dialog, Player player)
    {
        if (dialog == null || player == null) return;
        var scr = dialog.transform.Find(RootName)?.GetComponent<SkillsScreen>();
        scr?.Show(player);
    }

    private void Build(RectTransform root)
    {
        Skin.WoodPanel(root);
        root.GetComponent<Image>().raycastTarget = true;
        PlateTexture.Decorate(root, false);
        // The title reuses the dialog's own topic text when it has any, falling back to "Skills".
        var srcTitle = _dialog.transform.Find("SkillsFrame/topic")?.GetComponent<TMP_Text>()?.text;
        var title = Ui.Label("Title", root, string.IsNullOrEmpty(srcTitle) ? "Skills" : srcTitle, Fonts.Heading, 32f, Color.white, TextAlignmentOptions.Center, 8f);
        title.fontStyle = FontStyles.UpperCase;
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -58f), new Vector2(Width - Pad * 2, 44f));

        var ornament = Skin.BraidLine(root, "OrnamentTop", new Vector2(0.5f, 1f), Vector2.zero, 360f, 0.8f).rectTransform;
        ornament.pivot = new Vector2(0.5f, 0.5f);
        ornament.anchoredPosition = new Vector2(0f, -54f);
        var lower = Skin.BraidLine(root, "Ornament", new Vector2(0.5f, 1f), Vector2.zero, 360f, 0.8f).rectTransform;
        lower.pivot = new Vector2(0.5f, 0.5f);
        lower.anchoredPosition = new Vector2(0f, -106f);
        // The lower ornament is flipped vertically so it mirrors the top one around the title.
        lower.localScale = new Vector3(1f, -1f, 1f);

        var summary = Ui.Place(Ui.Rect("Summary", root), new Vector2(0.5f, 1f), new Vector2(0f, -128f), new Vector2(Width - Pad * 2, 30f));
        var layout = summary.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.spacing = 44f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // Three summary labels are laid out side by side by the horizontal layout group, each
        // sized from its text.
        _total = Figure(summary, "Total");
        _best = Figure(summary, "Best");
        _learnt = Figure(summary, "Learnt");

        var area = Ui.Stretch(Ui.Rect("Area", root), 24f, 18f, 158f, 174f);
        // RectMask2D clips cards to the scroll area so rows scrolled out of view are not drawn.
        area.gameObject.AddComponent<RectMask2D>();
        Ui.Image(area, Sprites.Pixel, Palette.Clear, true);
        _scroll = area.gameObject.AddComponent<ScrollRect>();
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _list = Ui.Rect("List", area);
        _list.anchorMin = new Vector2(0f, 1f);
        _list.anchorMax = new Vector2(1f, 1f);
        _list.pivot = new Vector2(0.5f, 1f);
        // The list is anchored to the top, 12 units narrower than the area; the ContentSizeFitter
        // below sets its height from the grid so the ScrollRect has content to scroll.
        _list.sizeDelta = new Vector2(-12f, 0f);
        _grid = _list.gameObject.AddComponent<GridLayoutGroup>();
        _grid.spacing = new Vector2(20f, 12f);
        _grid.padding = new RectOffset(4, 4, 4, 4);
        _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        _grid.childAlignment = TextAnchor.UpperCenter;
        // Needs _grid assigned first, because ApplyColumns returns without effect while it is
        // null.
        ApplyColumns();
        _list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _scroll.content = _list;
        _scroll.viewport = area;
        Widgets.Scrollbar(_scroll, 2f);

        var info = Ui.Rect("Info", root);
        info.anchorMin = new Vector2(0f, 0f);
        info.anchorMax = new Vector2(1f, 0f);
        info.pivot = new Vector2(0.5f, 0f);
        info.sizeDelta = new Vector2(-56f, InfoHeight);
        // The info panel sits at the bottom, raised by CloseSpace so the close button fits beneath
        // it.
        info.anchoredPosition = new Vector2(0f, CloseSpace);
        Widgets.RoundedImage(info, Palette.WithAlpha(Palette.Surface, 0.6f), 6f, false);
        Skin.Tex(Ui.Stretch(Ui.Rect("Frame", info), 0f, 0f, 0f, 0f), "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.3f), false, null, Sprites.Pixel, Palette.Clear);
        _infoName = Ui.Label("Name", info, "", Fonts.Heading, 19f, Palette.Accent, TextAlignmentOptions.Left, 1f);
        Ui.Stretch(_infoName.rectTransform, 18f, 18f, 8f, 50f);
        _infoText = Ui.Label("Text", info, "", Fonts.Body, 16f, Palette.Ink, TextAlignmentOptions.TopLeft);
        Ui.Stretch(_infoText.rectTransform, 18f, 18f, 34f, 8f);
        _infoText.textWrappingMode = TextWrappingModes.Normal;
        _infoText.enableAutoSizing = true;
        _infoText.fontSizeMin = 12f;
        _infoText.fontSizeMax = 16f;
        _infoHint = Ui.Label("Hint", info, Texts.SkillsHint, Fonts.Body, 16f, Palette.Dim, TextAlignmentOptions.Center);
        Ui.Stretch(_infoHint.rectTransform, 18f, 18f, 8f, 8f);
        foreach (var t in new[] { _infoName, _infoText, _infoHint }) Shadowed(t);

        var pin = Widgets.Button(info, "Pin", Texts.PinSkill, false, new Vector2(190f, 30f), TogglePin);
        _pin = Ui.Place(pin.transform.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-12f, -8f), new Vector2(190f, 30f));
        _pinLabel = pin.GetComponentInChildren<TMP_Text>(true);
        _pin.gameObject.SetActive(false);
        // The 190-wide pin button is placed 12 in from the right, so pulling the name's right edge
        // in by 218 keeps a 16-unit margin and stops the name running under it.
        _infoName.rectTransform.offsetMax = new Vector2(-218f, _infoName.rectTransform.offsetMax.y);

        var closeText = _dialog.transform.Find("SkillsFrame/Closebutton")?.GetComponentInChildren<TMP_Text>(true)?.text;
        var close = Widgets.Button(root, "Close", string.IsNullOrEmpty(closeText) ? "Close" : closeText, false,
            new Vector2(210f, 46f), () => _dialog.OnClose());
        WindowKit.PlaceClose(close.transform.GetComponent<RectTransform>());
        // The setter only stores the option; the grid changes when ApplyColumns runs, which
        // Refresh triggers on the live instance.
        WindowKit.Check(root, "OneColumn", Translations.Get(Translations.Key.SkillsOneColumn),
        () => ModConfig.SkillsOneColumn.Value, v =>
        {
            ModConfig.SkillsOneColumn.Value = v;
        });
        _nav = PadNav.Add(root);
        _nav.SecondaryLabel = Translations.Get(Translations.Key.PadPin);
        _nav.BumperLabel = Translations.Get(Translations.Key.PadMove);
        // Bumper steps go to MoveSelected, which moves the selected skill one slot.
        _nav.Bumper = MoveSelected;
    }

    // gamepad bumpers move the selected skill one place in the order
    private void MoveSelected(int step)
    {
        if (_player == null || _selected == Skills.SkillType.None) return;
        // Builds the order as currently shown, from active cards holding a skill, so placeholders
        // never enter the saved order.
        var list = new List<Skills.SkillType>();
        foreach (var card in _cards)
            if (card.Root.gameObject.activeSelf && card.Skill != null) list.Add(card.Skill.m_info.m_skill);
        var from = list.IndexOf(_selected);
        var to = from + step;
        // A skill that is not shown, or a step past either end, changes nothing; with [A,B,C], B
        // selected and step +1, from is 1 and to is 2, giving [A,C,B].
        if (from < 0 || to < 0 || to >= list.Count) return;
        (list[from], list[to]) = (list[to], list[from]);
        SkillOrder.Save(_player, list);
        // Redraws with the scroll position kept; the moved skill now sits on a different card.
        Show(_player, true);
        var moved = _cards.Find(c => c.Root.gameObject.activeSelf && c.Skill != null
            && c.Skill.m_info.m_skill == _selected);
        // Gamepad focus follows the skill to the card that now holds it.
        if (moved != null) _nav.Focus(moved.Root);
    }

    private static int Columns => ModConfig.SkillsOneColumn.Value ? 1 : 2;

    /// <summary>
    /// In one column a card spans two card widths plus the horizontal spacing, 370 * 2 + 20 = 760,
    /// so the single column fills the same width as two.
    /// </summary>
    private float CellWidth => Columns == 1 ? CardWidth * 2f + _grid.spacing.x : CardWidth;

    internal static void Refresh()
    {
        if (_live != null) _live.ApplyColumns();
    }

    private void Awake() => _live = this;

    /// <summary>
    /// Reapplies the column count and cell size and refreshes the option checkbox so its tick
    /// matches the config.
    /// </summary>
    private void ApplyColumns()
    {
        if (_grid == null) return;
        _grid.constraintCount = Columns;
        _grid.cellSize = new Vector2(CellWidth, CardH);
        var check = GetComponentInChildren<WindowKit.CheckBox>(true);
        if (check != null) check.Refresh();
    }

    private static TextMeshProUGUI Figure(RectTransform parent, string name)
    {
        var text = Ui.Label(name, parent, "", Fonts.BodyMedium, 17f, Palette.Dim, TextAlignmentOptions.Center, 1f);
        text.richText = true;
        // The LayoutElement makes each figure take part in the summary's horizontal layout.
        text.gameObject.AddComponent<LayoutElement>();
        return text;
    }

    private static void Shadowed(TMP_Text t)
    {
        var shadow = Fonts.Shadow(t.font);
        // Switches to the shadow material only when Fonts.Shadow supplies one for this font.
        if (shadow != null) t.fontSharedMaterial = shadow;
    }

    /// <summary>
    /// Any exception is logged rather than thrown, so a failed fill leaves the window as it was.
    /// </summary>
    private void Show(Player player, bool keepScroll = false)
    {
        try
        {
            _player = player;
            var skills = player.GetSkills();
            var list = new List<Skills.Skill>(skills.GetSkillList());
            SkillOrder.Sort(list, player);
            var locked = new List<Skills.SkillDef>();
            // Collects defined skills with no entry in m_skillData as placeholders, skipping None,
            // type 999 and duplicate types.
            if (skills.m_skills != null)
                foreach (var def in skills.m_skills)
                    if (def != null && def.m_skill != Skills.SkillType.None && (int)def.m_skill != 999
                        && !skills.m_skillData.ContainsKey(def.m_skill) && !locked.Exists(u => u.m_skill == def.m_skill))
                        locked.Add(def);
            var visible = list.Count + locked.Count;
            // Grows the pool as needed; each card's callbacks capture its own slot index, so
            // Select acts on whatever skill that slot holds after a later Show.
            while (_cards.Count < visible)
            {
                var index = _cards.Count;
                var card = new Card(_list, () => Select(index));
                card.RightClick = () => { Select(index); TogglePin(); };
                card.BeginDrag = e => BeginDrag(card, e);
                card.Drag = e => Drag(card, e);
                card.EndDrag = e => EndDrag(card);
                _cards.Add(card);
            }
            var total = 0;
            var learnt = 0;
            for (var i = 0; i < _cards.Count; i++)
            {
                var show = i < visible;
                _cards[i].Root.gameObject.SetActive(show);
                if (!show) continue;
                // Slots past the learnt skills become "???" placeholders, so all placeholders come
                // after every learnt skill.
                if (i >= list.Count) { _cards[i].SetUnknown(); continue; }
                var skill = list[i];
                var level = Mathf.FloorToInt(skill.m_level);
                // The bonus is the HUD level minus the floored base; for m_level 23.7 and a HUD
                // level of 28, level is 23 and bonus is 5.
                var bonus = Level(skills, skill.m_info.m_skill) - level;
                _cards[i].Set(skill, Name(skill), level, bonus);
                _cards[i].Pinned = Pins.Pinned.IsPinned(skill.m_info.m_skill);
                total += Mathf.Max(0, level + bonus);
                // Learnt counts base levels above zero, while the shown ratio divides by all
                // visible cards, placeholders included.
                if (level > 0) learnt++;
            }
            _total.text = Texts.SkillsTotal + "  " + Value(total.ToString());
            Skills.Skill best = null;
            var bestLevel = 0;
            foreach (var s in list)
            {
                var value = Level(skills, s.m_info.m_skill);
                // A strict comparison keeps the first skill in sorted order on ties; if every
                // level is zero, best stays null and the label is blank.
                if (value > bestLevel) { bestLevel = value; best = s; }
            }
            _best.text = best == null ? ""
                : Texts.SkillsBest + "  " + Value(Name(best) + " " + bestLevel);
            _learnt.text = Texts.SkillsLearnt + "  " + Value(learnt + " / " + visible);
            if (!keepScroll) _scroll.verticalNormalizedPosition = 1f;
            // Looks the selected skill up again by type; -1 when it is no longer shown, which
            // makes Select clear the selection.
            var at = _cards.FindIndex(c => c.Root.gameObject.activeSelf && c.Skill != null && c.Skill.m_info.m_skill == _selected);
            Select(at);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Skills window fill failed: " + e); }
    }

    /// <summary>
    /// An index outside the pool clears the selection and shows the hint, while a click on a
    /// placeholder returns before anything changes.
    /// </summary>
    private void Select(int index)
    {
        var card = index >= 0 && index < _cards.Count ? _cards[index] : null;
        if (card != null && card.Skill == null) return;
        _selected = card?.Skill != null ? card.Skill.m_info.m_skill : Skills.SkillType.None;
        foreach (var other in _cards) other.Selected = other == card;
        var has = card?.Skill != null;
        _infoHint.gameObject.SetActive(!has);
        _infoName.gameObject.SetActive(has);
        _infoText.gameObject.SetActive(has);
        _pin.gameObject.SetActive(has);
        if (!has) return;
        PaintPin();
        _infoName.text = card.Name;
        _infoText.text = Localization.instance.Localize(card.Skill.m_info.m_description ?? "");
    }

    /// <summary>
    /// Wraps a figure in a colour tag; the target labels have rich text enabled.
    /// </summary>
    private static string Value(string v) => "<color=#EEE4D2>" + v + "</color>";
    // toggles pin on the chosen skill and refreshes the pin markers
    private void TogglePin()
    {
        if (_selected == Skills.SkillType.None) return;
        // Loads the player's pins before toggling, so the toggle applies to this player's set.
        Pins.Pinned.Load(_player);
        Pins.Pinned.Toggle(_selected);
        // Every card's marker is refreshed, not just the selected one.
        foreach (var card in _cards)
            if (card.Skill != null) card.Pinned = Pins.Pinned.IsPinned(card.Skill.m_info.m_skill);
        PaintPin();
    }

    private void PaintPin()
    {
        if (_pinLabel != null) _pinLabel.text = Pins.Pinned.IsPinned(_selected) ? Texts.UnpinSkill : Texts.PinSkill;
    }

    // drag reorder: the lifted card leaves the flow, a gap takes its place and swaps with the cell under the pointer
    private void BeginDrag(Card card, PointerEventData e)
    {
        // Placeholders cannot be dragged, and a second drag is ignored while one is active.
        if (card.Skill == null || _dragging != null) return;
        _order.Clear();
        foreach (var c in _cards)
            if (c.Root.gameObject.activeSelf && c.Skill != null) _order.Add(c);
        _origin = _order.IndexOf(card);
        // A card not found in the snapshot starts no drag.
        if (_origin < 0) return;
        _dragging = card;
        _target = -1;
        // An empty rect in the list holds the dragged card's cell in the grid while that card is
        // lifted out of the layout.
        _gap = Ui.Rect("Gap", _list);
        card.Lift(true);
        Arrange();
        RectTransformUtility.ScreenPointToWorldPointInRectangle(_list, e.position, e.pressEventCamera, out var world);
        // Stores the card's offset from the pointer in world space, which Drag then keeps
        // constant.
        _grab = card.Root.position - world;
    }

    /// <summary>
    /// Reorders siblings to preview a swap: for [A,B,C,D] with B dragged (origin 1) and target 3,
    /// the children become A, D, C, gap; with no target they become A, gap, C, D.
    /// </summary>
    private void Arrange()
    {
        for (var i = 0; i < _order.Count; i++)
        {
            var item = i == _origin
                ? _target >= 0 ? _order[_target].Root : _gap
                : i == _target ? _gap : _order[i].Root;
            item.SetSiblingIndex(i);
        }
        // The dragged card goes last among its siblings, so it draws above the others.
        _dragging.Root.SetAsLastSibling();
    }

    private void Drag(Card card, PointerEventData e)
    {
        if (_dragging != card || _gap == null) return;
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(_list, e.position, e.pressEventCamera, out var world)) return;
        card.Root.position = world + _grab;

        var grid = _grid;
        var columns = Columns;
        var cell = CellWidth;
        // Finds the cell under the pointer from the grid geometry: with two columns of 370 and
        // spacing 20, total is 760 and startX is the centre minus 380, so col is floor((x - startX
        // + 10) / 390) clamped to 0..1.
        var local = (Vector2)_list.InverseTransformPoint(world);
        var total = columns * cell + (columns - 1) * grid.spacing.x;
        var startX = _list.rect.center.x - total / 2f;
        var col = Mathf.Clamp(Mathf.FloorToInt((local.x - startX + grid.spacing.x / 2f) / (cell + grid.spacing.x)), 0, columns - 1);
        var topY = _list.rect.yMax - grid.padding.top;
        // Rows count down from the top padding; a pointer 100 below topY gives floor((100 + 6) /
        // 82) = 1, and index is row * columns + col.
        var row = Mathf.Max(0, Mathf.FloorToInt((topY - local.y + grid.spacing.y / 2f) / (CardH + grid.spacing.y)));
        var index = row * columns + col;
        var view = _scroll.viewport;
        var here = (Vector2)view.InverseTransformPoint(world);
        // Only a real cell other than the origin, with the pointer inside the viewport, becomes a
        // target; otherwise the gap returns to the origin.
        var target = index < _order.Count && index != _origin && view.rect.Contains(here) ? index : -1;
        if (target != _target)
        {
            _target = target;
            Arrange();
        }
        // Auto-scroll moves 600 units per second, turned into a normalized step by dividing by the
        // scrollable height, with a floor of 1 to avoid dividing by zero.
        var scrollStep = Time.unscaledDeltaTime * 600f / Mathf.Max(1f, _list.rect.height - view.rect.height);
        // Within 40 units of the viewport's top edge the list scrolls up, and within 40 of the
        // bottom edge it scrolls down.
        if (here.y > view.rect.yMax - 40f)
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + scrollStep);
        else if (here.y < view.rect.yMin + 40f)
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition - scrollStep);
    }

    private void EndDrag(Card card)
    {
        if (_dragging != card) return;
        // The target is read before cleanup, because cleanup clears the drag state.
        var target = _target;
        if (_gap != null) DestroyImmediate(_gap.gameObject);
        _gap = null;
        card.Lift(false);
        _dragging = null;
        // Only a valid target saves anything, and the saved order swaps the origin and target
        // skills to match the preview Arrange showed.
        if (target >= 0 && target < _order.Count)
        {
            var list = new List<Skills.SkillType>(_order.Count);
            foreach (var c in _order) list.Add(c.Skill.m_info.m_skill);
            (list[_origin], list[target]) = (list[target], list[_origin]);
            SkillOrder.Save(_player, list);
        }
        _order.Clear();
        // Restores pool order among the siblings; Show then fills each slot from the saved order
        // and resets each card's alpha.
        for (var i = 0; i < _cards.Count; i++) _cards[i].Root.SetSiblingIndex(i);
        if (_player != null) Show(_player, true);
    }

    // a drag cut short by the window closing still has to be cleaned up
    private void OnDisable()
    {
        // Same cleanup as EndDrag but saves nothing; the lifted card's alpha is reset on the next
        // Show.
        if (_dragging == null) return;
        if (_gap != null) DestroyImmediate(_gap.gameObject);
        _gap = null;
        _dragging.Lift(false);
        _dragging = null;
        _order.Clear();
        for (var i = 0; i < _cards.Count; i++) _cards[i].Root.SetSiblingIndex(i);
    }

    /// <summary>
    /// Localizes a "$skill_" key built from the lower-cased skill type name.
    /// </summary>
    internal static string Name(Skills.Skill s) =>
        Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());

    // level shown in the game HUD (base + bonus, floored)
    internal static int Level(Skills skills, Skills.SkillType type)
    {
        var level = skills.GetSkillLevel(type);
        // For level 23.7 and factor 0.287, the bonus is round(28.7 - 23.7) = 5, giving 23 + 5 =
        // 28; a negative bonus is dropped.
        var bonus = Mathf.RoundToInt(skills.GetSkillFactor(type) * 100f - Mathf.Clamp(level, 0f, 100f));
        return Mathf.FloorToInt(level) + Mathf.Max(0, bonus);
    }

    /// <summary>
    /// One reusable skill cell; Show sets it either to a learnt skill with Set or to a placeholder
    /// with SetUnknown.
    /// </summary>
    internal sealed class Card
    {
        internal readonly RectTransform Root;
        private readonly LayoutElement _layout;
        private readonly Image _pinMark;
        internal Skills.Skill Skill;
        internal string Name;
        private readonly CanvasGroup _group;
        private readonly RectTransform _mastery;
        private readonly RectTransform _boost;
        private readonly Image _icon;
        private readonly TMP_Text _question;
        private readonly TMP_Text _name;
        private readonly TMP_Text _level;
        private readonly Image[] _pips = new Image[Pips];
        private readonly TMP_Text _percent;
        private readonly CardHover _hover;

        /// <summary>
        /// These write-only properties forward to the CardHover component on the root.
        /// </summary>
        internal System.Action RightClick { set => _hover.RightClick = value; }
        internal System.Action<PointerEventData> BeginDrag { set => _hover.BeginDrag = value; }
        internal System.Action<PointerEventData> Drag { set => _hover.Drag = value; }
        internal System.Action<PointerEventData> EndDrag { set => _hover.EndDrag = value; }
        internal bool Selected { set => _hover.Selected = value; }
        internal bool Pinned { set => _pinMark.gameObject.SetActive(value); }

        // drag lifts card out of flow layout (layout ignores, canvas group lets raycast through) so cell under pointer can be retrieved as target
        internal void Lift(bool lifted)
        {
            _layout.ignoreLayout = lifted;
            _group.blocksRaycasts = !lifted;
            // Alpha is only lowered here; Set or SetUnknown restores it on the next Show.
            if (lifted) _group.alpha = 0.85f;
        }

        /// <summary>
        /// Builds the layers back to front: mastery band, bonus band, frame, gem with icon or "?",
        /// name, pips, percent, level and pin marker.
        /// </summary>
        internal Card(RectTransform parent, System.Action click)
        {
            Root = Ui.Rect("Skill", parent);
            _group = Root.gameObject.AddComponent<CanvasGroup>();
            Widgets.RoundedImage(Root, Palette.WithAlpha(Palette.Surface, 0.72f), 6f, true);
            // The mastery band is anchored to the left edge, and Set widens it by moving
            // anchorMax.x to the progress fraction.
            _mastery = Ui.Rect("Mastery", Root);
            _mastery.anchorMin = Vector2.zero;
            _mastery.anchorMax = new Vector2(0f, 1f);
            _mastery.pivot = new Vector2(0f, 0.5f);
            _mastery.offsetMin = new Vector2(0f, 2f);
            _mastery.offsetMax = new Vector2(0f, -2f);
            Ui.Image(_mastery, Band, Color.white, false);
            var edge = Ui.Rect("Edge", _mastery);
            edge.anchorMin = new Vector2(1f, 0f);
            edge.anchorMax = new Vector2(1f, 1f);
            edge.pivot = new Vector2(1f, 0.5f);
            edge.sizeDelta = new Vector2(2f, 0f);
            Ui.Image(edge, Sprites.Pixel, Palette.WithAlpha(Palette.Accent, 0.45f), false);
            _boost = Ui.Rect("Boost", Root);
            _boost.anchorMin = Vector2.zero;
            _boost.anchorMax = new Vector2(0f, 1f);
            _boost.pivot = new Vector2(0f, 0.5f);
            _boost.offsetMin = new Vector2(0f, 2f);
            _boost.offsetMax = new Vector2(0f, -2f);
            Ui.Image(_boost, BoostBand, Color.white, false);
            var boostEdge = Ui.Rect("Edge", _boost);
            boostEdge.anchorMin = new Vector2(1f, 0f);
            boostEdge.anchorMax = new Vector2(1f, 1f);
            boostEdge.pivot = new Vector2(1f, 0.5f);
            boostEdge.sizeDelta = new Vector2(2f, 0f);
            Ui.Image(boostEdge, Sprites.Pixel, Palette.WithAlpha(Bonus, 0.6f), false);
            // The bonus band starts hidden, and Set also keeps it hidden.
            _boost.gameObject.SetActive(false);
            var frame = Skin.Tex(Ui.Stretch(Ui.Rect("Frame", Root), 0f, 0f, 0f, 0f), "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.22f), false, null, Sprites.Pixel, Palette.Clear);
            var gem = Gems.Gem(Root, "Gem", new Vector2(40f, CardH / 2f), 56f, 0.85f, false);
            _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", gem), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30f, 30f)), null, Color.white, false);
            _icon.preserveAspect = true;
            _question = Ui.Label("Unknown", gem, "?", Fonts.Heading, Pad, Palette.Dim, TextAlignmentOptions.Center);
            Ui.Stretch(_question.rectTransform, 0f, 0f, 0f, 0f);
            _question.gameObject.SetActive(false);
            _name = Ui.Label("Name", Root, "", Fonts.BodyMedium, 18f, Palette.Ink, TextAlignmentOptions.Left);
            Ui.Place(_name.rectTransform, new Vector2(0f, 1f), new Vector2(80f, -10f), new Vector2(190f, 26f));
            _name.rectTransform.pivot = new Vector2(0f, 1f);
            _name.rectTransform.anchoredPosition = new Vector2(80f, -10f);
            _name.enableAutoSizing = true;
            _name.fontSizeMin = 13f;
            _name.fontSizeMax = 18f;
            for (var pip = 0; pip < Pips; pip++)
            {
                var holder = Ui.Place(Ui.Rect("Pip" + pip, Root), new Vector2(1f, 0f), Vector2.zero, new Vector2(10f, 10f));
                    holder.pivot = new Vector2(0.5f, 0.5f);
                    // Pips sit right to left from the bottom-right corner: pip 9 is 21 units in,
                    // and pip 0 is 21 + 9 * 13 = 138 in, all 11 units up.
                    holder.anchoredPosition = new Vector2(-21f - (Pips - 1 - pip) * 13f, 11f);
                _pips[pip] = Ui.Image(holder, Sprites.DiamondFill, PipOff, false);
            }
            _percent = Ui.Label("Percent", Root, "", Fonts.Heading, 19f, Palette.Accent, TextAlignmentOptions.Left);
            Ui.Place(_percent.rectTransform, Vector2.zero, Vector2.zero, new Vector2(90f, 24f));
            _percent.rectTransform.pivot = new Vector2(0f, 0.5f);
            _percent.rectTransform.anchoredPosition = new Vector2(82f, 18f);
            _level = Ui.Label("Level", Root, "", Fonts.Heading, 34f, Palette.Ink, TextAlignmentOptions.Right);
            Ui.Place(_level.rectTransform, new Vector2(1f, 0.5f), new Vector2(-16f, 4f), new Vector2(130f, 44f));
            _level.richText = true;
            foreach (var t in new[] { _name, _level, _percent }) Shadowed(t);
            var pinned = Ui.Place(Ui.Rect("Pinned", Root), new Vector2(1f, 1f), new Vector2(-3f, -3f), new Vector2(14f, 14f));
            _pinMark = Ui.Image(pinned, Shapes.Pin, Palette.Accent, false);
            _pinMark.preserveAspect = true;
            pinned.gameObject.SetActive(false);

            _layout = Root.gameObject.AddComponent<LayoutElement>();
            _hover = Root.gameObject.AddComponent<CardHover>();
            _hover.Frame = frame;
            _hover.Click = click;
        }

        /// <summary>
        /// Placeholder look: no skill, dimmed, no pips, and clicks, hover and drags disabled
        /// through Interactive.
        /// </summary>
        internal void SetUnknown()
        {
            Skill = null;
            Name = null;
            _icon.gameObject.SetActive(false);
            _question.gameObject.SetActive(true);
            _name.text = "???";
            _name.color = Palette.Dim;
            _level.text = "";
            _boost.gameObject.SetActive(false);
            _percent.text = "";
            foreach (var pip in _pips) pip.gameObject.SetActive(false);
            _mastery.gameObject.SetActive(false);
            _group.alpha = 0.45f;
            _hover.Interactive = false;
        }

        internal void Set(Skills.Skill s, string name, int level, int bonus)
        {
            Skill = s;
            Name = name;
            _icon.gameObject.SetActive(true);
            _question.gameObject.SetActive(false);
            _name.color = Palette.Ink;
            foreach (var pip in _pips) pip.gameObject.SetActive(true);
            _hover.Interactive = true;
            _icon.sprite = s.m_info.m_icon;
            _name.text = name;
            var value = Mathf.Max(0, level + bonus);
            _level.text = "<size=45%><color=#A89F8C>" + Translations.Get(Translations.Key.SkillLevelShort) + "</color></size> " + value;
            _level.color = value > 0 ? Palette.Ink : Palette.Dim;
            // Progress toward the next level is full at level 100 or more, and otherwise comes
            // from GetLevelPercentage clamped to 0..1.
            var progress = level >= 100 ? 1f : Mathf.Clamp01(s.GetLevelPercentage());
            var baseStep = Mathf.Clamp(s.m_level, 0f, 100f) / 10f;
            // Pip steps in tens: with m_level 20 and bonus 15, baseStep is 2 and bonusStep is 3.5,
            // so pips 0 and 1 are fully on, pip 2 takes the full bonus colour and pip 3 is half
            // bonus.
            var bonusStep = Mathf.Clamp(s.m_level + Mathf.Max(0, bonus), 0f, 100f) / 10f;
            for (var pip = 0; pip < Pips; pip++)
            {
                var baseFill = Mathf.Clamp01(baseStep - pip);
                var extra = Mathf.Clamp01(bonusStep - pip) - baseFill;
                // A pip with any base fill is drawn only in the base colour, so bonus colour shows
                // only on pips beyond the base level.
                _pips[pip].color = baseFill > 0f ? Color.Lerp(PipOff, PipOn, baseFill) : Color.Lerp(PipOff, Palette.WithAlpha(Bonus, 0.9f), extra);
            }
            _percent.text = level >= 100 ? "" : Mathf.FloorToInt(progress * 100f) + "%";
            _mastery.anchorMax = new Vector2(progress, 1f);
            _mastery.offsetMax = new Vector2(0f, -2f);
            // The band is hidden when progress is nearly zero, so no sliver shows.
            _mastery.gameObject.SetActive(progress > 0.003f);
            _boost.gameObject.SetActive(false);
            // Cards with no base level and no bonus are dimmed.
            _group.alpha = level > 0 || bonus > 0 ? 1f : 0.55f;
        }
    }

    /// <summary>
    /// Routes pointer events for one card to its callbacks and paints the frame highlight.
    /// </summary>
    private sealed class CardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal Image Frame;
        internal System.Action Click;
        internal System.Action RightClick;
        internal System.Action<PointerEventData> BeginDrag;
        internal System.Action<PointerEventData> Drag;
        internal System.Action<PointerEventData> EndDrag;
        internal bool Interactive = true;
        private bool _hot;
        private bool _selected;
        internal bool Selected { set { _selected = value; Paint(); } }

        /// <summary>
        /// Hover highlight is only taken when the card is interactive.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { _hot = Interactive; Paint(); }
        public void OnPointerExit(PointerEventData e) { _hot = false; Paint(); }
        public void OnPointerClick(PointerEventData e)
        {
            if (!Interactive) return;
            if (e.button == PointerEventData.InputButton.Right) { RightClick?.Invoke(); return; }
            if (e.button == PointerEventData.InputButton.Left) Click?.Invoke();
        }

        /// <summary>
        /// Only left-button drags on interactive cards start; Drag and EndDrag check only the
        /// button, so a drag that has started always reaches its end.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { if (Interactive && e.button == PointerEventData.InputButton.Left) BeginDrag?.Invoke(e); }
        public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Drag?.Invoke(e); }
        public void OnEndDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) EndDrag?.Invoke(e); }

        // a disabled card drops its hover highlight
        private void OnDisable() { _hot = false; Paint(); }

        private void Paint()
        {
            if (Frame != null)
                Frame.color = Palette.WithAlpha(Palette.Accent, _selected ? 0.9f : _hot ? 0.5f : 0.22f);
        }
    }

    private static readonly Color Bonus = new(0.45f, 0.78f, 1f, 1f);
    private static Sprite _band;
    private static Sprite _boostBand;
    /// <summary>
    /// Gradient sprites are built lazily and cached; the UnityEngine.Object truth test also
    /// rebuilds a sprite that has been destroyed.
    /// </summary>
    private static Sprite BoostBand => _boostBand
        ? _boostBand
        : _boostBand = Sprites.Gradient(Palette.WithAlpha(Bonus, 0f), Palette.WithAlpha(Bonus, 0.16f));
    private static Sprite Band => _band
        ? _band
        : _band = Sprites.Gradient(Palette.WithAlpha(Palette.Accent, 0f),
            Palette.WithAlpha(Palette.Accent, 0.16f));
    /// <summary>
    /// Both pip colours share one tint and differ only in alpha, so lerping between them fades a
    /// pip in.
    /// </summary>
    private static readonly Color PipOn = new(0.93f, 0.89f, 0.8f, 0.9f);
    private static readonly Color PipOff = new(0.93f, 0.89f, 0.8f, 0.14f);
}
