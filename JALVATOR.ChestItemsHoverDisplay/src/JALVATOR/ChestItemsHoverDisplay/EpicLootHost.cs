using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.ChestItemsHoverDisplay
{
    /// <summary>
    /// Optional support for the Epic Loot mod. When it is installed, a magic item's box wears the same rarity
    /// background that Epic Loot draws on the inventory slot.
    ///
    /// Epic Loot is bound through reflection rather than referenced, so nothing here depends on that mod's version.
    ///
    /// Three calls are bound: UseMagicBackground tells whether an item is magic, GetRarityColor gives its rarity
    /// colour, and GetMagicItemBgSprite gives the background sprite. If any binding is missing, or any call throws,
    /// the background is hidden instead.
    /// </summary>
    internal static class EpicLootHost
    {
        /// <summary>Epic Loot's BepInEx guid.</summary>
        internal const string Guid = "randyknapp.mods.epicloot";

        /// <summary>
        /// Set only by Setup, and only after all three methods were found. Null means Epic Loot is
        /// absent or unbound, which keeps Active false.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> s_isMagic;
        private static Func<ItemDrop.ItemData, Color> s_color;
        private static Func<Sprite> s_sprite;
        /// <summary>
        /// Once set it is never cleared, so a single throwing call switches the backgrounds off
        /// until the game restarts.
        /// </summary>
        private static bool s_failed;

        internal static bool Active
        {
            get { return s_isMagic != null && !s_failed; }
        }

        /// <summary>
        /// Binds the three calls if Epic Loot is loaded. If they cannot be found, magic items simply carry no
        /// background of their own.
        /// </summary>
        internal static void Setup()
        {
            BepInEx.PluginInfo info;
            // A listed plugin with no Instance has no assembly to search, so it is treated like a
            // missing one.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null)
            {
                return;
            }

            try
            {
                Assembly asm = info.Instance.GetType().Assembly;
                Type ext = asm.GetType("EpicLoot.ItemDataExtensions");

                MethodInfo isMagic = ext?.GetMethod("UseMagicBackground", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(ItemDrop.ItemData) }, null);
                MethodInfo color = ext?.GetMethod("GetRarityColor", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(ItemDrop.ItemData) }, null);
                MethodInfo sprite = asm.GetType("EpicLoot.EpicLoot")?.GetMethod("GetMagicItemBgSprite",
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                // All three are needed together. Binding only some of them would leave Paint
                // calling a null delegate.
                if (isMagic == null || color == null || sprite == null)
                {
                    Plugin.Log.LogWarning("Epic Loot " + info.Metadata.Version + ": its item backgrounds were not found, " +
                        "so the preview shows magic items without their rarity colour.");
                    return;
                }

                // CreateDelegate throws if a found method's signature does not match the Func
                // type. The catch below handles that.
                s_isMagic = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), isMagic);
                s_color = (Func<ItemDrop.ItemData, Color>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, Color>), color);
                s_sprite = (Func<Sprite>)Delegate.CreateDelegate(typeof(Func<Sprite>), sprite);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not bind Epic Loot's item backgrounds: " + ex.Message);
                // Clears the one field Active tests, so a partial bind stops at the first delegate
                // and never yields a half-working host.
                s_isMagic = null;
            }
        }

        /// <summary>
        /// Magic items wear their rarity background, and everything else wears none. If a call into Epic Loot
        /// throws, the backgrounds are switched off for the rest of the session.
        /// </summary>
        internal static void Paint(Image background, ItemDrop.ItemData item)
        {
            if (background == null)
            {
                return;
            }

            bool magic = false;
            // A null item or an inactive host leaves magic false, and the box is then hidden
            // below.
            if (Active && item != null)
            {
                try
                {
                    magic = s_isMagic(item);
                    if (magic)
                    {
                        Sprite bg = s_sprite();
                        // Only assigns when the sprite differs, which avoids dirtying the Image on
                        // every paint.
                        if (background.sprite != bg)
                        {
                            background.sprite = bg;
                        }

                        background.color = s_color(item);
                    }
                }
                catch (Exception ex)
                {
                    s_failed = true;
                    magic = false;
                    Plugin.Log.LogWarning("Epic Loot's item background failed, switched off for this session: " + ex.Message);
                }
            }

            // Touches the GameObject only when the state changes. This runs on every paint,
            // including after a failure, so the box is hidden when any call throws.
            if (background.gameObject.activeSelf != magic)
            {
                background.gameObject.SetActive(magic);
            }
        }
    }
}
