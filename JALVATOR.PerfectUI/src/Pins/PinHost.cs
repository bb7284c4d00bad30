/*
 * Keeps one host object under the HUD root that shows pinned recipes, pinned skills and a pinned
 * trophy, and lets the player unpin them with a right-click. Ensure creates the host once the HUD
 * exists and Remove tears it down. Each LateUpdate loads the pins and rebuilds the reusable cards
 * when the player or Pinned.Version changes. Card contents refresh every 0.3 s of unscaled time,
 * or at once when chat focus or helm state changes. Placement and pointer checks run every frame.
 * Refresh fills _order, which Limit, Pointer and the column layout then read, so Refresh must run
 * before the Place methods.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Windows;

namespace JALVATOR.PerfectUI.Pins
{
    // Shows pinned recipes, skills and a trophy on the HUD. Recipes hang below the crafting panel while the
    // inventory is open, otherwise below the minimap or, without it, below the hotbar. Skills sit above
    // Hud.m_gpRoot, the trophy card below the stamina and eitr bars. Right-click on a card unpins it.
    internal sealed class PinHost : MonoBehaviour
    {
        /// <summary>
        /// The single live host. Ensure sets it, Remove and OnDestroy clear it, and the static
        /// accessors read through it.
        /// </summary>
        private static PinHost _instance;

        /// <summary>
        /// Stretched over the HUD root. It parents the skill column and the trophy card, and the
        /// recipe column except while that column is moved under the crafting panel.
        /// </summary>
        private RectTransform _root;
        private RectTransform _recipes;
        private RectTransform _skills;
        private TrophyCard _trophy;
        /// <summary>
        /// Cards are reused. Rebuild only ever adds to this list and clears spare cards instead of
        /// destroying them.
        /// </summary>
        private readonly List<RecipeCard> _recipeCards = new List<RecipeCard>();
        /// <summary>
        /// Grows to match _skillTypes and never shrinks. Refresh deactivates cards past the pinned
        /// count.
        /// </summary>
        private readonly List<Windows.SkillsScreen.Card> _skillCards = new List<Windows.SkillsScreen.Card>();
        /// <summary>
        /// Index i here belongs to _skillCards[i] in both Refresh and Pointer.
        /// </summary>
        private readonly List<Skills.SkillType> _skillTypes = new List<Skills.SkillType>();
        // Used cards in reverse pin order, as the column shows them.
        private readonly List<RecipeCard> _order = new List<RecipeCard>();

        /// <summary>
        /// Last Pinned.Version the cards were built from. LateUpdate compares it, together with the
        /// player, to decide whether to rebuild.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// Cached so that a change in chat focus forces an immediate refresh instead of waiting up
        /// to RefreshEvery.
        /// </summary>
        private bool _chatOpen;
        private bool _atHelm;
        /// <summary>
        /// Looked up lazily by name in HotbarCorner and cached after that.
        /// </summary>
        private HotkeyBar _hotbar;
        private Player _player;
        /// <summary>
        /// Unscaled time of the next Refresh. Setting it to 0 makes the next LateUpdate refresh at
        /// once.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// The rect the category tooltip is currently shown for, so it can be hidden when the
        /// pointer leaves it.
        /// </summary>
        private RectTransform _tipFor;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners. Every call overwrites it, so each value must
        /// be read out before the next call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private const string RootName = "JALVATOR_PerfectUI_Pins";
        private const float Gap = 8f;
        /// <summary>
        /// Default skill column scale, also used by PlaceSkills when the measured row is too narrow
        /// to scale from.
        /// </summary>
        private const float SkillScale = 0.72f;
        private const float RefreshEvery = 0.3f;
        private const float CardGap = 4f;
        // How far the column sits below the crafting panel.
        private const float WindowGap = 14f;
        /// <summary>
        /// Limit shows this many full cards plus one faded card, so the column under the crafting
        /// panel shows at most 3 cards.
        /// </summary>
        private const int FullInInventory = 2;
        /// <summary>
        /// On the HUD this gives at most 4 cards: 3 full and 1 faded.
        /// </summary>
        private const int FullOnHud = 3;
        /// <summary>
        /// Prefix of the quick slot objects that PlaceSkills treats as sharing the row; a digit
        /// must follow it.
        /// </summary>
        private const string QuickSlotName = "JALVATOR_QuickSlot";
        private const float SkillGap = 3f;

        // True while the recipe column hangs under the crafting panel (read by the cards' tooltips).
        internal static bool InInventory { get; private set; }

        /// <summary>
        /// Null while no host exists.
        /// </summary>
        internal static RectTransform Root
        {
            get { return _instance != null ? _instance._root : null; }
        }

        /// <summary>
        /// Safe to call repeatedly. It returns early while a host exists, or while the HUD or its
        /// root object is missing, so callers can keep calling it until it succeeds.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null) return;

            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null) return;

            // A root left over from an earlier host goes first.
            Transform old = hud.m_rootObject.transform.Find(RootName);
            // DestroyImmediate removes the stale root at once, so two roots with the same name
            // never exist together.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            RectTransform root = Ui.Stretch(Ui.Rect(RootName, hud.m_rootObject.transform), 0f, 0f, 0f, 0f);
            // Moved to the first sibling under the HUD root, so the pins draw beneath the HUD's
            // other children.
            root.SetAsFirstSibling();

            _instance = root.gameObject.AddComponent<PinHost>();
            _instance._root = root;
            _instance._recipes = Ui.Rect("Recipes", root);
            // Top-left anchoring is only the starting point; PlaceRecipes sets the pivot again
            // each frame.
            _instance._recipes.pivot = _instance._recipes.anchorMin = _instance._recipes.anchorMax =
                new Vector2(0f, 1f);

            _instance._skills = Ui.Rect("Skills", root);
            // The skill column is anchored bottom-left and starts at SkillScale; PlaceSkills
            // rescales it each frame.
            _instance._skills.pivot = _instance._skills.anchorMin = _instance._skills.anchorMax = Vector2.zero;
            _instance._skills.localScale = new Vector3(SkillScale, SkillScale, 1f);

            _instance._trophy = new TrophyCard(root);
        }

        internal static void Remove()
        {
            // Nothing to do when no host exists.
            if (_instance == null) return;
            // The recipe column may have moved under the crafting panel.
            if (_instance._recipes != null) UnityEngine.Object.Destroy(_instance._recipes.gameObject);
            // Destroy is deferred to the end of the frame. _instance is cleared right away so
            // Ensure can build a new host, and OnDestroy then sees it is no longer the instance
            // and skips its cleanup.
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>
        /// Covers a host destroyed without Remove, for example together with the HUD. Only the live
        /// instance clears the static field, and the recipe column is destroyed separately only
        /// when it is parented outside this root.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
                if (_recipes != null && _recipes.parent != transform) UnityEngine.Object.Destroy(_recipes.gameObject);
            }
        }

        /// <summary>
        /// Runs after every Update of the frame. Any exception stops the host for good, because the
        /// component disables itself.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // With no local player, both columns and the trophy are hidden and nothing
                    // else runs.
                    Show(false, false);
                    _trophy?.Hide();
                    return;
                }

                // Called every frame before the version check below.
                Pinned.Load(player);

                // A new player or a changed pin set rebuilds the cards and forces a refresh on
                // this same frame.
                if (player != _player || _version != Pinned.Version)
                {
                    _player = player;
                    _version = Pinned.Version;
                    Rebuild();
                    _nextRefresh = 0f;
                }

                // Chat focus only matters to Show, which hides the recipe column while typing.
                bool chat = Chat.instance != null && Chat.instance.m_input != null
                            && Chat.instance.m_input.isFocused;
                if (chat != _chatOpen)
                {
                    _chatOpen = chat;
                    _nextRefresh = 0f;
                }

                // The helm check runs only when the PinsHideAtHelm option is on. While steering a
                // ship, recipes, skills and the trophy are all hidden.
                bool helm = ModConfig.PinsHideAtHelm.Value && player.GetControlledShip() != null;
                if (helm != _atHelm)
                {
                    _atHelm = helm;
                    _nextRefresh = 0f;
                }

                // Content is throttled, but placement below runs every frame so the pins follow
                // HUD elements as they move.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + RefreshEvery;
                    Refresh(player);

                    if (ModConfig.PinTrophy.Value && !_atHelm) _trophy.Refresh(player);
                    else _trophy.Hide();
                }

                // Placement follows Refresh so that Limit and Pointer read the _order list built
                // this frame.
                PlaceRecipes();
                PlaceSkills();
                PlaceTrophy();
                Pointer();
            }
            catch (Exception ex)
            {
                // The error is logged once and the component disables itself, so LateUpdate stops
                // until something enables it again.
                PerfectUIPlugin.Log.LogError("Pins failed: " + ex);
                enabled = false;
            }
        }

        /// <summary>
        /// The arguments say whether Refresh found anything to show. Chat hides only the recipes,
        /// while the helm hides both columns. SetActive is called only on a change.
        /// </summary>
        private void Show(bool recipes, bool skills)
        {
            recipes = recipes && !_chatOpen && !_atHelm;
            skills = skills && !_atHelm;

            if (_recipes != null && _recipes.gameObject.activeSelf != recipes) _recipes.gameObject.SetActive(recipes);
            if (_skills != null && _skills.gameObject.activeSelf != skills) _skills.gameObject.SetActive(skills);
        }

        /// <summary>
        /// Fills cards in pin order and skips pins that can't be resolved, so a card's index need
        /// not match its pin's index. For example, with three pins where the middle one is
        /// unresolved, cards 0 and 1 are used and card 2 is cleared.
        /// </summary>
        private void Rebuild()
        {
            int n = 0;
            foreach (Pinned.RecipePin pin in Pinned.RecipePins)
            {
                // Piece pins resolve by prefab name through ZNetScene, and recipe pins by recipe
                // name through ObjectDB.
                Recipe recipe = pin.IsPiece ? null : Find(pin.Recipe);
                Piece piece = pin.IsPiece ? FindPiece(pin.Piece) : null;
                // A recipe without an item is skipped like an unresolved pin.
                if ((recipe == null || recipe.m_item == null) && piece == null) continue;

                while (_recipeCards.Count <= n) _recipeCards.Add(RecipeCard.Create(_recipes));
                if (piece != null) _recipeCards[n].Set(pin, piece);
                else _recipeCards[n].Set(pin, recipe);
                n++;
            }
            // Cards left over from a longer pin list are hidden and marked unused.
            for (int i = n; i < _recipeCards.Count; i++) _recipeCards[i].Clear();

            _skillTypes.Clear();
            // The skill card contents are set by Refresh; this only makes sure enough cards exist.
            _skillTypes.AddRange(Pinned.SkillPins);
            while (_skillCards.Count < _skillTypes.Count) _skillCards.Add(new Windows.SkillsScreen.Card(_skills, null));
        }

        // Set by Pointer while the pointer is over a pinned recipe card.
        internal static bool OverCard { get; private set; }

        // Right-click a pinned skill to unpin it; a pinned trophy is a card too.
        private void Pointer()
        {
            // Each branch below only records what is under the pointer. The tooltip and the
            // right-click are then handled the same way for every kind of card.
            RectTransform hit = null;
            string title = null;
            Action unpin = null;

            // Skills and the trophy are hit-tested only while the inventory is open and the
            // RightClickUnpin option is on.
            if (InventoryGui.IsVisible() && ModConfig.RightClickUnpin.Value)
            {
                Canvas canvas = _root.GetComponentInParent<Canvas>();
                // RectangleContainsScreenPoint takes a null camera for screen-space overlay
                // canvases and the canvas camera otherwise.
                Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera : null;
                Vector2 point = ZInput.pointerPosition;

                for (int i = 0; i < _skillCards.Count && hit == null; i++)
                {
                    Windows.SkillsScreen.Card c = _skillCards[i];
                    // Cards past the pinned count and inactive cards can't be hit.
                    if (i >= _skillTypes.Count || !c.Root.gameObject.activeInHierarchy) continue;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(c.Root, point, cam)) continue;

                    Skills.SkillType type = _skillTypes[i];
                    hit = c.Root;
                    // The title falls back to an empty string when the player has no data for the
                    // skill.
                    title = Player.m_localPlayer.GetSkills().m_skillData.TryGetValue(type, out Skills.Skill s)
                        ? Windows.SkillsScreen.Name(s) : "";
                    // type is a local of this iteration, so the lambda unpins this card's skill.
                    unpin = () => Pinned.Toggle(type);
                }

                // The trophy card is not appended to _skillCards, so hit-test it separately.
                if (hit == null && _trophy.Rect.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(_trophy.Rect, point, cam))
                {
                    hit = _trophy.Rect;
                    title = _trophy.Name;
                    // Pinned.Trophy is read again at click time and ignored if it has become null.
                    unpin = () => { if (Pinned.Trophy != null) Pinned.ToggleTrophy(Pinned.Trophy); };
                }
            }

            // Outside the inventory the recipe cards can be unpinned while the build menu is open.
            bool craftingSurface = !InventoryGui.IsVisible() && Hud.IsPieceSelectionVisible()
                                   && ModConfig.RightClickUnpin.Value && _recipes.gameObject.activeInHierarchy;
            // Reset every frame; only the recipe branch below sets it to true.
            OverCard = false;

            // This recipe hit test runs only outside the inventory and only while the build menu
            // shows.
            if (craftingSurface)
            {
                Canvas canvas = _root.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera : null;
                Vector2 point = ZInput.pointerPosition;

                // First card under the pointer in column order.
                foreach (RecipeCard card in _order)
                {
                    if (!card.gameObject.activeInHierarchy ||
                        !RectTransformUtility.RectangleContainsScreenPoint(card.Rect, point, cam)) continue;

                    // The pin is copied to a local, so the lambda keeps this pin even if the card
                    // is later refilled.
                    Pinned.RecipePin pin = card.Pin;
                    hit = card.Rect;
                    title = card.Title;
                    unpin = () => Pinned.Unpin(pin);
                    OverCard = true;
                    break;
                }
            }

            // The tooltip is touched only when the hovered rect changes, not on every frame.
            if (hit != _tipFor)
            {
                if (_tipFor != null) CategoryTip.Hide(_tipFor);
                _tipFor = hit;
                if (hit != null)
                {
                    // Recipe cards and skill or trophy cards pass different options to
                    // CategoryTip.Show; only the recipe variant also passes _root.
                    if (OverCard)
                        CategoryTip.Show(InventoryGui.instance, hit, title,
                            Translations.Get(Translations.Key.RightClickUnpin), false, false, false, _root);
                    else
                        CategoryTip.Show(InventoryGui.instance, hit, title,
                            Translations.Get(Translations.Key.RightClickUnpin), true, false, true, null);
                }
            }

            // Mouse button 1 is the right button. The tooltip is hidden and _tipFor cleared before
            // unpinning, so the next frame starts with no tooltip.
            if (hit != null && ZInput.GetMouseButtonDown(1))
            {
                CategoryTip.Hide(hit);
                _tipFor = null;
                unpin();
            }
        }

        /// <summary>
        /// Linear scan of ObjectDB.m_recipes that returns the first recipe whose name matches, or
        /// null without an ObjectDB.
        /// </summary>
        private static Recipe Find(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                if (r != null && r.name == name) return r;
            return null;
        }

        /// <summary>
        /// Null when there is no ZNetScene, no prefab of that name, or no Piece on the prefab.
        /// </summary>
        private static Piece FindPiece(string prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return go != null ? go.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// Walks the cards backwards, so the last-filled card comes first. For example, used cards
        /// A, B and C give _order C, B, A. Skill cards stack upward from the column's bottom-left,
        /// 78 units apart (70 high plus an 8 gap), so three skills sit at y 0, 78 and 156.
        /// </summary>
        private void Refresh(Player player)
        {
            _order.Clear();
            for (int i = _recipeCards.Count - 1; i >= 0; i--)
                if (_recipeCards[i].Used) _order.Add(_recipeCards[i]);
            foreach (RecipeCard card in _order) card.Refresh(player);

            // When recipe pins are turned off the count becomes 0, and Show then hides the recipe
            // column.
            int recipes = ModConfig.PinRecipes.Value ? _order.Count : 0;

            Skills skills = player.GetSkills();
            float y = 0f;
            int shown = 0;
            for (int i = 0; i < _skillCards.Count; i++)
            {
                Windows.SkillsScreen.Card card = _skillCards[i];
                // A card is used only with skills enabled, a pinned type at its index, and skill
                // data that includes its info.
                bool used = ModConfig.PinSkills.Value && i < _skillTypes.Count &&
                            skills.m_skillData.TryGetValue(_skillTypes[i], out Skills.Skill s) && s != null && s.m_info != null;
                card.Root.gameObject.SetActive(used);
                if (!used) continue;

                // s is assigned again because the compiler can't tell from the used flag that the
                // TryGetValue above succeeded.
                s = skills.m_skillData[_skillTypes[i]];
                int level = Mathf.FloorToInt(s.m_level);
                // The value passed as the card's percent is what SkillsScreen.Level returns minus
                // the floored level.
                int percent = Windows.SkillsScreen.Level(skills, s.m_info.m_skill) - level;
                card.Set(s, Windows.SkillsScreen.Name(s), level, percent);
                card.Root.pivot = card.Root.anchorMin = card.Root.anchorMax = Vector2.zero;
                card.Root.sizeDelta = new Vector2(370f, 70f);
                card.Root.anchoredPosition = new Vector2(0f, y);
                y += 78f;
                shown++;
            }

            // The column's active state decides whether PlaceRecipes and PlaceSkills run at all.
            Show(recipes > 0, shown > 0);
        }

        // Under the crafting panel the column hangs from the panel's bottom-right corner. On the HUD it hangs
        // below the minimap, right-aligned with it and as wide as it; without the map it hangs below the
        // hotbar from its left edge.
        private void PlaceRecipes()
        {
            // Skipped while Show keeps the column hidden.
            if (!_recipes.gameObject.activeSelf) return;

            InventoryGui gui = InventoryGui.instance;
            // Under-panel mode needs both the inventory and the crafting panel to be active in the
            // hierarchy.
            bool inventory = gui != null && InventoryGui.IsVisible() && gui.m_crafting != null &&
                             gui.m_crafting.gameObject.activeInHierarchy;

            Transform parent = inventory ? gui.m_crafting.parent : _root;
            if (_recipes.parent != parent)
            {
                // Reparented without keeping the world position. Scale is reset because Fit may
                // have shrunk it, and the layer is copied so the column renders with its new
                // parent.
                _recipes.SetParent(parent, false);
                _recipes.localScale = Vector3.one;
                _recipes.gameObject.layer = parent.gameObject.layer;
            }

            // Set on both paths before any return, so the cards' tooltips see the current mode.
            InInventory = inventory;

            if (inventory)
            {
                // Width 0 keeps every card at its minimum width under the panel.
                Widths(0f);
                Limit(FullInInventory);
                // Last sibling, so the column draws over the panel's other siblings.
                _recipes.SetAsLastSibling();

                // Placed after the cards are laid out, so the column's size is final. The panel's own rect
                // gives its bottom-right corner.
                Rect panel = gui.m_crafting.rect;
                _recipes.pivot = new Vector2(1f, 1f);
                // The panel's local bottom-right point, lowered by WindowGap, is converted to
                // world space.
                _recipes.position = gui.m_crafting.TransformPoint(new Vector3(panel.xMax, panel.yMin - WindowGap, 0f));
                // Right-aligned against the panel.
                AlignCards(1f);
                Fit();
                return;
            }

            // Below the minimap while it is shown, otherwise below the hotbar.
            Vector3 corner;
            float width;
            // The minimap takes priority. If neither the map nor the hotbar can be found, the
            // column keeps its last position.
            bool map = MapCorner(out corner, out width);
            if (!map && !HotbarCorner(out corner)) return;

            // Under the map the cards take its width.
            Widths(map ? width / Mathf.Max(0.0001f, _root.lossyScale.x) : 0f);
            Limit(FullOnHud);
            // Right pivot under the map and left pivot under the hotbar; AlignCards matches the
            // cards to it.
            _recipes.pivot = new Vector2(map ? 1f : 0f, 1f);
            _recipes.position = corner;
            AlignCards(map ? 1f : 0f);
            Fit();
        }

        // Bottom-right corner of the small map, or of RoomPanel.Shown when there is one; false without the map.
        private static bool MapCorner(out Vector3 corner, out float width)
        {
            // Both out values stay zero when the method returns false.
            corner = Vector3.zero;
            width = 0f;

            Minimap map = Minimap.instance;
            if (map == null || map.m_smallRoot == null) return false;

            RectTransform smallRoot = (RectTransform)map.m_smallRoot.transform;

            smallRoot.GetWorldCorners(Corners);
            // The width comes from the small map itself, measured before Corners is reused, even
            // when the column hangs from RoomPanel.Shown.
            width = Corners[3].x - Corners[0].x;

            RectTransform hangFrom = RoomPanel.Shown ?? smallRoot;
            hangFrom.GetWorldCorners(Corners);
            // Corners[3] is the bottom-right corner in Unity's order. It is lowered by 8 units in
            // the small map's own scale.
            corner = Corners[3] - smallRoot.TransformVector(new Vector3(0f, 8f, 0f));
            return true;
        }

        /// <summary>
        /// Only used cards are laid out, and Layout ignores widths within 0.5 of its current one.
        /// </summary>
        private void Widths(float width)
        {
            foreach (RecipeCard card in _recipeCards)
                if (card.Used) card.Layout(width);
        }

        // Shrinks the column when it would run past the bottom of the screen; never below half size and
        // never above 1.
        private void Fit()
        {
            // The root's bottom edge, raised by Gap, is the lowest point the column may reach.
            _root.GetWorldCorners(Corners);

            float room = Corners[0].y + _root.TransformVector(new Vector3(0f, Gap, 0f)).y;
            float parentScale = _recipes.parent != null ? _recipes.parent.lossyScale.y : 1f;

            // The height is measured at full size, using the parent's scale but not the column's
            // own, so an earlier shrink doesn't feed back into the next one.
            float height = _recipes.sizeDelta.y * parentScale;
            float available = _recipes.position.y - room;
            // Example: a height of 400 with 300 available gives a scale of 0.75, while 100
            // available would give 0.25, which is clamped to 0.5. When everything fits, the scale
            // is 1.
            float scale = height > 0f && available < height ? Mathf.Clamp(available / height, 0.5f, 1f) : 1f;

            // The scale is rewritten only when it changes noticeably, not on every frame.
            if (Mathf.Abs(_recipes.localScale.x - scale) > 0.001f)
                _recipes.localScale = new Vector3(scale, scale, 1f);
        }

        // Shows `full` cards and one faded card below them; the rest are hidden. Sizes the column to match.
        private void Limit(int full)
        {
            // height is the running top of the next card, and last is the faded card's height (0
            // if no card is faded).
            float height = 0f, width = 0f, last = 0f;
            for (int i = 0; i < _order.Count; i++)
            {
                RecipeCard card = _order[i];

                // Indices 0 through full are shown, which is full + 1 cards. All cards are hidden
                // when recipe pins are off.
                bool shown = i <= full && ModConfig.PinRecipes.Value;
                if (card.gameObject.activeSelf != shown) card.gameObject.SetActive(shown);
                if (!shown) continue;

                width = Mathf.Max(width, card.Rect.sizeDelta.x);

                // Cards stack downward from the column's top edge.
                float wanted = -height;
                // The position is written only when it differs, so layout isn't dirtied on every
                // frame.
                if (Mathf.Abs(card.Rect.anchoredPosition.y - wanted) > 0.01f)
                    card.Rect.anchoredPosition = new Vector2(card.Rect.anchoredPosition.x, wanted);
                card.SetFade(i == full);

                // Full cards add their height plus CardGap; the faded card adds only its height.
                if (i < full) height += card.Rect.sizeDelta.y + CardGap;
                else last = card.Rect.sizeDelta.y;
            }
            // Example with full 2 and card heights 63, 63 and 85: the cards sit at 0, -67 and
            // -134, and the column is 134 + 85 = 219 high. With only two cards of 63, the trailing
            // gap is dropped and the column is 130 high.
            height = last > 0f ? height + last : Mathf.Max(0f, height - CardGap);

            _recipes.sizeDelta = new Vector2(width, height);
        }

        // Matches the card pivots to the column's, so every card's edge on that side lines up with it.
        private void AlignCards(float side)
        {
            // Every card is aligned, not only the used ones, so a card is already aligned when it
            // is reused.
            foreach (RecipeCard card in _recipeCards)
            {
                RectTransform rect = card.Rect;
                // Cards already on that side are skipped.
                if (rect.pivot.x == side) continue;

                // Anchors move with the pivot, so x 0 puts the card's edge on the column's edge,
                // while the y set by Limit is kept.
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(side, 1f);
                rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
            }
        }

        // Fallback when the map isn't showing: the bottom-left corner of the hotbar's active slots.
        private bool HotbarCorner(out Vector3 corner)
        {
            // corner stays zero when no bar is found.
            corner = Vector3.zero;

            if (_hotbar == null)
            {
                // Inactive children are included in the search, so the bar can be found while
                // hidden. The result is cached in _hotbar.
                foreach (HotkeyBar bar in Hud.instance.m_rootObject.GetComponentsInChildren<HotkeyBar>(true))
                {
                    if (bar.name == "HotKeyBar") { _hotbar = bar; break; }
                }
                if (_hotbar == null) return false;
            }

            // Starting at MaxValue lets the first active slot set both minimums.
            float left = float.MaxValue;
            float bottom = float.MaxValue;
            RectTransform reference = null;
            foreach (HotkeyBar.ElementData e in _hotbar.m_elements)
            {
                if (e == null || e.m_go == null || !e.m_go.activeInHierarchy) continue;
                RectTransform rect = (RectTransform)e.m_go.transform;
                rect.GetWorldCorners(Corners);
                left = Mathf.Min(left, Corners[0].x);
                bottom = Mathf.Min(bottom, Corners[0].y);
                // The first active slot is used as the scale for the gap below.
                reference = reference ?? rect;
            }

            // No active slot: use the whole bar.
            if (reference == null)
            {
                RectTransform rect = (RectTransform)_hotbar.transform;
                rect.GetWorldCorners(Corners);
                left = Corners[0].x;
                bottom = Corners[0].y;
                reference = rect;
            }

            // The corner is moved Gap units down in the reference rect's scale.
            corner = new Vector3(left, bottom, 0f) - reference.TransformVector(new Vector3(0f, Gap, 0f));
            return true;
        }

        // Above Hud.m_gpRoot (or its action text), from the left edge of its visible background. The column
        // scales to span the quick slots that share the strip's row.
        private void PlaceSkills()
        {
            // Placed only while the skill column is shown and Hud.m_gpRoot exists.
            Hud hud = Hud.instance;
            if (!_skills.gameObject.activeSelf || hud == null || hud.m_gpRoot == null) return;

            RectTransform gp = hud.m_gpRoot;
            gp.GetWorldCorners(Corners);
            // Corners[1] is the top-left corner. The column sits above the strip or above its
            // label's text, whichever is higher.
            float top = Corners[1].y;
            TMP_Text label = hud.m_gpName;
            if (label != null && label.isActiveAndEnabled && !string.IsNullOrEmpty(label.text))
                top = Mathf.Max(top, label.rectTransform.TransformPoint(new Vector3(0f, label.textBounds.max.y, 0f)).y);

            gp.GetWorldCorners(Corners);
            float rowBottom = Corners[0].y;
            float rowTop = Corners[1].y;
            float right;
            // left is fixed by the strip's visible background; right is widened below by quick
            // slots on the same row.
            float left = Visible(gp, out right);

            foreach (Transform child in gp.parent)
            {
                string slotName = child.name;
                // A slot's name must be longer than the prefix, start with it, and have a digit
                // right after it, for example QuickSlotName followed by 1.
                if (!child.gameObject.activeInHierarchy || slotName.Length <= QuickSlotName.Length ||
                    !slotName.StartsWith(QuickSlotName) || !char.IsDigit(slotName[QuickSlotName.Length])) continue;

                ((RectTransform)child).GetWorldCorners(Corners);
                float middle = (Corners[0].y + Corners[1].y) / 2f;
                // A slot counts as part of the row only if its vertical middle lies within the
                // strip's bottom and top.
                if (middle < rowBottom || middle > rowTop) continue;

                float slotRight;
                Visible((RectTransform)child, out slotRight);
                right = Mathf.Max(right, slotRight);
            }

            // One 370-unit card width, converted from root units to world units.
            float cardWidth = _root.TransformVector(new Vector3(370f, 0f, 0f)).x;
            // Example: a row 444 world units wide with a card width of 370 gives a scale of 1.2. A
            // row of 150, less than half a card, falls back to SkillScale.
            float scale = cardWidth > 0f && right - left > cardWidth * 0.5f
                ? Mathf.Clamp((right - left) / cardWidth, 0.5f, 1.2f) : SkillScale;
            _skills.localScale = new Vector3(scale, scale, 1f);

            Vector3 at = new Vector3(left, top, 0f) + gp.TransformVector(new Vector3(0f, SkillGap, 0f)) +
                         _root.TransformVector(new Vector3(ModConfig.SkillOffsetX.Value, ModConfig.SkillOffsetY.Value, 0f));
            // The size of a single card at the column's current scale is what OnScreen keeps
            // inside the root.
            Vector3 size = _skills.TransformVector(new Vector3(370f, 70f, 0f));
            _skills.position = OnScreen(at, size, 0f, 0f);
        }

        // Keeps a rect of the given world size and pivot inside the root.
        private Vector3 OnScreen(Vector3 at, Vector3 size, float px, float py)
        {
            _root.GetWorldCorners(Corners);
            float minX = Corners[0].x + size.x * px;
            float maxX = Corners[2].x - size.x * (1f - px);
            float minY = Corners[0].y + size.y * py;
            float maxY = Corners[2].y - size.y * (1f - py);

            // An axis is left unclamped when the rect is larger than the root along it.
            if (minX <= maxX) at.x = Mathf.Clamp(at.x, minX, maxX);
            if (minY <= maxY) at.y = Mathf.Clamp(at.y, minY, maxY);
            return at;
        }

        // Left and right world edges of a slot's "Bkg" child, or of the slot itself.
        private static float Visible(RectTransform slot, out float right)
        {
            // Falls back to the slot itself when it has no Bkg child that is a RectTransform.
            RectTransform shown = slot.Find("Bkg") as RectTransform ?? slot;
            shown.GetWorldCorners(Corners);
            right = Corners[2].x;
            return Corners[0].x;
        }

        // Centred below the stamina bar, and below the eitr bar when that sits lower.
        private void PlaceTrophy()
        {
            // Placed only while the trophy card is shown.
            if (!_trophy.Rect.gameObject.activeSelf || Hud.instance == null) return;

            RectTransform stamina = Hud.instance.m_staminaBar2Root;
            RectTransform eitr = Hud.instance.m_eitrBarRoot;
            if (stamina == null) return;

            stamina.GetWorldCorners(Corners);
            float x = (Corners[0].x + Corners[2].x) / 2f;
            // Corners[0] is the bottom-left corner. The lower of the stamina and eitr bottoms is
            // used.
            float y = Corners[0].y;
            if (eitr != null)
            {
                eitr.GetWorldCorners(Corners);
                y = Mathf.Min(y, Corners[0].y);
            }

            Vector3 at = new Vector3(x, y, 0f) - stamina.TransformVector(new Vector3(0f, Gap, 0f)) +
                         _root.TransformVector(new Vector3(ModConfig.TrophyOffsetX.Value, ModConfig.TrophyOffsetY.Value, 0f));
            // The clamp treats the card as a 250 by 60 rect with a top-centre pivot.
            Vector3 size = _trophy.Rect.TransformVector(new Vector3(250f, 60f, 0f));
            _trophy.Rect.position = OnScreen(at, size, 0.5f, 1f);
        }

        /// <summary>
        /// A small card with an icon, a name and an odds line. It is built hidden, and Refresh
        /// shows it only when the pinned trophy's item prefab resolves.
        /// </summary>
        internal sealed class TrophyCard
        {
            internal const float Width = 250f;
            internal const float Height = 52f;

            internal readonly RectTransform Rect;
            private readonly Image _icon;
            private readonly TMP_Text _question;
            private readonly TMP_Text _name;
            private readonly TMP_Text _odds;

            /// <summary>
            /// Returns whatever text the last Refresh set, which is an empty string before any
            /// refresh.
            /// </summary>
            internal string Name
            {
                get { return _name.text; }
            }

            internal TrophyCard(RectTransform parent)
            {
                Rect = Ui.Rect("Trophy", parent);
                // Anchored bottom-centre of the root, with a top-centre pivot that PlaceTrophy
                // positions by.
                Rect.anchorMin = Rect.anchorMax = new Vector2(0.5f, 0f);
                Rect.pivot = new Vector2(0.5f, 1f);
                Rect.sizeDelta = new Vector2(Width, Height);
                Widgets.RoundedImage(Rect, Palette.WithAlpha(Palette.Surface, 0.78f), 6f, false);

                RectTransform frame = Ui.Stretch(Ui.Rect("Frame", Rect), 0f, 0f, 0f, 0f);
                Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.25f), false, null,
                    Sprites.Pixel, Palette.Clear);

                RectTransform gem = Gems.Gem(Rect, "Gem", new Vector2(26f, 26f), 44f, 0.85f, false);
                _icon = Ui.Image(Ui.Place(Ui.Rect("Icon", gem), new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(30f, 30f)), null, Color.white, false);
                _icon.preserveAspect = true;

                _question = Ui.Label("Unknown", gem, "?", Fonts.Heading, 22f, Palette.Dim,
                    TextAlignmentOptions.Center, 0f);
                Ui.Stretch(_question.rectTransform, 0f, 0f, 0f, 0f);

                _name = Ui.Label("Name", Rect, "", Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Left, 0f);
                _name.rectTransform.anchorMin = new Vector2(0f, 1f);
                _name.rectTransform.anchorMax = new Vector2(1f, 1f);
                _name.rectTransform.pivot = new Vector2(0f, 1f);
                // The name and odds lines both start 54 units from the left, clear of the gem.
                _name.rectTransform.offsetMin = new Vector2(54f, -26f);
                _name.rectTransform.offsetMax = new Vector2(-8f, -5f);
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 11f;
                _name.fontSizeMax = 15f;

                _odds = Ui.Label("Odds", Rect, "", Fonts.Heading, 14f, Palette.Accent, TextAlignmentOptions.Left, 0f);
                _odds.rectTransform.anchorMin = new Vector2(0f, 0f);
                _odds.rectTransform.anchorMax = new Vector2(1f, 0f);
                _odds.rectTransform.pivot = new Vector2(0f, 0f);
                _odds.rectTransform.offsetMin = new Vector2(54f, 5f);
                _odds.rectTransform.offsetMax = new Vector2(-8f, 25f);
                _odds.enableAutoSizing = true;
                _odds.fontSizeMin = 10f;
                _odds.fontSizeMax = 14f;

                // A shadow material replaces the font material only when Fonts.Shadow returns one.
                foreach (TMP_Text text in new[] { _name, _odds, _question })
                {
                    Material shadow = Fonts.Shadow(text.font);
                    if (shadow != null) text.fontSharedMaterial = shadow;
                }

                Hide();
            }

            /// <summary>
            /// SetActive is called only when the card is currently active.
            /// </summary>
            internal void Hide()
            {
                if (Rect.gameObject.activeSelf) Rect.gameObject.SetActive(false);
            }

            internal void Refresh(Player player)
            {
                // Pinned.Trophy is used as an item prefab name in ObjectDB.
                GameObject prefab = Pinned.Trophy != null && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(Pinned.Trophy) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Without a prefab, an ItemDrop or shared item data, the card stays hidden.
                if (drop?.m_itemData?.m_shared == null)
                {
                    Hide();
                    return;
                }

                _icon.gameObject.SetActive(true);
                _question.gameObject.SetActive(false);
                _icon.sprite = drop.m_itemData.GetIcon();
                _name.text = TrophyHuntScreen.ShortName(drop.m_itemData.m_shared);

                float chance;
                int left;
                TrophyOdds.Get(prefab.name, out chance, out left);
                // Chance 0 or below gives empty text. Otherwise the text depends on left: above 0
                // shows the remaining count in place of {0}, below 0 shows the not-counted text,
                // and exactly 0 shows the chance as a percent.
                _odds.text = chance <= 0f ? ""
                    : left > 0 ? Translations.Get(Translations.Key.TrophyLeft).Replace("{0}", left.ToString())
                    : left < 0 ? Translations.Get(Translations.Key.TrophyNotCounted)
                    : Translations.Get(Translations.Key.TrophyChance).Replace("{0}", TrophyOdds.Percent(chance));

                if (!Rect.gameObject.activeSelf) Rect.gameObject.SetActive(true);
            }
        }

        // Fades a graphic's vertices out towards its bottom edge.
        internal sealed class FadeDown : BaseMeshEffect
        {
            internal const float Top = 0.9f;

            internal static float At(float t)
            {
                return Top * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
            }

            public override void ModifyMesh(VertexHelper vh)
            {
                // Does nothing while the effect is disabled, which is how SetFade turns the fade
                // off.
                if (!IsActive()) return;

                Rect rect = ((RectTransform)transform).rect;
                UIVertex vertex = default(UIVertex);
                for (int i = 0; i < vh.currentVertCount; i++)
                {
                    vh.PopulateUIVertex(ref vertex, i);
                    // t runs from 0 at the rect's bottom to 1 at its top, and a zero-height rect
                    // counts as top. For example, alpha 200 at t 1 becomes 180.
                    float t = rect.height > 0f ? (vertex.position.y - rect.yMin) / rect.height : 1f;
                    Color32 color = vertex.color;
                    color.a = (byte)Mathf.RoundToInt(color.a * At(t));
                    vertex.color = color;
                    vh.SetUIVertex(vertex, i);
                }
            }
        }

        /// <summary>
        /// One pinned recipe or piece, with a header row and one row per required resource. Create
        /// builds it, Set fills it, Layout sizes it, Refresh updates counts, and Clear frees it for
        /// reuse.
        /// </summary>
        internal sealed class RecipeCard : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            private const float HeadH = 34f;
            private const float RowH = 22f;
            private const float Foot = 7f;
            private const float Inset = 14f;
            private const float MinWidth = 280f;

            private static readonly Color Enough = new Color(0.62f, 0.86f, 0.45f, 1f);
            private static readonly Color Missing = new Color(1f, 0.45f, 0.38f, 1f);

            /// <summary>
            /// Used is set by Set and cleared by Clear. Widths, Refresh and AlignCards' callers
            /// rely on it to skip spare cards.
            /// </summary>
            internal RectTransform Rect;
            internal bool Used;

            private Image _icon;
            private TMP_Text _name;
            private TMP_Text _count;
            private Pinned.RecipePin _pin;
            private FadeDown _plateFade;
            private FadeDown _frameFade;
            private bool _faded;
            private Recipe _recipe;
            private Piece _piece;
            /// <summary>
            /// -1 never matches a real width, so the first Layout always runs.
            /// </summary>
            private float _width = -1f;

            /// <summary>
            /// These parallel row lists only grow. Rows past _reqs.Count are hidden.
            /// </summary>
            private readonly List<Image> _resIcons = new List<Image>();
            private readonly List<TMP_Text> _resNames = new List<TMP_Text>();
            private readonly List<TMP_Text> _resAmounts = new List<TMP_Text>();
            /// <summary>
            /// Only requirements with an item, not marked as upgrade resources, and with an amount
            /// above 0 at the pin's quality get a row.
            /// </summary>
            private readonly List<Piece.Requirement> _reqs = new List<Piece.Requirement>();

            internal Pinned.RecipePin Pin
            {
                get { return _pin; }
            }

            /// <summary>
            /// Empty when the card holds neither a recipe nor a piece.
            /// </summary>
            internal string Title
            {
                get
                {
                    return Localization.instance.Localize(_recipe != null ? _recipe.m_item.m_itemData.m_shared.m_name
                        : _piece != null ? _piece.m_name : "");
                }
            }

            internal static RecipeCard Create(RectTransform parent)
            {
                RectTransform rect = Ui.Rect("Recipe", parent);
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                // 41 is HeadH plus Foot, the height of a card with no resource rows.
                rect.sizeDelta = new Vector2(MinWidth, 41f);

                Image plate = Widgets.RoundedImage(rect, Palette.WithAlpha(Palette.Surface, 0.78f), 6f, true);
                RectTransform frame = Ui.Stretch(Ui.Rect("Frame", rect), 0f, 0f, 0f, 0f);
                Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.25f), false, null,
                    Sprites.Pixel, Palette.Clear);

                // The component sits on the card's own object, so pointer events on the card reach
                // it.
                RecipeCard card = rect.gameObject.AddComponent<RecipeCard>();
                card.Rect = rect;
                card._plateFade = plate.gameObject.AddComponent<FadeDown>();
                card._frameFade = frame.gameObject.AddComponent<FadeDown>();
                // The fade effects stay off until SetFade turns them on.
                card._plateFade.enabled = card._frameFade.enabled = false;

                RectTransform bar = Ui.Rect("Bar", rect);
                bar.anchorMin = new Vector2(0f, 0f);
                bar.anchorMax = new Vector2(0f, 1f);
                bar.pivot = new Vector2(0f, 0.5f);
                bar.offsetMin = new Vector2(4f, 7f);
                bar.offsetMax = new Vector2(7f, -7f);
                Ui.Image(bar, Sprites.Pixel, Palette.WithAlpha(Palette.Accent, 0.85f), false);

                RectTransform rule = Ui.Rect("Rule", rect);
                rule.anchorMin = new Vector2(0f, 1f);
                rule.anchorMax = new Vector2(1f, 1f);
                rule.pivot = new Vector2(0.5f, 0.5f);
                rule.offsetMin = new Vector2(14f, -31f);
                rule.offsetMax = new Vector2(-10f, -30f);
                Ui.Image(rule, Sprites.Pixel, Palette.WithAlpha(Palette.Accent, 0.35f), false);

                card._icon = Ui.Image(Ui.Place(Ui.Rect("Icon", rect), new Vector2(0f, 1f), new Vector2(14f, -6f),
                    new Vector2(RowH, RowH)), null, Color.white, false);
                card._icon.preserveAspect = true;

                card._name = Ui.Label("Name", rect, "", Fonts.Heading, 15f, Palette.Accent,
                    TextAlignmentOptions.MidlineLeft, 0f);
                card._name.rectTransform.anchorMin = new Vector2(0f, 1f);
                card._name.rectTransform.anchorMax = new Vector2(1f, 1f);
                card._name.rectTransform.pivot = new Vector2(0f, 1f);
                card._name.rectTransform.offsetMin = new Vector2(42f, -30f);
                card._name.rectTransform.offsetMax = new Vector2(-52f, -4f);
                card._name.enableAutoSizing = false;
                card._name.textWrappingMode = TextWrappingModes.NoWrap;
                card._name.overflowMode = TextOverflowModes.Ellipsis;

                card._count = Ui.Label("Count", rect, "", Fonts.Heading, 15f, Palette.Accent,
                    TextAlignmentOptions.MidlineRight, 0f);
                card._count.rectTransform.pivot = card._count.rectTransform.anchorMin =
                    card._count.rectTransform.anchorMax = new Vector2(1f, 1f);
                // The count label sits in the top-right corner; Refresh narrows the name to leave
                // room for it.
                card._count.rectTransform.anchoredPosition = new Vector2(-10f, -4f);
                card._count.rectTransform.sizeDelta = new Vector2(44f, 26f);

                Shadow(card._name);
                Shadow(card._count);
                return card;
            }

            private static void Shadow(TMP_Text text)
            {
                Material shadow = Fonts.Shadow(text.font);
                if (shadow != null) text.fontSharedMaterial = shadow;
            }

            internal void Set(Pinned.RecipePin pin, Recipe recipe)
            {
                ItemDrop.ItemData item = recipe.m_item.m_itemData;
                string title = Localization.instance.Localize(item.m_shared.m_name);
                // A quality above 1 adds a coloured star and the quality number, for example title
                // ★3. _name.richText is enabled in the shared Set.
                Set(pin, recipe, null, item.GetIcon(),
                    pin.Quality > 1 ? title + " <color=#E9A53C>★" + pin.Quality + "</color>" : title,
                    recipe.m_resources);
            }

            internal void Set(Pinned.RecipePin pin, Piece piece)
            {
                Set(pin, null, piece, piece.m_icon, Localization.instance.Localize(piece.m_name), piece.m_resources);
            }

            /// <summary>
            /// The fade is reset first so SetFade can recompute it for the new contents. _width is
            /// then set to -1 so Layout runs even at an unchanged width; a stored -1 is passed on
            /// as 0, the minimum width.
            /// </summary>
            private void Set(Pinned.RecipePin pin, Recipe recipe, Piece piece, Sprite icon, string name,
                Piece.Requirement[] resources)
            {
                SetFade(false);
                _pin = pin;
                _recipe = recipe;
                _piece = piece;
                Used = true;
                gameObject.SetActive(true);

                _icon.sprite = icon;
                _name.text = name;
                _name.richText = true;

                _reqs.Clear();
                if (resources != null)
                {
                    foreach (Piece.Requirement req in resources)
                    {
                        // GetAmount uses the pin's quality, so upgrades to higher quality show
                        // their own amounts.
                        if (req != null && req.m_resItem != null && !req.m_upgraderResource && req.GetAmount(pin.Quality) > 0)
                            _reqs.Add(req);
                    }
                }

                // New rows are added only when this card needs more rows than it has ever had.
                while (_resIcons.Count < _reqs.Count)
                {
                    int index = _resIcons.Count;

                    RectTransform res = Ui.Rect("Res" + index, Rect);
                    res.anchorMin = res.anchorMax = new Vector2(0f, 1f);
                    res.pivot = new Vector2(0f, 0.5f);
                    res.sizeDelta = new Vector2(18f, 18f);
                    Image resIcon = Ui.Image(res, null, Color.white, false);
                    resIcon.preserveAspect = true;
                    _resIcons.Add(resIcon);

                    TMP_Text resName = Ui.Label("ResName" + index, Rect, "", Fonts.BodyMedium, 13f, Palette.Ink,
                        TextAlignmentOptions.MidlineLeft, 0f);
                    resName.rectTransform.anchorMin = new Vector2(0f, 1f);
                    resName.rectTransform.anchorMax = new Vector2(1f, 1f);
                    resName.rectTransform.pivot = new Vector2(0f, 0.5f);
                    resName.textWrappingMode = TextWrappingModes.NoWrap;
                    resName.overflowMode = TextOverflowModes.Ellipsis;
                    Shadow(resName);
                    _resNames.Add(resName);

                    TMP_Text amount = Ui.Label("Amount" + index, Rect, "", Fonts.Heading, 13f, Palette.Ink,
                        TextAlignmentOptions.MidlineRight, 0f);
                    amount.rectTransform.anchorMin = amount.rectTransform.anchorMax = new Vector2(1f, 1f);
                    amount.rectTransform.pivot = new Vector2(1f, 0.5f);
                    amount.rectTransform.sizeDelta = new Vector2(70f, 20f);
                    amount.textWrappingMode = TextWrappingModes.NoWrap;
                    Shadow(amount);
                    _resAmounts.Add(amount);
                }

                for (int i = 0; i < _resIcons.Count; i++)
                {
                    bool used = i < _reqs.Count;
                    _resIcons[i].gameObject.SetActive(used);
                    _resNames[i].gameObject.SetActive(used);
                    _resAmounts[i].gameObject.SetActive(used);
                    if (!used) continue;

                    ItemDrop.ItemData item = _reqs[i].m_resItem.m_itemData;
                    _resIcons[i].sprite = item.GetIcon();
                    _resNames[i].text = Localization.instance.Localize(item.m_shared.m_name);
                }

                float width = _width;
                _width = -1f;
                Layout(Mathf.Max(0f, width));
            }

            // Width 0 keeps the card at its minimum width.
            internal void Layout(float width)
            {
                // Widths within 0.5 of the current one are ignored.
                if (Mathf.Abs(width - _width) < 0.5f) return;
                _width = width;

                for (int i = 0; i < _reqs.Count; i++)
                {
                    float y = -(HeadH + i * RowH + 11f);
                    _resIcons[i].rectTransform.anchoredPosition = new Vector2(16f, y);
                    RectTransform resName = _resNames[i].rectTransform;
                    resName.offsetMin = new Vector2(42f, y - 11f);
                    resName.offsetMax = new Vector2(-74f, y + 11f);
                    _resAmounts[i].rectTransform.anchoredPosition = new Vector2(-10f, y);
                }

                Rect.sizeDelta = new Vector2(width > 0f ? width : MinWidth, HeadH + _reqs.Count * RowH + Foot);

                // The fade is applied again because the children moved. SetFade returns early when
                // the state is unchanged, so _faded is cleared first.
                if (_faded)
                {
                    _faded = false;
                    SetFade(true);
                }
            }

            internal void Refresh(Player player)
            {
                // Cleared cards have nothing to count.
                if (_recipe == null && _piece == null) return;

                Inventory inventory = player.GetInventory();
                bool anyOne = _recipe != null && _recipe.m_requireOnlyOneIngredient;
                // All-ingredient recipes take the minimum over the rows, so they start at
                // MaxValue; any-one recipes take the maximum, so they start at 0.
                int crafts = anyOne ? 0 : int.MaxValue;

                for (int i = 0; i < _reqs.Count; i++)
                {
                    Piece.Requirement req = _reqs[i];
                    int need = req.GetAmount(_pin.Quality);
                    int have = inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
                    _resAmounts[i].text = have + "/" + need;
                    _resAmounts[i].color = have >= need ? Enough : Missing;

                    int times = need > 0 ? have / need : 0;
                    // Example: needing 2 wood with 7 held gives 3, and needing 1 stone with 1 held
                    // gives 1. That shows x1 normally, or x3 when any one ingredient is enough.
                    crafts = anyOne ? Math.Max(crafts, times) : Math.Min(crafts, times);
                }
                if (_reqs.Count == 0) crafts = 0;

                // Zero crafts, no requirements, or an untouched MaxValue all leave the count
                // empty.
                _count.text = crafts > 0 && crafts != int.MaxValue ? "x" + crafts : "";

                // The name ends 52 units from the right when a count shows, otherwise 8.
                float right = _count.text.Length > 0 ? -52f : -8f;
                if (_name.rectTransform.offsetMax.x != right)
                    _name.rectTransform.offsetMax = new Vector2(right, -4f);
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // Only a right-click unpins the card.
                if (eventData.button != PointerEventData.InputButton.Right) return;
                CategoryTip.Hide(transform);
                Pinned.Unpin(_pin);
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                // On the HUD the tooltip is handled by PinHost.Pointer, so here it shows only
                // under the crafting panel.
                if (!InInventory) return;
                if (_recipe == null && _piece == null) return;

                CategoryTip.Show(InventoryGui.instance, Rect,
                    Localization.instance.Localize(_recipe != null ? _recipe.m_item.m_itemData.m_shared.m_name : _piece.m_name),
                    Translations.Get(Translations.Key.RightClickUnpin), false, false, false, null);
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                CategoryTip.Hide(transform);
            }

            private void OnDisable()
            {
                // Hides the tooltip when Limit or Clear deactivates the card, so it doesn't stay
                // on screen.
                CategoryTip.Hide(transform);
            }

            // Fades the card towards its bottom edge: the plate and frame by mesh, the rest by canvas group.
            internal void SetFade(bool fade)
            {
                if (fade == _faded) return;
                _faded = fade;
                // The plate and frame fade by mesh alpha. Every other child gets a CanvasGroup
                // below.
                _plateFade.enabled = _frameFade.enabled = fade;

                // The height is clamped to at least 1, so the division below never divides by
                // zero.
                float height = Mathf.Max(1f, Rect.rect.height);
                foreach (Transform child in Rect)
                {
                    // The frame is skipped because its mesh fade already covers it.
                    if (child == _frameFade.transform) continue;

                    CanvasGroup group = child.GetComponent<CanvasGroup>() ?? child.gameObject.AddComponent<CanvasGroup>();
                    // Children never block raycasts, faded or not, so clicks reach the card
                    // itself.
                    group.blocksRaycasts = false;
                    group.interactable = false;

                    RectTransform rect = (RectTransform)child;
                    // Each child's centre height is measured from the card's bottom. For example,
                    // on a card 107 high, a centre at 96 gives t 0.9 and alpha about 0.87, while a
                    // centre at 10 gives about 0.02.
                    float y = Rect.InverseTransformPoint(rect.TransformPoint(rect.rect.center)).y - Rect.rect.yMin;
                    group.alpha = fade ? FadeDown.At(y / height) : 1f;
                }
            }

            internal void Clear()
            {
                // The fade is reset so a reused card starts unfaded. The card stays in
                // _recipeCards for Rebuild to reuse.
                SetFade(false);
                Used = false;
                _recipe = null;
                _piece = null;
                gameObject.SetActive(false);
            }
        }
    }
}
