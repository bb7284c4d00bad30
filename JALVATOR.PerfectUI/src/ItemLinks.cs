using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI {
  // A one-handed weapon and a shield can be paired by dropping one on the other in the inventory while
  // the link key is held. A pair is equipped and unequipped together, and each paired item carries a
  // coloured frame in the grid.
  //
  // The link is one shared value on both items: a shield can pair with several weapons, a weapon with
  // one shield. While the link key is held and a weapon or shield is being dragged, every item it may
  // pair with is marked.
  [HarmonyPatch]
  internal static class ItemLinks {
    /// <summary>
    /// Key in each item's custom data. Both items of a pair carry the same value,
    /// "&lt;id&gt;|&lt;palette index&gt;", and so share one frame colour.
    /// </summary>
    const string DataKey = "jalvator.perfectui.link";
    const string LastKey = "jalvator.perfectui.linklast"; // the weapon of a group that was equipped last
    const string FrameName = "JALVATOR_PerfectUI_LinkFrame";
    const string HintName = "JALVATOR_PerfectUI_LinkHint";

    static readonly Color[] Palette = {
      new Color(0.40f, 0.66f, 0.64f, 0.95f),
      new Color(0.74f, 0.50f, 0.54f, 0.95f),
      new Color(0.58f, 0.68f, 0.44f, 0.95f),
      new Color(0.50f, 0.60f, 0.80f, 0.95f),
      new Color(0.78f, 0.66f, 0.40f, 0.95f),
      new Color(0.64f, 0.54f, 0.76f, 0.95f),
      new Color(0.76f, 0.54f, 0.42f, 0.95f),
      new Color(0.62f, 0.66f, 0.70f, 0.95f)
    };
    // The mark on an item the dragged one may pair with.
    static readonly Color HintFill = new Color(1f, 0.72f, 0.36f, 0.22f);
    static readonly Color HintLine = new Color(1f, 0.76f, 0.4f);
    // Reused across the per-frame refreshes, so the mark does not cost an allocation per grid per frame.
    static readonly Dictionary<string, ItemDrop.ItemData> First = new Dictionary<string, ItemDrop.ItemData>();
    /// <summary>
    /// Values found on two pairable items. Only these count as a whole pair and get a frame; a
    /// value on one item alone gets none.
    /// </summary>
    static readonly HashSet<string> Whole = new HashSet<string>();
    // The frames each grid shows, so the ones no longer needed are hidden.
    static readonly Dictionary<InventoryGrid, List<GameObject>> Shown = new Dictionary<InventoryGrid, List<GameObject>>();
    /// <summary>
    /// The frames and marks wanted in this refresh. Any frame in Shown that is not in this list is
    /// hidden.
    /// </summary>
    static readonly List<GameObject> Now = new List<GameObject>();
    /// <summary>
    /// Scratch list filled by Others. A caller must be done with its contents before the next call
    /// that passes it.
    /// </summary>
    static readonly List<ItemDrop.ItemData> Members = new List<ItemDrop.ItemData>();

    static bool Weapon(ItemDrop.ItemData i) {
      return i?.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    static bool Shield(ItemDrop.ItemData i) {
      return i?.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    static bool Pairable(ItemDrop.ItemData a, ItemDrop.ItemData b) {
      return a != null && b != null && a != b
          && ((Weapon(a) && Shield(b)) || (Shield(a) && Weapon(b)));
    }

    // The item's link value, or null when it carries none.
    static string ValueOf(ItemDrop.ItemData item) {
      string value;
      // A value that is present but empty counts as no link.
      return item?.m_customData != null && item.m_customData.TryGetValue(DataKey, out value) && !string.IsNullOrEmpty(value) ? value : null;
    }

    // The palette index is the number after the last separator; the rest of the value is the pair's id.
    static int ColourOf(string value) {
      // For "abc|6" this gives 6, and for "abc|11" it gives 3 because the index wraps round the
      // eight colours. A value with no separator, or no digits after it, gives 0.
      int bar = value.LastIndexOf('|');
      int index = 0;
      // The i > 0 test stops the loop when there is no separator, because bar is then -1.
      for (int i = bar + 1; i > 0 && i < value.Length; i++) {
        char c = value[i];
        if (c < '0' || c > '9') break;
        index = index * 10 + (c - '0');
      }
      return index % Palette.Length;
    }

    // The items paired with this one; empty when it carries no link.
    static List<ItemDrop.ItemData> Others(Inventory inventory, ItemDrop.ItemData item, List<ItemDrop.ItemData> into) {
      into.Clear();
      string value = ValueOf(item);
      if (value == null || inventory == null) return into;
      List<ItemDrop.ItemData> all = inventory.GetAllItems();
      for (int i = 0; i < all.Count; i++) {
        ItemDrop.ItemData other = all[i];
        // Pairable keeps two weapons that share one shield's value out of each other's partners.
        if (other != item && ValueOf(other) == value && Pairable(item, other)) into.Add(other);
      }
      return into;
    }

    // The item's link value, only while a partner carrying the same value is in the inventory.
    static string GroupOf(Inventory inventory, ItemDrop.ItemData item) {
      string value = ValueOf(item);
      if (value == null || inventory == null) return null;
      List<ItemDrop.ItemData> all = inventory.GetAllItems();
      // Only a weapon-shield match counts. Two weapons left with the same value after their shield
      // has gone do not make a group.
      for (int i = 0; i < all.Count; i++)
        if (all[i] != item && ValueOf(all[i]) == value && Pairable(item, all[i])) return value;
      return null;
    }

    static void Unlink(Inventory inventory, ItemDrop.ItemData weapon, ItemDrop.ItemData shield) {
      weapon.m_customData?.Remove(DataKey);
      weapon.m_customData?.Remove(LastKey);
      // The shield keeps its value while another weapon still shares it, so that pair keeps its
      // link and colour.
      if (Others(inventory, shield, Members).Count == 0) shield.m_customData?.Remove(DataKey);
    }

    // A weapon takes no second shield: it may be linked only while it is unpaired or already paired with
    // this shield.
    static bool Allowed(Inventory inventory, ItemDrop.ItemData a, ItemDrop.ItemData b) {
      if (!Pairable(a, b)) return false;
      ItemDrop.ItemData weapon = Weapon(a) ? a : b;
      ItemDrop.ItemData shield = Weapon(a) ? b : a;
      string group = GroupOf(inventory, weapon);
      // This is also true when both items are already in the same group, so dropping again unlinks
      // them.
      return group == null || group == GroupOf(inventory, shield);
    }

    static void Toggle(Inventory inventory, ItemDrop.ItemData a, ItemDrop.ItemData b) {
      ItemDrop.ItemData weapon = Weapon(a) ? a : b;
      ItemDrop.ItemData shield = Weapon(a) ? b : a;
      // GroupOf rather than ValueOf: a shield whose value no item in the inventory shares counts
      // as unpaired and gets a new value.
      string existing = GroupOf(inventory, shield);
      // Both items are already in the same group, so the drop unlinks them.
      if (existing != null && GroupOf(inventory, weapon) == existing) {
        Unlink(inventory, weapon, shield);
        return;
      }
      if (weapon.m_customData == null) weapon.m_customData = new Dictionary<string, string>();

      // A shield that is already paired shares its value, and so its colour, with the new weapon;
      // otherwise the pair gets a new value with a colour no other pair uses, where one is left.
      if (existing != null) {
        weapon.m_customData[DataKey] = existing;
        return;
      }
      // Colours of the groups that are whole in this inventory. Lone leftover values do not
      // reserve a colour.
      HashSet<int> used = new HashSet<int>();
      foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
        string value = GroupOf(inventory, item);
        if (value != null) used.Add(ColourOf(value));
      }
      List<int> free = new List<int>();
      for (int i = 0; i < Palette.Length; i++) if (!used.Contains(i)) free.Add(i);
      // When all eight colours are taken, one is repeated at random.
      int colour = free.Count > 0 ? free[UnityEngine.Random.Range(0, free.Count)] : UnityEngine.Random.Range(0, Palette.Length);
      // Ten hex digits of a GUID form the id. The '|' must stay in front of the index for
      // ColourOf.
      string link = Guid.NewGuid().ToString("N").Substring(0, 10) + "|" + colour;
      if (shield.m_customData == null) shield.m_customData = new Dictionary<string, string>();
      weapon.m_customData[DataKey] = link;
      shield.m_customData[DataKey] = link;
    }

    static bool KeyHeld() {
      KeyboardShortcut key = ModConfig.LinkKey.Value;
      // With no main key set, the link key never counts as held, so no drop links and no item is
      // marked.
      if (key.MainKey == KeyCode.None) return false;
      // Every modifier must be held as well. Any failure while reading input counts as not held.
      try {
        if (!ZInput.GetKey(key.MainKey)) return false;
        foreach (KeyCode modifier in key.Modifiers) if (!ZInput.GetKey(modifier)) return false;
        return true;
      } catch { return false; }
    }

    static ItemDrop.ItemData Dragged(InventoryGui gui, Inventory player) {
      // Only a drag out of the player's own inventory can pair.
      if (gui == null || gui.m_dragGo == null || gui.m_dragItem == null || gui.m_dragInventory != player) return null;
      return KeyHeld() ? gui.m_dragItem : null;
    }

    // A drag dropped with the link key held links the pair instead of moving the item.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    [HarmonyPriority(Priority.High)]
    static bool LinkOnDrop(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item) {
      try {
        // Returning true lets the game handle the drop as usual.
        if (!ModConfig.LinkItems.Value || Player.m_localPlayer == null || grid == null) return true;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (grid.GetInventory() != inventory) return true;
        ItemDrop.ItemData dragged = Dragged(__instance, inventory);
        // The target must be in the player's inventory too, so both items of a pair live there.
        if (dragged == null || !Pairable(dragged, item) || !inventory.ContainsItem(item)) return true;

        // A drop that Allowed refuses is still used up: the drag ends and neither item moves.
        if (Allowed(inventory, dragged, item)) Toggle(inventory, dragged, item);
        __instance.SetupDragItem(null, null);
        inventory.Changed();
        // False skips the original OnSelectedItem, so nothing is moved or swapped.
        return false;
      } catch (Exception e) {
        // Only the first failure is logged. The flag is shared by every patch in this class.
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Linking items failed: " + e);
        _failed = true;
        return true;
      }
    }

    static bool _failed;

    // After the grid redraws, the frames and marks are put on the slots that need them; each is a child
    // of the slot element.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    static void Frames(InventoryGrid __instance) {
      try {
        List<GameObject> shown;
        if (!Shown.TryGetValue(__instance, out shown)) Shown[__instance] = shown = new List<GameObject>();
        Now.Clear();

        Inventory inventory = __instance.m_inventory;
        Player player = Player.m_localPlayer;
        if (ModConfig.LinkItems.Value && inventory != null && player != null && inventory == player.GetInventory()) {
          List<ItemDrop.ItemData> all = inventory.GetAllItems();
          // Every value first, then each item checked against its own value: the pair's partner may sit later in the grid.
          First.Clear();
          Whole.Clear();
          for (int i = 0; i < all.Count; i++) {
            string value = ValueOf(all[i]);
            if (value == null) continue;
            ItemDrop.ItemData previous;
            // A value becomes whole only when a later item can pair with the first item seen
            // carrying it.
            if (First.TryGetValue(value, out previous)) { if (Pairable(previous, all[i])) Whole.Add(value); }
            else First[value] = all[i];
          }
          ItemDrop.ItemData dragged = Dragged(InventoryGui.instance, inventory);
          int width = inventory.GetWidth();
          int height = inventory.GetHeight();

          for (int i = 0; i < all.Count; i++) {
            ItemDrop.ItemData item = all[i];
            // An item outside the grid's width and height has no slot element to draw on.
            if (item.m_gridPos.y >= height || item.m_gridPos.x >= width) continue;
            string value = ValueOf(item);
            bool paired = value != null && Whole.Contains(value);
            bool hint = dragged != null && Pairable(dragged, item) && Allowed(inventory, dragged, item);
            if (!paired && !hint) continue;

            InventoryElement element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null) continue;

            if (paired) {
              GameObject mark = Mark(element, FrameName, false);
              // Both items of a pair share one value, so they get the same palette colour.
              mark.GetComponentInChildren<Image>(true).color = Palette[ColourOf(value)];
              OverEquipped(element, mark.transform);
              Now.Add(mark);
            }
            if (hint) Now.Add(Mark(element, HintName, true));
          }
        }

        // Frames shown last time but not needed now are hidden. Entries whose objects were
        // destroyed are null and skipped.
        for (int i = 0; i < shown.Count; i++) if (shown[i] != null && !Now.Contains(shown[i])) shown[i].SetActive(false);
        for (int i = 0; i < Now.Count; i++) if (!Now[i].activeSelf) Now[i].SetActive(true);
        shown.Clear();
        shown.AddRange(Now);
      } catch (Exception e) {
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Linked item frames failed: " + e);
        _failed = true;
      }
    }

    // Keeps the frame drawn just above the slot's "equiped" highlight.
    static void OverEquipped(InventoryElement element, Transform frame) {
      Transform equipped = element.m_equiped != null ? element.m_equiped.transform : element.transform.Find("equiped");
      if (equipped == null || equipped.parent != element.transform) return;
      // With equipped at index 3 and the frame at 0, want is 3. Moving the frame shifts equipped
      // down to 2, so the frame lands just above it.
      int want = equipped.GetSiblingIndex() + (frame.GetSiblingIndex() >= equipped.GetSiblingIndex() ? 1 : 0);
      if (frame.GetSiblingIndex() != want) frame.SetSiblingIndex(want);
    }

    // The frame or hint mark of a slot element, created once and reused as the grid redraws.
    static GameObject Mark(InventoryElement element, string name, bool hint) {
      Transform existing = element.transform.Find(name);
      if (existing != null) return existing.gameObject;

      RectTransform frame = Look.Ui.Stretch(Look.Ui.Rect(name, element.transform), 1f, 1f, 1f, 1f);
      // Put first so it is drawn under the slot's other children. OverEquipped then lifts a pair
      // frame above the equipped highlight.
      frame.SetAsFirstSibling();
      Look.Revert.Own(frame.gameObject);
      if (hint) {
        // An orange wash with a thin outline.
        Look.Widgets.RoundedImage(frame, HintFill, 6f, false);
        Image wire = Look.Ui.Image(Look.Ui.Stretch(Look.Ui.Rect("Outline", frame), 0f, 0f, 0f, 0f), Look.Sprites.RoundedOutline, HintLine);
        wire.pixelsPerUnitMultiplier = 2f;
        wire.raycastTarget = false;
      } else {
        // A rounded outline, tinted with the pair's colour by the caller.
        Image wire = Look.Ui.Image(frame, Look.Sprites.RoundedOutline, Color.white);
        wire.type = Image.Type.Sliced;
        wire.pixelsPerUnitMultiplier = 1.5f;
        wire.raycastTarget = false;
      }
      frame.gameObject.SetActive(false); // the update turns it on
      return frame.gameObject;
    }

    // Equipping a linked item equips its partner too. Equipping a weapon marks it as the group's last
    // worn weapon; equipping a shield brings back that weapon, or the first partner when none is marked.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static void NoteEquip(ItemDrop.ItemData item, out ItemDrop.ItemData __state) {
      // The outer value is kept in __state, so nested EquipItem calls restore it in the postfix.
      __state = equippingNow;
      equippingNow = item;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static void EquipPartner(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result, ItemDrop.ItemData __state) {
      // This is restored before any early return, so a nested call never leaves its own item
      // behind.
      equippingNow = __state;
      // The partner's own EquipItem call, made below with equipping set, stops here.
      if (equipping || !__result || !ModConfig.LinkItems.Value || item == null) return;
      try {
        if (!(__instance is Player player) || player != Player.m_localPlayer) return;
        Inventory inventory = player.GetInventory();
        // A new list, because the loop below fills Members through Others.
        List<ItemDrop.ItemData> partners = Others(inventory, item, new List<ItemDrop.ItemData>());
        if (partners.Count == 0) return;

        ItemDrop.ItemData target;
        if (Weapon(item)) {
          // Only the weapon worn now is marked; the rest of the group loses the mark.
          foreach (ItemDrop.ItemData other in Others(inventory, partners[0], Members)) other.m_customData?.Remove(LastKey);
          item.m_customData[LastKey] = "1";
          target = partners[0];
        } else {
          target = null;
          foreach (ItemDrop.ItemData partner in partners) {
            // When a partner is already worn, the worn weapon stays as it is.
            if (player.IsItemEquiped(partner)) return;
            // The first partner is used unless a later one carries the last-worn mark.
            if (target == null || (partner.m_customData != null && partner.m_customData.ContainsKey(LastKey))) target = partner;
          }
        }
        if (target == null || player.IsItemEquiped(target)) return;
        equipping = true;
        player.EquipItem(target, triggerEquipEffects);
      } catch (Exception e) {
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Equipping the linked item failed: " + e);
        _failed = true;
      } finally {
        // Cleared even after a failure, or no linked item would equip its partner again.
        equipping = false;
      }
    }

    // Links whose partner has left are cleared only after an inventory has changed: the player's own
    // when it changed, and the open container's when any other inventory changed.
    static bool _playerChanged;
    static bool _containerChanged;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    static void NoteChange(Inventory __instance) {
      Player player = Player.m_localPlayer;
      if (player == null) return;
      if (__instance == player.GetInventory()) _playerChanged = true;
      else _containerChanged = true;
    }

    internal static void Tick() {
      // Nothing has changed since the last call, so there is nothing to check.
      if (!_playerChanged && !_containerChanged) return;
      try {
        Player player = Player.m_localPlayer;
        if (player == null || !ModConfig.LinkItems.Value) return;

        if (_playerChanged) {
          Inventory inventory = player.GetInventory();
          List<ItemDrop.ItemData> all = inventory.GetAllItems();
          for (int i = 0; i < all.Count; i++) {
            ItemDrop.ItemData item = all[i];
            if (ValueOf(item) == null || GroupOf(inventory, item) != null) continue;
            // ValueOf is non-null here, so m_customData is too.
            item.m_customData.Remove(DataKey);
            item.m_customData.Remove(LastKey); // the mark of having been worn goes with the partner
          }
        }
        // Items put into a container lose their link; tombstones keep theirs.
        Container current = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
        if (_containerChanged && current != null && current.GetComponent<TombStone>() == null && current.GetInventory() != null) {
          bool removed = false;
          List<ItemDrop.ItemData> items = current.GetInventory().GetAllItems();
          for (int i = 0; i < items.Count; i++) {
            ItemDrop.ItemData item = items[i];
            if (ValueOf(item) == null) continue;
            // Only the link key decides whether the container is reported as changed.
            removed |= item.m_customData.Remove(DataKey);
            item.m_customData.Remove(LastKey);
          }
          // This sets _containerChanged again through NoteChange. The finally below clears it, so
          // the pass does not repeat.
          if (removed) current.GetInventory().Changed();
        }
      } catch (Exception e) {
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Undoing a broken pair failed: " + e);
        _failed = true;
      } finally {
        // Cleared on every path, including when there is no player or linking is off, so changes
        // made then are never checked.
        _playerChanged = _containerChanged = false;
      }
    }

    // Guards against the partner's own equip and unequip calls re-entering the patches.
    static bool equipping;
    static bool unequipping;
    // The item whose EquipItem call is on the stack: unequipping a partner on the way to equipping
    // another member of the same group does not unequip the rest of the group.
    static ItemDrop.ItemData equippingNow;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static void WasWorn(Humanoid __instance, ItemDrop.ItemData item, out bool __state) {
      // Records whether the item was worn before the call. The postfix acts only on a real
      // unequip.
      __state = item != null && __instance == Player.m_localPlayer && __instance.IsItemEquiped(item);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static void UnequipPartner(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __state) {
      if (!__state || unequipping || equipping || !ModConfig.LinkItems.Value) return;
      try {
        // The item is still worn, so nothing was actually taken off.
        if (!(__instance is Player player) || player.IsItemEquiped(item)) return;
        Inventory inventory = player.GetInventory();
        string group = GroupOf(inventory, item);
        if (group == null) return;
        // Another member of the same group is being equipped in its place.
        if (equippingNow != null && equippingNow != item && GroupOf(inventory, equippingNow) == group) return;

        // Stops the partners' own UnequipItem calls from running this patch again.
        unequipping = true;
        List<ItemDrop.ItemData> partners = Others(inventory, item, new List<ItemDrop.ItemData>());
        for (int i = 0; i < partners.Count; i++)
          if (player.IsItemEquiped(partners[i])) player.UnequipItem(partners[i], triggerEquipEffects);
      } catch (Exception e) {
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Unequipping the linked item failed: " + e);
        _failed = true;
      } finally {
        unequipping = false;
      }
    }
  }
}
