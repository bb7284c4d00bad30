/*
 * When the inventory opens with the setting on, the Show postfix calls RepairAll, which reads the
 * local player's current crafting station and stops unless that station can repair and passes
 * CheckUsable. It then restores every worn item the GUI accepts for repair and reports the result
 * once. The UpdateRepair prefix hides the repair button and its panels while HidesButton holds,
 * and otherwise attaches one RepairHint. That hint turns off the button's own UITooltip until
 * Remove destroys it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace JALVATOR.PerfectUI
{
    // Repairs all worn gear when the inventory opens at a station that can repair, and hides the
    // repair button there. Elsewhere the button gets a tooltip describing the option.
    [HarmonyPatch]
    static class AutoRepair
    {
        /// <summary>
        /// Scratch lists reused on every open; each is cleared before and after a pass so no item
        /// references stay between opens.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        static readonly List<ItemDrop.ItemData> Repaired = new List<ItemDrop.ItemData>();

        internal static bool HidesButton
        {
            // Unlike RepairAll, this does not check m_canRepair or CheckUsable, so the button is
            // hidden at any crafting station.
            get { return ModConfig.AutoRepair.Value && Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        static void Show_Postfix(InventoryGui __instance)
        {
            // The catch keeps a repair failure from propagating out of Show; only the message is
            // logged.
            try { if (ModConfig.AutoRepair.Value) RepairAll(__instance); }
            catch (Exception e) { PerfectUIPlugin.Log.LogWarning("Auto-repair failed: " + e.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
        static bool UpdateRepair_Prefix(InventoryGui __instance)
        {
            var button = __instance.m_repairButton;
            if (button == null) return true;
            if (HidesButton)
            {
                button.gameObject.SetActive(false);
                __instance.m_repairPanel.gameObject.SetActive(false);
                __instance.m_repairPanelSelection.gameObject.SetActive(false);
                // Returning false skips the game's UpdateRepair, so it cannot turn the button or
                // panels back on during this update.
                return false;
            }
            // This runs on every UpdateRepair call, so the GetComponent check keeps the button to
            // a single hint.
            if (button.GetComponent<RepairHint>() == null) button.gameObject.AddComponent<RepairHint>();
            return true;
        }

        static void RepairAll(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            CraftingStation bench = player != null ? player.GetCurrentCraftingStation() : null;
            if (bench == null || !bench.m_canRepair || !bench.CheckUsable(player, false)) return;

            Worn.Clear();
            Repaired.Clear();
            player.GetInventory().GetWornItems(Worn);
            foreach (ItemDrop.ItemData item in Worn)
                if (gui.CanRepair(item))
                {
                    float max = item.GetMaxDurability();
                    // The skill gain is the fraction of durability that was missing: an item at 30
                    // of 120 raises Crafting by 1 - 30/120 = 0.75.
                    player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                    item.m_durability = max;
                    Repaired.Add(item);
                }
            Worn.Clear();

            // With nothing repaired, no effect or message is shown.
            if (Repaired.Count == 0) return;
            bench.m_repairItemDoneEffects.Create(bench.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, Translations.Get(Translations.Key.ItemsRepaired));
            // One centre message in all, then one top-left line with the icon for each repaired
            // item.
            foreach (ItemDrop.ItemData item in Repaired)
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired", Localization.instance.Localize(item.m_shared.m_name)), 0, item.GetIcon());
            Repaired.Clear();
        }

        // Takes the tooltip helper off the repair button again.
        internal static void Remove()
        {
            if (InventoryGui.instance != null && InventoryGui.instance.m_repairButton != null)
            {
                RepairHint hint = InventoryGui.instance.m_repairButton.GetComponent<RepairHint>();
                // Destroying the hint runs its OnDestroy, which re-enables the vanilla tooltip.
                if (hint != null) UnityEngine.Object.Destroy(hint);
            }
        }

        // Replaces the vanilla tooltip on the repair button with a category tip.
        sealed class RepairHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            UITooltip _vanilla;

            void Awake()
            {
                // Turns off the vanilla tooltip so it does not show alongside the category tip; a
                // disabled one is found too, because inactive children are searched.
                _vanilla = GetComponentInChildren<UITooltip>(true);
                if (_vanilla != null) _vanilla.enabled = false;
            }

            void OnDestroy() { if (_vanilla != null) _vanilla.enabled = true; }

            public void OnPointerEnter(PointerEventData eventData)
            {
                CategoryTip.Show(InventoryGui.instance, (RectTransform)transform, Translations.Get(Translations.Key.AutoRepair), Translations.Get(Translations.Key.AutoRepairHint));
            }

            public void OnPointerExit(PointerEventData eventData) { CategoryTip.Hide(transform); }

            /// <summary>
            /// Hides the tip if the button is disabled while hovered, since no pointer-exit would
            /// follow.
            /// </summary>
            void OnDisable() { CategoryTip.Hide(transform); }
        }
    }
}
