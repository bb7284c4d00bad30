/*
 * Repairs every repairable worn item when the inventory opens at a crafting station that can
 * repair and that the player can use. While the option is on, the vanilla repair button and panels
 * are hidden at any crafting station. Where the button stays, a RepairHint component is added to
 * it once, swapping the vanilla tooltip for the mod's own tip. Remove destroys that component,
 * which turns the vanilla tooltip back on.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    [HarmonyPatch]
    internal static class AutoRepair
    {
        /// <summary>
        /// Reused scratch lists, cleared before and after each RepairAll so no items are kept
        /// between calls.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        private static readonly List<ItemDrop.ItemData> Repaired = new List<ItemDrop.ItemData>();

        internal static bool HidesButton => ModConfig.AutoRepair.Value && Player.m_localPlayer != null
            && Player.m_localPlayer.GetCurrentCraftingStation() != null;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static void Show_Postfix(InventoryGui __instance)
        {
            // Errors are logged, not thrown, so opening the inventory still completes.
            try { if (ModConfig.AutoRepair.Value) RepairAll(__instance); }
            catch (Exception error) { PerfectUIPlugin.Log.LogWarning("Auto-repair failed: " + error.Message); }
        }

        /// <summary>Kept from vanilla, minus the button, which the mod takes over.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRepair))]
        private static bool UpdateRepair_Prefix(InventoryGui __instance)
        {
            // Without a button there is nothing to hide or hook, so vanilla runs unchanged.
            if (__instance.m_repairButton == null) return true;
            if (HidesButton)
            {
                __instance.m_repairButton.gameObject.SetActive(false);
                __instance.m_repairPanel.gameObject.SetActive(false);
                __instance.m_repairPanelSelection.gameObject.SetActive(false);
                return false;
            }
            // The GetComponent check means repeated calls add the hint only once per button.
            if (__instance.m_repairButton.GetComponent<RepairHint>() == null)
                __instance.m_repairButton.gameObject.AddComponent<RepairHint>();
            return true;
        }

        /// <summary>Repairing one piece at a time, walking to the bench after each, is the archetype of the missing convenience.</summary>
        private static void RepairAll(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            // Returns quietly without a station, at one that cannot repair, or when CheckUsable
            // fails.
            if (station == null || !station.m_canRepair || !station.CheckUsable(player, false)) return;

            Worn.Clear();
            Repaired.Clear();
            player.GetInventory().GetWornItems(Worn);
            foreach (ItemDrop.ItemData item in Worn)
            {
                // Items that fail the inventory screen's CanRepair test keep their durability and
                // get no message.
                if (!gui.CanRepair(item)) continue;
                float max = item.GetMaxDurability();
                // Skill gain is the fraction of durability missing, so 25 of 100 left gives 0.75
                // and a full item gives 0.
                player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                item.m_durability = max;
                Repaired.Add(item);
            }
            Worn.Clear();
            if (Repaired.Count == 0) return;

            // The effect and the centre message play once per opening, however many items were
            // repaired, and each item then gets its own top-left line with its icon.
            station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, Translations.Get(Translations.Key.ItemsRepaired));
            foreach (ItemDrop.ItemData item in Repaired)
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$msg_repaired", Localization.instance.Localize(item.m_shared.m_name)), 0, item.GetIcon());
            Repaired.Clear();
        }

        internal static void Remove()
        {
            if (InventoryGui.instance != null && InventoryGui.instance.m_repairButton != null)
            {
                RepairHint hint = InventoryGui.instance.m_repairButton.GetComponent<RepairHint>();
                // Destroying the hint runs its OnDestroy, which re-enables the vanilla tooltip.
                if (hint != null) UnityEngine.Object.Destroy(hint);
            }
        }

        /// <summary>Shows the mod's own tip in place of the vanilla tooltip.</summary>
        private sealed class RepairHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private UITooltip _vanilla;

            private void Awake()
            {
                _vanilla = GetComponentInChildren<UITooltip>(true);
                // Disabled rather than removed, so OnDestroy can give it back.
                if (_vanilla != null) _vanilla.enabled = false;
            }

            private void OnDestroy()
            {
                if (_vanilla != null) _vanilla.enabled = true;
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                CategoryTip.Show(InventoryGui.instance, (RectTransform)transform,
                    Translations.Get(Translations.Key.AutoRepair), Translations.Get(Translations.Key.AutoRepairHint), false, false, false, null);
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                CategoryTip.Hide(transform);
            }

            /// <summary>
            /// Also hides the tip when the button is switched off, as when HidesButton applies, so
            /// it does not wait for a pointer exit.
            /// </summary>
            private void OnDisable()
            {
                CategoryTip.Hide(transform);
            }
        }
    }
}
