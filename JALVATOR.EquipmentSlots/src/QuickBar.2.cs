using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    // Three small slots beside the bottom hotbar, showing quick slots that the hotbar
    // itself does not.
    //
    // Cloned from the game's own Hud.m_gpRoot, so they read vanilla icons and need no
    // textures of this mod's own. Clicking is left out on purpose: the clones' input
    // handlers are switched off so only the real bar answers.
    internal static class QuickBar
    {
        private static readonly Color AltFrame = new(0.35f, 0.65f, 1f, 1f);

        private sealed class Widget
        {
            internal RectTransform Root;
            internal Image Icon;
            internal TMP_Text Name;
            internal TMP_Text Amount;
            internal GameObject Selected;
            internal GameObject TimeBar;

            internal ItemDrop.ItemData ShownItem;
            /// <summary>
            /// -1 means "no count shown", so a fresh widget is never treated as showing a real
            /// stack.
            /// </summary>
            internal int ShownStack = -1;
            internal string ShownLabel;
            internal bool ShownWorn;
            internal bool ShownAlt;

            // The `selected` frame's images and their original colours, for the alt tint.
            internal Image[] FrameImages;
            internal Color[] FrameColors;

            // The food marker, forked from the inventory grid's element when first needed.
            internal Image Food;
        }

        private static readonly Widget[] Widgets = new Widget[3];
        private static RectTransform s_power;
        private static Hud s_hud;

        // The whole group's handle on the HUD: a plain rect on the bar's parent, that the
        // group's rects are laid out from.
        internal const string HandleName = "JALVATOR_QuickSlots";
        private static RectTransform s_handle;
        /// <summary>
        /// NaN never equals anything, so the first Tick always places the handle.
        /// </summary>
        private static Vector2 s_placedOffset = new(float.NaN, float.NaN);
        private static float s_placedSpacing = float.NaN;

        // The bar's corner in its parent rect, measured once from the untouched rects;
        // PlaceHandle derives every later position from it and from the two settings.
        private static Vector2 s_powerCorner;

        internal static void Destroy()
        {
            for (int i = 0; i < Widgets.Length; i++)
            {
                if (Widgets[i]?.Root != null)
                {
                    var clone = Widgets[i].Root.gameObject;
                    clone.SetActive(false);
                    // Renamed and hidden before the deferred Destroy, so a Find by name in the
                    // same frame misses the old clone.
                    clone.name = "JALVATOR_QuickSlot_old";
                    UnityEngine.Object.Destroy(clone);
                }
                Widgets[i] = null;
            }
            if (s_handle != null)
            {
                s_handle.name = "JALVATOR_QuickSlots_old";
                UnityEngine.Object.Destroy(s_handle.gameObject);
            }
            s_handle = null;
            s_placedSpacing = float.NaN;
            s_hud = null;
            s_power = null;
        }

        internal static void Create(Hud hud)
        {
            try
            {
                Build(hud);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not build the HUD quick slots: {e}");
            }
        }

        private static void Build(Hud hud)
        {
            s_hud = hud;
            s_power = hud.m_gpRoot;
            if (s_power == null)
            {
                return;
            }
            for (int i = 0; i < Widgets.Length; i++)
            {
                // Cloned beside the real bar so they share its parent, anchors and scaling.
                var clone = UnityEngine.Object.Instantiate(s_power.gameObject, s_power.parent, false);
                clone.name = "JALVATOR_QuickSlot" + (i + 1);
                // Kept hidden until Tick decides the quick bar is shown.
                clone.SetActive(false);

                var widget = new Widget
                {
                    Root = (RectTransform)clone.transform,
                    Icon = Child<Image>(clone, "Icon"),
                    Name = Child<TMP_Text>(clone, "Name"),
                    Amount = Child<TMP_Text>(clone, "TimeText"),
                    Selected = clone.transform.Find("selected")?.gameObject,
                    TimeBar = clone.transform.Find("TimeBar")?.gameObject
                };

                // The clones only show; their input handlers are switched off so they take
                // no clicks or controller selection from the real bar.
                foreach (var handler in clone.GetComponentsInChildren<UIInputHandler>(true))
                {
                    handler.enabled = false;
                }
                StripForeign(clone);
                if (widget.TimeBar != null)
                {
                    widget.TimeBar.SetActive(false);
                }
                if (widget.Selected != null)
                {
                    widget.FrameImages = widget.Selected.GetComponentsInChildren<Image>(true);
                    widget.FrameColors = new Color[widget.FrameImages.Length];
                    for (int f = 0; f < widget.FrameImages.Length; f++)
                    {
                        // The original colours are kept so leaving alt mode restores the frame
                        // exactly.
                        widget.FrameColors[f] = widget.FrameImages[f].color;
                    }
                }

                // The layout: label in the bottom-right corner, amount in the bottom-left.
                Corner(widget.Name, new Vector2(1f, 0f), new Vector2(-3f, 2f), TextAlignmentOptions.BottomRight);
                Corner(widget.Amount, new Vector2(0f, 0f), new Vector2(3f, 2f), TextAlignmentOptions.BottomLeft);

                Widgets[i] = widget;
            }

            // An empty rect on the bar's parent, with the bar's anchors, that the group is
            // placed by.
            var handle = new GameObject(HandleName, typeof(RectTransform));
            s_handle = (RectTransform)handle.transform;
            s_handle.SetParent(s_power.parent, false);
            s_handle.anchorMin = s_power.anchorMin;
            s_handle.anchorMax = s_power.anchorMax;
            s_handle.pivot = Vector2.zero;
            // Kept out of any layout group on the parent.
            handle.AddComponent<LayoutElement>().ignoreLayout = true;

            // Where the untouched bar's bottom-right corner sits now.
            var rect = s_power.rect;
            // Bottom-right corner in anchored space: e.g. pivot (0.5, 0.5) with a 100 × 80 rect
            // adds (50, -40).
            s_powerCorner = s_power.anchoredPosition + new Vector2(
                (1f - s_power.pivot.x) * rect.width,
                -s_power.pivot.y * rect.height);

            PlaceHandle();
        }

        // The group's corner: just past the bar's right edge, moved by the spacing and offset
        // settings. The cached values let Tick redo this only when a setting changes.
        private static void PlaceHandle()
        {
            var offset = ModConfig.HudOffset.Value;
            var spacing = ModConfig.HudSpacing.Value;
            var rect = s_power.rect;
            // Wide enough for three slots of the bar's width with two gaps between them.
            s_handle.sizeDelta = new Vector2(3f * rect.width + 2f * spacing, rect.height);
            s_handle.anchoredPosition = s_powerCorner + new Vector2(spacing, 0f) + offset;
            s_placedOffset = offset;
            s_placedSpacing = spacing;
            // Tells BetterUiHost the handle's new base position each time it moves.
            BetterUiHost.Rebase(HandleName, s_handle.anchoredPosition);
        }

        // Other mods' scripts on the cloned bar could move or restyle the clones, so only the
        // game's and Unity's own scripts are kept.
        private static void StripForeign(GameObject go)
        {
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null)
                {
                    continue;
                }
                var assembly = behaviour.GetType().Assembly.GetName().Name;
                // Matched by assembly name, so any script outside these assemblies is removed.
                if (!IsGameOrUnity(assembly))
                {
                    UnityEngine.Object.Destroy(behaviour);
                }
            }
            // Kept out of the parent's layout, so the positions set here hold.
            var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;
        }

        private static bool IsGameOrUnity(string assembly)
        {
            return assembly.StartsWith("UnityEngine", StringComparison.Ordinal)
                || assembly.StartsWith("Unity.", StringComparison.Ordinal)
                || assembly == "assembly_valheim"
                || assembly == "assembly_guiutils"
                || assembly == "assembly_utils"
                || assembly == "gui_framework";
        }

        // A fixed-size, unwrapped text in a corner of the slot.
        private static void Corner(TMP_Text text, Vector2 corner, Vector2 offset, TextAlignmentOptions alignment)
        {
            if (text == null)
            {
                return;
            }
            text.enableAutoSizing = false;
            // Only ever shrinks the text, to 14 at most.
            text.fontSize = Mathf.Min(text.fontSize, 14f);
            text.alignment = alignment;
            text.overflowMode = TextOverflowModes.Overflow;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            var rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            rect.sizeDelta = new Vector2(60f, 18f);
            rect.anchoredPosition = offset;
        }

        private static T Child<T>(GameObject root, string name) where T : Component
        {
            var t = root.transform.Find(name);
            return t != null ? t.GetComponent<T>() : null;
        }

        // Refresh the three clones with the current player's quick slots, or the next three
        // while the alt key is held.
        internal static void Tick()
        {
            // Nothing to refresh until Build has run and its clones still exist.
            if (s_hud == null || Widgets[0] == null || Widgets[0].Root == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // Hidden while dead.
            var show = ModConfig.HudEnabled.Value && player != null && !player.IsDead();
            var alt = show && QuickSlots.AltHeld();

            var spacing = ModConfig.HudSpacing.Value;
            if (s_handle == null)
            {
                return;
            }
            // Re-placed only when the offset or spacing setting changes.
            if (ModConfig.HudOffset.Value != s_placedOffset || spacing != s_placedSpacing)
            {
                PlaceHandle();
            }
            // The widgets take the handle's scale.
            var scale = s_handle.localScale;
            for (int i = 0; i < Widgets.Length; i++)
            {
                var widget = Widgets[i];
                if (widget.Root.gameObject.activeSelf != show)
                {
                    widget.Root.gameObject.SetActive(show);
                }
                if (!show)
                {
                    continue;
                }
                // The slots sit side by side, the spacing apart, laid out from the handle.
                var size = widget.Root.rect;
                var pivot = widget.Root.pivot;
                // Slot i's left edge sits i × (width + spacing) past the handle, then the pivot is
                // added back since anchoredPosition is where the pivot sits.
                var position = s_handle.anchoredPosition + new Vector2(
                    (i * (size.width + spacing) + pivot.x * size.width) * scale.x,
                    pivot.y * size.height * scale.y);
                if (widget.Root.anchoredPosition != position)
                {
                    widget.Root.anchoredPosition = position;
                }
                if (widget.Root.localScale != scale)
                {
                    widget.Root.localScale = scale;
                }

                // Alt shows slots 3 to 5 in place of 0 to 2.
                int slot = alt ? 3 + i : i;
                var cell = SlotLayout.QuickCell(slot);
                var item = player.m_inventory.GetItemAt(cell.Pos.x, cell.Pos.y);
                Draw(widget, player, item, QuickSlots.Label(slot), alt);
            }
        }

        // A food marker for a clone, copied from the inventory grid's element once and kept.
        // Its scripts other than graphics are removed so it does not act with the grid.
        private static Image Fork(Widget widget)
        {
            if (widget.Food != null)
            {
                return widget.Food;
            }
            var element = InventoryGui.instance?.m_playerGrid?.m_elementPrefab?.GetComponent<InventoryElement>();
            if (element == null || element.m_food == null)
            {
                return null;
            }
            // Added as the last child so it draws above the icon.
            var food = UnityEngine.Object.Instantiate(element.m_food.gameObject, widget.Root, false);
            food.name = "Food";
            foreach (var script in food.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script is Graphic)
                {
                    continue;
                }
                // Only Graphic scripts are kept; any other script on the copied marker is removed.
                UnityEngine.Object.Destroy(script);
            }
            food.transform.SetAsLastSibling();
            widget.Food = food.GetComponent<Image>();
            if (widget.Food != null)
            {
                // Takes no pointer events.
                widget.Food.raycastTarget = false;
            }
            return widget.Food;
        }

        private static void Draw(Widget widget, Player player, ItemDrop.ItemData item, string label, bool alt)
        {
            var worn = item != null && (item.m_equipped || player.IsItemEquiped(item));
            // -1 for unstackable items, so a single sword shows no "1".
            var stack = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack : -1;
            // Skips all writes when nothing shown has changed; the sprite check catches an item
            // whose icon changed while it stays the same object.
            if (ReferenceEquals(widget.ShownItem, item)
                && widget.ShownStack == stack
                && widget.ShownLabel == label
                && widget.ShownWorn == worn
                && widget.ShownAlt == alt
                && (item == null || widget.Icon == null || widget.Icon.sprite == item.GetIcon()))
            {
                return;
            }
            widget.ShownItem = item;
            widget.ShownStack = stack;
            widget.ShownLabel = label;
            widget.ShownWorn = worn;
            widget.ShownAlt = alt;

            // Alt mode tints the frame blue, keeping each image's alpha.
            if (widget.FrameImages != null)
            {
                for (int f = 0; f < widget.FrameImages.Length; f++)
                {
                    var original = widget.FrameColors[f];
                    widget.FrameImages[f].color = alt
                        ? new Color(AltFrame.r, AltFrame.g, AltFrame.b, original.a)
                        : original;
                }
            }

            if (widget.Icon != null)
            {
                widget.Icon.enabled = item != null;
                widget.Icon.sprite = item?.GetIcon();
                widget.Icon.color = Color.white;
                // Lets Epic Loot style the icon as it does in the grid.
                EpicLootHost.Icon(widget.Icon, item);
            }
            if (widget.Name != null)
            {
                widget.Name.text = label;
            }
            if (widget.Amount != null)
            {
                widget.Amount.text = stack >= 0 ? stack.ToString() : "";
            }
            // 'selected' is the worn frame.
            widget.Selected?.SetActive(worn);

            // Only consumables that give health, stamina or eitr count as food.
            var food = item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
            // A clone's prefab carries no food marker at all; fork a vanilla one from the grid's.
            var marker = food ? Fork(widget) : widget.Food;
            // A fork that failed this pass retries on the next.
            if (food && marker == null)
            {
                // Clearing the shown item makes the next Draw redo everything and try the fork
                // again.
                widget.ShownItem = null;
            }
            if (marker != null)
            {
                // Once a marker exists it stays, and is just hidden for items that are not food.
                marker.enabled = food;
                if (food)
                {
                    marker.color = SlotPanel.FoodColor(item.m_shared);
                }
            }
        }
    }
}
