using HarmonyLib;
using TMPro;
using UnityEngine;
using static JALVATOR.PerfectUI.Look;

namespace JALVATOR.PerfectUI;

/// <summary>
/// Gamepad controls for the crafting panel: right stick left/right cycles the category
/// filter, up focuses search and down toggles the available-only filter; the d-pad steps
/// the craft amount, JoyBack toggles a pin and R3 steps through the food sorts.
/// Stick edges are tracked here, and nothing runs while the gamepad is not active.
/// </summary>
[HarmonyPatch]
internal static class Gamepad
{
    internal static bool Active => ZInput.IsGamepadActive();

    private static bool _leftHeld, _rightHeld, _upHeld, _downHeld;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateGamepad))]
    private static void UpdateGamepad_Postfix(InventoryGui __instance)
    {
        try
        {
            if (!ModConfig.GamepadControls.Value || !Active) return;
            // Group 3 with no craft in progress and a station in use is the crafting list;
            // anywhere else the stick is left to vanilla.
            if (!__instance.m_inventoryGroup.IsActive || __instance.m_activeGroup != 3
                || __instance.m_craftTimer >= 0f || Player.m_localPlayer == null
                || Player.m_localPlayer.GetCurrentCraftingStation() == null) return;
            // While typing, stick and pad input must not also move filters or the amount.
            if (FilterUi.SearchFocused || CraftAmount.Focused) return;

            bool left = ZInput.GetButton("JoyRStickLeft");
            bool right = ZInput.GetButton("JoyRStickRight");
            bool up = ZInput.GetButton("JoyRStickUp");
            bool down = ZInput.GetButton("JoyRStickDown");

            // Left and right act only on the frame the stick is first pushed, so holding it moves
            // one step; left wins when both are held.
            if (left && !_leftHeld) FilterUi.Cycle(-1);
            else if (right && !_rightHeld) FilterUi.Cycle(1);
            if (up && !_upHeld) FilterUi.FocusSearch();

            // Held states are written only after the checks, or an edge on this frame would be
            // lost.
            _leftHeld = left;
            _rightHeld = right;
            _upHeld = up;

            if (down && !_downHeld) OnlyAvailable.Toggle();
            _downHeld = down;

            if (ZInput.GetButtonDown("JoyDPadLeft")) CraftAmount.Step(-1);
            else if (ZInput.GetButtonDown("JoyDPadRight")) CraftAmount.Step(1);

            if (ModConfig.PinRecipes.Value && ZInput.GetButtonDown("JoyBack")
                && Pins.PinButton.Current(out Recipe recipe, out int level))
                Pins.Pinned.Toggle(recipe, level);

            // R3 steps through the food sorts at the cauldron, but not while the repair
            // button is showing.
            if (ModConfig.FoodSortButtons.Value && FoodSort.AtCauldron() && ZInput.GetButtonDown("JoyRStick")
                && (!(__instance.m_repairButton != null) || !__instance.m_repairButton.gameObject.activeInHierarchy))
                ModConfig.FoodSort.Value = ModConfig.FoodSort.Value == ModConfig.FoodSortBy.Eitr
                    ? ModConfig.FoodSortBy.None : ModConfig.FoodSort.Value + 1;
        }
        catch (System.Exception e)
        {
            // A failure is logged and the frame goes on, so one bad frame does not stop vanilla
            // gamepad handling.
            PerfectUIPlugin.Log.LogWarning("Gamepad: " + e.Message);
        }
    }

    // A recipe selected inside a folded group opens that group.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetRecipe))]
    private static void SetRecipe_Postfix(InventoryGui __instance)
    {
        try { GroupList.Reveal(__instance); }
        catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning("Gamepad: " + e.Message); }
    }

    internal static TMP_Text Hint(Transform parent, string button, string name, TMP_Text style)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.layer = parent.gameObject.layer;
        // It starts inactive, and Show turns it on with fresh glyph text.
        go.SetActive(false);
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);

        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.font = style != null ? style.font : Fonts.BodyMedium;
        text.fontSize = 18f;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.text = Glyph(button);
        return text;
    }

    internal static void Show(TMP_Text hint, bool show, string button)
    {
        // Text is set only when the hint turns on, so a binding changed while it is shown waits
        // for the next show.
        if (hint == null || hint.gameObject.activeSelf == show) return;
        if (show) hint.text = Glyph(button);
        hint.gameObject.SetActive(show);
    }

    internal static string Glyph(string button)
    {
        string arrow = null;
        switch (button)
        {
            case "JoyRStickLeft": arrow = "\u00AB"; break;
            case "JoyRStickRight": arrow = "\u00BB"; break;
            case "JoyRStickUp": arrow = "^"; break;
            case "JoyRStickDown": arrow = "v"; break;
        }

        // All four stick directions share the one JoyRStick binding, and the arrow tells them
        // apart.
        string label = Bound(arrow != null ? "JoyRStick" : button);
        if (arrow == null) return label;
        // The left arrow goes before the label and the others after it, so "«" reads like an arrow
        // pointing left.
        return arrow == "\u00AB"
            ? "<size=80%>" + arrow + "</size>" + label
            : label + "<size=80%>" + arrow + "</size>";
    }

    // Empty when nothing is bound or input is not set up yet.
    private static string Bound(string button)
    {
        try { return ZInput.instance != null ? ZInput.instance.GetBoundKeyString(button, true) : ""; }
        catch (System.Exception) { return ""; }
    }
}
