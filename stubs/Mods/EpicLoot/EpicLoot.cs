// Stand-in for the Epic Loot mod: its plug-in under its guid, and the item-background members that parts 003 and 004
// look up by reflection. An item is magic when its custom data names a rarity.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.11.6")]
    public class EpicLoot : BaseUnityPlugin
    {
        private static Sprite s_background;

        public static Sprite GetMagicItemBgSprite()
        {
            if (s_background == null)
            {
                s_background = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                s_background.name = "MagicItemBg";
            }
            return s_background;
        }
    }

    public static class ItemDataExtensions
    {
        public const string RarityKey = "EpicLoot.Rarity";

        public static bool UseMagicBackground(ItemDrop.ItemData item) => item.m_customData.ContainsKey(RarityKey);

        public static Color GetRarityColor(ItemDrop.ItemData item)
        {
            item.m_customData.TryGetValue(RarityKey, out string rarity);
            switch (rarity)
            {
                case nameof(ItemRarity.Rare): return new Color(0.2f, 0.5f, 1f);
                case nameof(ItemRarity.Epic): return new Color(0.7f, 0.3f, 1f);
                case nameof(ItemRarity.Legendary): return new Color(1f, 0.8f, 0.2f);
                case nameof(ItemRarity.Mythic): return new Color(1f, 0.4f, 0.1f);
                default: return new Color(1f, 1f, 1f);
            }
        }
    }

    public static class API
    {
        public const string IconBackground = "EpicLoot_MagicBackground";

        public static bool ApplyMagicItemBackgroundToIcon(GameObject icon, ItemDrop.ItemData item)
        {
            bool magic = item != null && ItemDataExtensions.UseMagicBackground(item);
            Transform existing = icon.transform.Find(IconBackground);
            if (existing == null && !magic) return false;
            Image background = existing != null ? existing.GetComponent<Image>() : new GameObject(IconBackground, typeof(RectTransform)).AddComponent<Image>();
            background.transform.SetParent(icon.transform, false);
            background.sprite = EpicLoot.GetMagicItemBgSprite();
            if (magic) background.color = ItemDataExtensions.GetRarityColor(item);
            background.gameObject.SetActive(magic);
            return magic;
        }
    }
}
