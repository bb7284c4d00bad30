using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Chooses how a worn armour piece or cape is drawn. When the player has picked a look for a
    /// slot, the body shows that look instead of the worn item.
    ///
    /// Choosing nothing is the default: the worn piece dresses the body, exactly as vanilla does.
    /// A save can still carry the "hide it" word, in which case nothing is drawn in that slot.
    ///
    /// It rides the visual alone: the piece keeps its vanilla item and its stats.
    /// </summary>
    [HarmonyPatch]
    internal static class Appearance
    {
        /// <summary>Holds the chosen look for each slot, one entry per slot, "" for the default. Kept in
        /// the player's custom data, so per character.</summary>
        internal const string Key = "JALVATOR_EquipmentSlots_look";
        /// <summary>The look that draws a slot with nothing in it.</summary>
        internal const string HiddenValue = "-";
        // Separates a look's variant from its prefab name.
        private const char VariantMark = '#';

        /// <summary>
        /// The order here is the order of the parts in the stored look string. Reordering it makes
        /// saved looks apply to different slots.
        /// </summary>
        internal static readonly SlotKind[] Kinds =
        {
            SlotKind.Helmet, SlotKind.Chest, SlotKind.Legs, SlotKind.Cape
        };

        /// <summary>
        /// The rank of an FW_/SP_ copy of an item. A crafted prefab ranks 0 and anything else 1; the
        /// best-ranked prefab under an item name is the one a look is drawn through. Cached per
        /// ObjectDB: keyed on its identity and counts, because items and recipes are added at runtime.
        /// </summary>
        private const int GhostRank = 2;
        private static ObjectDB s_realDb;
        private static readonly Dictionary<string, GameObject> RealByName = new Dictionary<string, GameObject>();
        /// <summary>
        /// These counts start at -1 and the cached database starts null, so the first call to Real
        /// always builds the cache.
        /// </summary>
        private static int s_realItems = -1, s_realRecipes = -1;
        private static readonly HashSet<GameObject> Crafted = new HashSet<GameObject>();

        /// <summary>A look: the item that draws it, and which of its variants.</summary>
        internal struct Look
        {
            internal GameObject Prefab;
            internal int Variant;

            internal Look(GameObject prefab, int variant)
            {
                Prefab = prefab;
                Variant = variant;
            }

            /// <summary>
            /// Two looks with no prefab count as the same whatever their variants are, because a
            /// null prefab draws nothing to vary.
            /// </summary>
            internal bool Same(Look other) =>
                Prefab == other.Prefab && (Prefab == null || Variant == other.Variant);

            /// <summary>The word this look is stored under: the prefab's name, plus the variant when
            /// there is one.</summary>
            internal string Value =>
                Prefab == null ? null : Variant > 0 ? Prefab.name + VariantMark + Variant : Prefab.name;
        }

        /// <summary>Which appearance slot a worn item's look goes in.</summary>
        internal static int IndexOf(SlotKind kind) => Array.IndexOf(Kinds, kind);

        /// <summary>The chosen look's prefab, or null for the default. A stale name -- an item removed
        /// since the pick -- reads as the default.</summary>
        internal static GameObject Chosen(Player player, int index) => ChosenLook(player, index).Prefab;

        /// <summary>The chosen look's prefab and variant.</summary>
        internal static Look ChosenLook(Player player, int index)
        {
            string value = ChosenName(player, index);
            // The hide word and an unset slot both come back as a look with no prefab. IsHidden
            // tells them apart.
            if (value == null || value == HiddenValue || ObjectDB.instance == null) return default(Look);
            // A look may carry its variant -- see VariantMark.
            int variant = 0, mark = value.LastIndexOf(VariantMark);
            // A '#' at the very start is not taken as a variant mark. Text after the mark that is
            // not a number leaves the whole value as the prefab name.
            if (mark > 0 && int.TryParse(value.Substring(mark + 1), out int parsed))
            {
                variant = parsed;
                value = value.Substring(0, mark);
            }
            GameObject picked = ObjectDB.instance.GetItemPrefab(value);
            // An FW_/SP_ copy is drawn through the best-ranked prefab of the same item name.
            GameObject real = Real(picked);
            // Rank reads the crafted set that Real has just refreshed, so Real has to run before
            // Rank here.
            GameObject fixedUp = picked != null && Rank(picked) == GhostRank ? (real ?? picked) : picked;
            // VariantCount is never below 1, so the range stays valid even with no prefab. For a
            // cape with 5 variants and 3 icons, a stored "#7" is drawn as variant 2.
            return new Look(fixedUp, Mathf.Clamp(variant, 0, VariantCount(fixedUp) - 1));
        }

        /// <summary>Whether the player picked to show the slot with nothing drawn.</summary>
        internal static bool IsHidden(Player player, int index) => ChosenName(player, index) == HiddenValue;

        private static string ChosenName(Player player, int index)
        {
            if (player == null || player.m_customData == null || index < 0 ||
                !player.m_customData.TryGetValue(Key, out string all))
                return null;
            string[] parts = all.Split('|');      // "" parts are unset slots
            // An index past the stored parts reads as the default, so a shorter saved string
            // leaves the later slots unset.
            return index < parts.Length && parts[index].Length > 0 ? parts[index] : null;
        }

        /// <summary>How many variants there are to draw this item: a cape's variants that have an
        /// icon, and 1 for everything else.</summary>
        private static int VariantCount(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData.m_shared : null;
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder || shared.m_icons == null)
                return 1;
            return Mathf.Max(1, Mathf.Min(shared.m_variants, shared.m_icons.Length));
        }

        internal static void Set(Player player, int index, string prefab)
        {
            // Only indexes inside Kinds are accepted, so the rebuilt string always has one part
            // per slot.
            if (player == null || index < 0 || index >= Kinds.Length) return;
            string[] parts = new string[Kinds.Length];
            // The other slots are copied as stored, including the hide word, so only the one slot
            // changes.
            for (int i = 0; i < parts.Length; i++) parts[i] = ChosenName(player, i) ?? "";
            parts[index] = prefab ?? "";
            string joined = String.Join("|", parts);
            // Four slots always join with three separators, so this is empty only when every slot
            // is unset. The key is then removed, and Dress leaves vanilla alone.
            if (joined.Replace("|", "").Length == 0)
                player.m_customData.Remove(Key);
            else
                player.m_customData[Key] = joined;
            // Drawn now rather than at the next save load.
            if (player.m_visEquipment != null)
                player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>Helmet, chest, legs or cape, by the item worn there; None for anything else.</summary>
        internal static SlotKind KindOf(ItemDrop.ItemData item)
        {
            switch (item?.m_shared?.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return SlotKind.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return SlotKind.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return SlotKind.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return SlotKind.Cape;
                default: return SlotKind.None;
            }
        }

        /// <summary>
        /// Every piece of gear the player knows about for this kind, in the game's own order
        /// from ObjectDB, and every variant each one of them draws. Only items with an icon
        /// count, and each item name is listed once.
        /// </summary>
        internal static List<Look> Known(Player player, SlotKind kind, List<Look> into)
        {
            into.Clear();
            ObjectDB db = ObjectDB.instance;
            if (player == null || db == null) return into;
            var names = new HashSet<string>();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData.m_shared : null;
                // KindOf puts a slot-kind filter in front of the icon, known-material and name
                // checks.
                if (shared == null || KindOf(drop.m_itemData) != kind) continue;
                if (shared.m_icons == null || shared.m_icons.Length == 0) continue;
                if (!player.m_knownMaterial.Contains(shared.m_name)) continue;
                // Only the first prefab in database order is listed for each item name; Real then
                // picks the prefab that draws it.
                if (!names.Add(shared.m_name)) continue;

                // Listed through the best-ranked prefab of its item name.
                GameObject owned = Real(go) ?? go;
                // A non-cape gives exactly one entry, with variant 0.
                int ways = VariantCount(owned);
                for (int way = 0; way < ways; way++)
                    into.Add(new Look(owned, way));
            }
            return into;
        }

        /// <summary>The best-ranked prefab under this prefab's item name -- a crafted one before a
        /// plain one, a plain one before an FW_/SP_ copy -- or the prefab itself when its name is not
        /// found; null for anything that is not an item.</summary>
        private static GameObject Real(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || ObjectDB.instance == null) return null;
            ObjectDB db = ObjectDB.instance;
            // The cache is rebuilt when the database instance changes or its item or recipe count
            // changes.
            if (db != s_realDb || db.m_items.Count != s_realItems || db.m_recipes.Count != s_realRecipes)
            {
                s_realDb = db; s_realItems = db.m_items.Count; s_realRecipes = db.m_recipes.Count;
                Crafted.Clear();
                foreach (Recipe recipe in db.m_recipes)
                    if (recipe != null && recipe.m_item != null) Crafted.Add(recipe.m_item.gameObject);
                RealByName.Clear();
                foreach (GameObject candidate in db.m_items)
                {
                    ItemDrop cd = candidate != null ? candidate.GetComponent<ItemDrop>() : null;
                    string n = cd?.m_itemData?.m_shared?.m_name;
                    if (n == null) continue;
                    // A lower rank wins. When two prefabs have the same rank, the first one in
                    // database order stays.
                    if (!RealByName.TryGetValue(n, out GameObject held) || Rank(candidate) < Rank(held))
                        RealByName[n] = candidate;   // a crafted prefab outranks anything else under that name
                }
            }
            // A prefab whose name is not in the database maps to itself.
            return RealByName.TryGetValue(drop.m_itemData.m_shared.m_name, out GameObject real) ? real : prefab;
        }

        private static int Rank(GameObject prefab)
        {
            // This reads the crafted set without refreshing it, so it is only correct after Real
            // has run.
            if (Crafted.Contains(prefab)) return 0;
            string n = prefab.name;
            return n.StartsWith("FW_", StringComparison.Ordinal) || n.StartsWith("SP_", StringComparison.Ordinal) ? GhostRank : 1;
        }

        /// <summary>Sets the slot's look from a worn item: which prefab draws it and which variant.</summary>
        internal static bool TakeLookOf(Player player, ItemDrop.ItemData item)
        {
            int index = IndexOf(KindOf(item));
            // KindOf returns None for a null item, which gives index -1, so the check returns
            // before item is dereferenced.
            if (player == null || index < 0 || item.m_dropPrefab == null) return false;
            int variant = Mathf.Clamp(item.m_variant, 0, VariantCount(item.m_dropPrefab) - 1);
            Set(player, index, new Look(item.m_dropPrefab, variant).Value);
            return true;
        }

        /// <summary>The icon of a look's variant, clamped to the icons the item has.</summary>
        internal static Sprite Icon(Look look)
        {
            ItemDrop drop = look.Prefab != null ? look.Prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            // A variant past the last icon shows the last icon, and one below zero shows the
            // first.
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(look.Variant, 0, icons.Length - 1)] : null;
        }

        /// <summary>The name a prefab is drawn under.</summary>
        internal static string DisplayName(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Anything that is not an item shows as an empty name.
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "";
        }

        // The in-world look, chosen in the character menu. The worn item still supplies every
        // stat; this only decides what the body is drawn in.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        [HarmonyPostfix]
        private static void Dress(Humanoid __instance, VisEquipment visEq)
        {
            // A player with no stored looks returns here, so vanilla's dressing stands untouched.
            if (!Plugin.Active || visEq == null || !(__instance is Player player) ||
                player.m_customData == null || !player.m_customData.ContainsKey(Key))
                return;

            // A failure is logged instead of thrown out of vanilla's setup. Slots dressed before
            // the failure keep their new look.
            try
            {
                for (int i = 0; i < Kinds.Length; i++)
                {
                    // An unset slot is drawn from the worn item, exactly as vanilla does; only a slot
                    // the player has picked a look for draws from it.
                    Look look = ChosenLook(player, i);
                    GameObject prefab = look.Prefab;
                    // A stale prefab name also gives a null prefab but is not the hide word, so
                    // the worn item is drawn.
                    bool hidden = prefab == null && IsHidden(player, i);
                    if (prefab == null && !hidden) continue;   // no look, no hide word: worn item stands
                    // A hidden look draws hash 0, which VisEquipment treats as wearing nothing.
                    int hash = hidden ? 0 : prefab.name.GetStableHashCode();
                    // Kinds holds only four kinds, so the default branch is the cape.
                    switch (Kinds[i])
                    {
                        case SlotKind.Helmet:
                            visEq.SetHelmetItem(hash);
                            break;
                        case SlotKind.Chest:
                            visEq.SetChestItem(hash);
                            break;
                        case SlotKind.Legs:
                            visEq.SetLegItem(hash);
                            break;
                        default:
                            // The variant travels with the look.
                            visEq.SetShoulderItem(hash, hidden ? 0 : look.Variant, 1);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Dressing the chosen appearance failed: {e}");
            }
        }

    }
}
