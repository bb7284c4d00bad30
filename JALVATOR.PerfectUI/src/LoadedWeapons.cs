using System;
using BepInEx.Logging;
using HarmonyLib;

namespace JALVATOR.PerfectUI {
  // A weapon that needs reloading keeps its loaded state when it is unequipped and worn again. The
  // flag lives on the item's custom data and is cleared when the weapon fires.
  [HarmonyPatch]
  internal static class LoadedWeapons {
    const string Key = "jalvator.perfectui.loaded";
    static bool _failed;

    static bool Reloads(ItemDrop.ItemData item) {
      return item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_requiresReload;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetWeaponLoaded))]
    static void Mark(Player __instance, ItemDrop.ItemData weapon) {
      // Only the local player's reloading weapons are marked.
      if (weapon == null || !ModConfig.KeepWeaponsLoaded.Value || __instance != Player.m_localPlayer) return;
      if (!Reloads(weapon)) return;
      if (weapon.m_customData == null) weapon.m_customData = new System.Collections.Generic.Dictionary<string, string>();
      weapon.m_customData[Key] = "1";
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    static void Fired(Attack __instance) {
      // The flag goes as soon as the shot triggers, so a weapon put away after firing needs
      // reloading as usual.
      if (!__instance.m_requiresReload || __instance.m_character == null || __instance.m_character != Player.m_localPlayer) return;
      __instance.m_weapon?.m_customData?.Remove(Key);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static void Restore(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
      if (!__result || item == null || !ModConfig.KeepWeaponsLoaded.Value) return;
      try {
        if (!(__instance is Player player) || player != Player.m_localPlayer) return;
        if (!Reloads(item) || item.m_customData == null || !item.m_customData.ContainsKey(Key)) return;
        // If the item is already the loaded weapon there is nothing to restore. Nothing happens
        // while the player has no network view or ZDO.
        if (player.m_weaponLoaded == item || player.m_nview == null || player.m_nview.GetZDO() == null) return;
        // The weapon was loaded when it was put away: drop the queued reload and mark it loaded again.
        player.m_actionQueue.RemoveAll(a => a.m_type == Player.MinorActionData.ActionType.Reload);
        // Its postfix Mark writes the flag again, so the weapon stays marked.
        player.SetWeaponLoaded(item);
      } catch (Exception e) {
        if (!_failed) PerfectUIPlugin.Log.LogWarning("Restoring a loaded weapon failed: " + e);
        _failed = true;
      }
    }
  }
}
