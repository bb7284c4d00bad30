using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// A small strip above a hotbar card whose item uses ammunition: the
    /// ammunition it draws from next and how much of it the pack holds.
    ///
    /// HotkeyBar recreates and pools its own clones, so this is re-applied
    /// every frame - but the view is parented once and kept, so the
    /// per-frame cost is a sprite and text compare.
    ///
    /// The strip's box borrows the card's own background sprite and tint;
    /// an opaque near-white tint is swapped for a dim dark one, any other
    /// tint is kept.
    /// </summary>
    internal static class HotbarAmmo
    {
        private const string ChildName = "JALVATOR_Ammo";

        /// <summary>
        /// The strip's height above the hot key card.
        /// </summary>
        private const float StripHeight = 34f;

        /// <summary>The count's colour when the pack holds none.</summary>
        private static readonly Color Low = new Color(1f, 0.45f, 0.4f, 1f);

        internal static void Update(HotkeyBar bar, Player player)
        {
            // The strip yields while the archery mod's own quiver row is up,
            // and while the inventory is open.
            bool show = ModConfig.AmmoOnHotbar.Value && player != null && !player.IsDead() && !BetterArcheryHost.QuiverHudShown && !InventoryGui.IsVisible();

            for (int i = 0; i < bar.m_elements.Count; i++)
            {
                HotkeyBar.ElementData element = bar.m_elements[i];
                if (element?.m_go == null) continue;
                // Hotbar columns are matched to items by grid x, so column i shows the item stored
                // at x = i.
                ItemDrop.ItemData item = show ? ItemAt(bar, i) : null;

                // A view missing its parts is thrown away and built again.
                Transform stale = element.m_go.transform.Find(ChildName);
                // A view missing Icon or Count would make Draw throw, so it is rebuilt.
                if (stale != null && (stale.Find("Box/Icon") == null || stale.Find("Box/Count") == null))
                {
                    UnityEngine.Object.Destroy(stale.gameObject);
                    // Detached at once because Destroy only takes effect at frame end; a Find this
                    // frame would otherwise still return it.
                    stale.SetParent(null, false);
                    stale = null;
                }

                // The ammo lookup runs only for items that have an ammo type.
                ItemDrop.ItemData ammo = item != null && !string.IsNullOrEmpty(item.m_shared.m_ammoType) ? NextAmmo(player, item) : null;
                // Items with no ammo type, or for which IsOwnAmmo holds, hide the strip instead of
                // showing it.
                if (item == null || string.IsNullOrEmpty(item.m_shared.m_ammoType) || IsOwnAmmo(item, ammo))
                {
                    if (stale != null && stale.gameObject.activeSelf) stale.gameObject.SetActive(false);
                    continue;
                }

                Transform view = stale != null ? stale : Create(element);
                if (!view.gameObject.activeSelf) view.gameObject.SetActive(true);
                Draw(view, player, ammo);
            }
        }

        /// <summary>
        /// True where the strip has nothing to tell: the item is no weapon or
        /// tool, is its own ammunition, or would draw from itself.
        /// </summary>
        private static bool IsOwnAmmo(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            // An item whose ammo type equals its own name fires itself; it and any non-weapon,
            // non-tool get no strip.
            if ((weapon.IsWeapon() || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) && weapon.m_shared.m_ammoType != weapon.m_shared.m_name)
                return ammo != null && (ammo == weapon || ammo.m_shared.m_name == weapon.m_shared.m_name);
            return true;
        }

        /// <summary>
        /// Our children under the hot bar's elements, removed - the OFF switch.
        /// </summary>
        internal static void Destroy()
        {
            HotkeyBar bar = Hud.instance != null ? Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
            if (bar == null) return;
            foreach (HotkeyBar.ElementData element in bar.m_elements)
            {
                Transform view = element?.m_go != null ? element.m_go.transform.Find(ChildName) : null;
                if (view == null) continue;
                // Detached before Destroy so the hot bar stops finding it in this frame.
                view.SetParent(null, false);
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }

        private static ItemDrop.ItemData ItemAt(HotkeyBar bar, int column)
        {
            for (int i = 0; i < bar.m_items.Count; i++)
                if (bar.m_items[i].m_gridPos.x == column) return bar.m_items[i];
            return null;
        }

        /// <summary>
        /// The stack the item would draw from: the equipped ammunition while
        /// the pack still holds it and it is of the item's ammo type, else the
        /// first stack of that type in the pack.
        /// </summary>
        internal static ItemDrop.ItemData NextAmmo(Humanoid owner, ItemDrop.ItemData weapon)
        {
            Inventory inventory = owner.GetInventory();
            ItemDrop.ItemData equipped = owner.GetAmmoItem();
            // Equipped ammo is used only while it is still in the pack and of this weapon's type;
            // otherwise the first matching stack is used.
            if (equipped != null && inventory.ContainsItem(equipped) && equipped.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return equipped;
            return inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
        }

        private static void Draw(Transform view, Player player, ItemDrop.ItemData ammo)
        {
            Transform box = view.Find("Box");
            Image icon = box.Find("Icon").GetComponent<Image>();
            TMP_Text count = box.Find("Count").GetComponent<TMP_Text>();

            // Every stack of the same ammunition in the pack, counted together.
            int total = 0;
            if (ammo != null)
            {
                foreach (ItemDrop.ItemData stack in player.GetInventory().m_inventory)
                {
                    // Stacks are matched by name, so all stacks of that ammunition count, not only
                    // the one drawn from next.
                    if (stack.m_shared.m_name == ammo.m_shared.m_name) total += stack.m_stack;
                }
            }

            Sprite sprite = ammo?.GetIcon();
            if (icon.sprite != sprite) icon.sprite = sprite;
            // With no ammo the icon is disabled and the count shows 0 in the low colour.
            icon.enabled = sprite != null;

            string text = total.ToString();
            if (count.text != text) count.text = text;
            count.color = total > 0 ? Color.white : Low;
        }

        /// <summary>
        /// The card's own background: its "bkg" child if that has a sprite,
        /// else the first sprite image that is neither the icon, ours, nor
        /// part of the highlight, queue, selection or durability marks.
        /// </summary>
        private static Image Background(HotkeyBar.ElementData element, Transform ours)
        {
            Transform bkg = element.m_go.transform.Find("bkg");
            Image image = bkg != null ? bkg.GetComponent<Image>() : null;
            if (image != null && image.sprite != null) return image;

            foreach (Image candidate in element.m_go.GetComponentsInChildren<Image>(true))
            {
                if (candidate == null || candidate.sprite == null || candidate == element.m_icon || candidate.transform.IsChildOf(ours)) continue;
                if (element.m_equiped != null && candidate.transform.IsChildOf(element.m_equiped.transform)) continue;
                if (element.m_queued != null && candidate.transform.IsChildOf(element.m_queued.transform)) continue;
                if (element.m_selection != null && candidate.transform.IsChildOf(element.m_selection.transform)) continue;
                if (element.m_durability != null && candidate.transform.IsChildOf(element.m_durability.transform)) continue;
                return candidate;
            }

            return null;
        }

        private static Transform Create(HotkeyBar.ElementData element)
        {
            GameObject root = new GameObject(ChildName, typeof(RectTransform));
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.SetParent(element.m_go.transform, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
            // Ignored by the card's layout group, so the strip doesn't push the card's own
            // children around.
            root.AddComponent<LayoutElement>().ignoreLayout = true;

            // The box stands on the card's top edge.
            GameObject box = new GameObject("Box", typeof(RectTransform));
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.SetParent(rootRect, false);
            boxRect.anchorMin = new Vector2(0f, 1f);
            boxRect.anchorMax = new Vector2(1f, 1f);
            boxRect.pivot = new Vector2(0.5f, 0f);
            // The bottom-centre pivot on the top edge sets the box 3 units above the card, its
            // width the card's.
            boxRect.anchoredPosition = new Vector2(0f, 3f);
            boxRect.sizeDelta = new Vector2(0f, StripHeight);

            Image boxImage = box.AddComponent<Image>();
            boxImage.raycastTarget = false;
            Image background = Background(element, rootRect);
            if (background != null)
            {
                boxImage.sprite = background.sprite;
                boxImage.type = background.type;
                // The renderer's colour multiplies into the tint, so a faded card's strip matches
                // it.
                Color tint = background.color * background.canvasRenderer.GetColor();
                // A channel sum over 2.7 with alpha over 0.9 is treated as near-white; it becomes
                // dark at 0.3 alpha so the white count stays readable.
                boxImage.color = tint.r + tint.g + tint.b > 2.7f && tint.a > 0.9f ? new Color(0f, 0f, 0f, 0.3f) : tint;
                boxImage.material = background.material;
                // The strip is shorter than the card, so its sliced border
                // is scaled down to match.
                float height = ((RectTransform)element.m_go.transform).rect.height;
                // On an 80-high card the border is scaled by 80/34, about 2.35. An unmeasured card
                // (height at most 1) uses 2, and the factor never goes below 1.
                boxImage.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier * Mathf.Max(1f, height > 1f ? height / StripHeight : 2f);
            }
            else
            {
                boxImage.color = new Color(0f, 0f, 0f, 0.3f);
            }

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform));
            RectTransform iconRect = (RectTransform)iconObject.transform;
            iconRect.SetParent(boxRect, false);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(2f, 0f);
            iconRect.sizeDelta = new Vector2(30f, 30f);

            Image icon = iconObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            GameObject countObject = new GameObject("Count", typeof(RectTransform));
            RectTransform countRect = (RectTransform)countObject.transform;
            countRect.SetParent(boxRect, false);
            countRect.anchorMin = countRect.anchorMax = new Vector2(1f, 0.5f);
            countRect.pivot = new Vector2(1f, 0.5f);
            countRect.anchoredPosition = new Vector2(-4f, 0f);
            countRect.sizeDelta = new Vector2(44f, 30f);

            TextMeshProUGUI count = countObject.AddComponent<TextMeshProUGUI>();
            // Same font as the card's own stack count.
            TMP_Text amount = element.m_amount;
            if (amount != null)
            {
                count.font = amount.font;
                count.fontSharedMaterial = amount.fontSharedMaterial;
            }
            count.fontSize = 16f;
            count.alignment = TextAlignmentOptions.MidlineRight;
            count.textWrappingMode = TextWrappingModes.NoWrap;
            count.raycastTarget = false;
            count.outlineWidth = 0.2f;
            count.outlineColor = new Color32(0, 0, 0, 220);

            return rootRect;
        }
    }
}
