/*
 * Binds four static Epic Loot methods to delegates once, then uses them to show magic-item
 * backgrounds in inventory elements and on icons. Setup must run first: IsMagic and Cell return at
 * once until the magic check is bound, and Icon does the same until the icon method is bound.
 * IsMagic, Cell and Icon share one failure flag, so the first exception from any of them stops all
 * three for the rest of the session. Cell makes its background child on first use, finds it again
 * by name afterwards, and writes the sprite, colour, order and active state only when they differ
 * from what is set.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots;

// Epic Loot. A magic item is shown against its rarity colour and background sprite. Its methods
// are bound through reflection. Any failure switches the backgrounds off for the rest of the session.
internal static class EpicLootHost
{
    internal const string Guid = "randyknapp.mods.epicloot";

    /// <summary>
    /// Null when Epic Loot is absent or its members did not match; IsMagic and Cell then do
    /// nothing.
    /// </summary>
    private static Func<ItemDrop.ItemData, bool> s_isMagic = null!;
    private static Func<ItemDrop.ItemData, Color> s_color = null!;
    private static Func<Sprite> s_sprite = null!;
    private static Func<GameObject, ItemDrop.ItemData, bool> s_icon = null!;
    /// <summary>
    /// Never cleared once set.
    /// </summary>
    private static bool s_failed;

    // One child per element, made the first time a magic item is shown in it.
    private const string ChildName = "JALVATOR_MagicItem";

    // Bound once, to the plugin's own methods: no per-call reflection.
    internal static void Setup()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            return;
        try
        {
            Assembly assembly = info.Instance.GetType().Assembly;
            // Each method is matched by exact name, binding flags and parameter list; any
            // difference leaves its MethodInfo null.
            Type? extensions = assembly.GetType("EpicLoot.ItemDataExtensions");
            MethodInfo? magic = extensions?.GetMethod("UseMagicBackground", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(ItemDrop.ItemData) }, null);
            MethodInfo? color = extensions?.GetMethod("GetRarityColor", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(ItemDrop.ItemData) }, null);
            MethodInfo? sprite = assembly.GetType("EpicLoot.EpicLoot")?.GetMethod("GetMagicItemBgSprite", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            MethodInfo? icon = assembly.GetType("EpicLoot.API")?.GetMethod("ApplyMagicItemBackgroundToIcon", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(GameObject), typeof(ItemDrop.ItemData) }, null);
            // Nothing is bound unless all four lookups succeeded.
            if (magic == null || color == null || sprite == null || icon == null)
            {
                Plugin.Log.LogWarning($"Epic Loot {info.Metadata.Version}: its item backgrounds were not found, so the equipment " +
                                      "panel shows magic items without their rarity colour.");
                return;
            }
            // CreateDelegate throws when a signature does not fit, for example a non-bool return;
            // that lands in the catch below.
            s_isMagic = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), magic);
            s_color = (Func<ItemDrop.ItemData, Color>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, Color>), color);
            s_sprite = (Func<Sprite>)Delegate.CreateDelegate(typeof(Func<Sprite>), sprite);
            s_icon = (Func<GameObject, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, ItemDrop.ItemData, bool>), icon);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not bind Epic Loot's item backgrounds: {e.Message}");
            // Clearing the magic check is enough: the icon delegate is bound last, so after a
            // failure it is still null and Icon stays off as well.
            s_isMagic = null!;
        }
    }

    internal static bool IsMagic(ItemDrop.ItemData item)
    {
        // A null item returns false without calling into Epic Loot.
        if (s_isMagic == null || s_failed || item == null)
            return false;
        try { return s_isMagic(item); }
        catch (Exception e)
        {
            s_failed = true;
            Plugin.Log.LogWarning($"Epic Loot's item background failed, switched off for this session: {e.Message}");
            return false;
        }
    }

    // One element: the rarity sprite in the rarity colour, placed just below the icon. For any
    // other item the background is hidden.
    internal static void Cell(InventoryElement element, ItemDrop.ItemData? item)
    {
        // The background is placed next to the equipped marker, so an element without one is
        // skipped.
        if (s_isMagic == null || s_failed || element == null || element.m_equiped == null)
            return;
        try
        {
            bool magic = item != null && s_isMagic(item);
            // Looking the child up by name means repeated calls reuse one child instead of adding
            // more.
            Transform? existing = element.transform.Find(ChildName);
            if (!magic)
            {
                if (existing != null && existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(false);
                return;
            }
            Image child = existing != null ? existing.GetComponent<Image>() : Create(element.m_equiped);
            int icon_index = element.m_icon.transform.GetSiblingIndex(); // directly below the icon
            // A child before the icon moves to icon_index - 1. A child after it moves to
            // icon_index, which pushes the icon up by one. Either way it is drawn just before the
            // icon. With the icon at 5, a child at 2 moves to 4; a child at 8 moves to 5, and the
            // icon becomes 6.
            if (child.transform.GetSiblingIndex() != icon_index - 1)
                child.transform.SetSiblingIndex(child.transform.GetSiblingIndex() < icon_index ? icon_index - 1 : icon_index);
            Sprite sprite = s_sprite();
            if (child.sprite != sprite)
                child.sprite = sprite;
            Color color = s_color(item);
            if (child.color != color)
                child.color = color;
            if (!child.gameObject.activeSelf)
                child.gameObject.SetActive(true);
        }
        catch (Exception e)
        {
            // The element keeps whatever background state it had when the exception was thrown.
            s_failed = true;
            Plugin.Log.LogWarning($"Epic Loot's item background failed, switched off for this session: {e.Message}");
        }
    }

    internal static void Icon(Image icon, ItemDrop.ItemData item)
    {
        if (s_icon == null || s_failed || icon == null)
            return;
        // The bool that Epic Loot returns is not used.
        try { s_icon(icon.gameObject, item); }
        catch (Exception e)
        {
            s_failed = true;
            Plugin.Log.LogWarning($"Epic Loot's item background failed, switched off for this session: {e.Message}");
        }
    }

    // A sibling of the equipped marker, centred, 64 by 64, that does not take raycasts.
    private static Image Create(Image equipped)
    {
        var go = new GameObject(ChildName, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        // Parenting to the marker's parent makes the new image a sibling of the marker and of the
        // icon, which Cell's reordering relies on.
        rect.SetParent(equipped.transform.parent, false);
        // Centre anchors and pivot with a zero position keep the 64 by 64 image centred whatever
        // size the element is.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(64f, 64f);
        rect.anchoredPosition = Vector2.zero;
        var image = go.AddComponent<Image>();
        // The marker's image type and pixels-per-unit multiplier are copied so the rarity sprite
        // is drawn with the same image settings.
        image.type = equipped.type;
        image.pixelsPerUnitMultiplier = equipped.pixelsPerUnitMultiplier;
        // Raycasts are left off so clicks and hovers reach the element beneath.
        image.raycastTarget = false;
        return image;
    }
}
