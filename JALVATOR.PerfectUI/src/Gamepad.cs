using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    // Controller shortcuts at a crafting station: the right stick's left and right cycle
    // the recipe list's category filter, its up opens the search, its down flips the
    // craftable-only switch, the D-pad's sides step the craft amount, the Back button
    // pins the selected recipe, and pressing the right stick steps the food sort at
    // the cauldron.
    //
    // Everything here is gated on Active, the gamepad being the input device right now,
    // so a keyboard player is never affected.
    [HarmonyPatch]
    internal static class Gamepad
    {
        // Act on the press, not every frame the stick is held.
        private static bool _leftHeld;
        private static bool _rightHeld;
        private static bool _upHeld;
        private static bool _downHeld;

        internal static bool Active => ZInput.IsGamepadActive();

        // Once per frame while the crafting list is the active group at a station, nothing
        // is being crafted, and neither the search nor the amount field has focus.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateGamepad))]
        private static void UpdateGamepad_Postfix(InventoryGui __instance)
        {
            try
            {
                if (!ModConfig.GamepadControls.Value || !Active) return;
                if (!__instance.m_inventoryGroup.IsActive || __instance.m_activeGroup != 3 || __instance.m_craftTimer >= 0f) return;
                if (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null) return;
                // Stick input would otherwise act while the player is typing in a field.
                if (FilterUi.SearchFocused || CraftAmount.Focused) return;

                bool left = ZInput.GetButton("JoyRStickLeft");
                bool right = ZInput.GetButton("JoyRStickRight");
                // If both sides are held, left wins. A held side fires only on the frame it is
                // first pressed.
                if (left && !_leftHeld) FilterUi.Cycle(-1);
                else if (right && !_rightHeld) FilterUi.Cycle(1);

                // Up opens the search, once per press.
                bool up = ZInput.GetButton("JoyRStickUp");
                if (up && !_upHeld) FilterUi.FocusSearch();
                // The held flags are written every frame this point is reached, so releasing and
                // pressing again counts as a new press.
                _upHeld = up;
                _leftHeld = left;
                _rightHeld = right;

                bool down = ZInput.GetButton("JoyRStickDown");
                if (down && !_downHeld) OnlyAvailable.Toggle();
                _downHeld = down;

                // GetButtonDown is already true for one frame only, so no held flag is needed.
                if (ZInput.GetButtonDown("JoyDPadLeft")) CraftAmount.Step(-1);
                else if (ZInput.GetButtonDown("JoyDPadRight")) CraftAmount.Step(1);

                // Back, pinned-recipes on: pin the recipe that is selected.
                if (ModConfig.PinRecipes.Value && ZInput.GetButtonDown("JoyBack"))
                {
                    // Toggle runs only when Current reports a selected recipe.
                    if (Pins.PinButton.Current(out Recipe recipe, out int quality))
                        Pins.Pinned.Toggle(recipe, quality);
                }

                // Pressing the stick steps the food sort at the cauldron, unless the
                // repair button is showing.
                if (ModConfig.FoodSortButtons.Value && FoodSort.AtCauldron() && ZInput.GetButtonDown("JoyRStick"))
                {
                    bool repair = __instance.m_repairButton != null && __instance.m_repairButton.gameObject.activeInHierarchy;
                    // This cycles None, Health, Stamina, Eitr, then back to None. It relies on the
                    // three stats following None as consecutive enum values.
                    if (!repair) ModConfig.FoodSort.Value = ModConfig.FoodSort.Value == ModConfig.FoodSortBy.Eitr ? ModConfig.FoodSortBy.None : ModConfig.FoodSort.Value + 1;
                }
            }
            catch (System.Exception e)
            {
                // The error is logged and swallowed, so a failure here never propagates into the
                // game's own gamepad update.
                PerfectUIPlugin.Log.LogWarning("Gamepad: " + e.Message);
            }
        }

        // A recipe choice reveals the list.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetRecipe))]
        private static void SetRecipe_Postfix(InventoryGui __instance)
        {
            // The error is logged and swallowed, so a failure never reaches the game's SetRecipe
            // caller.
            try { GroupList.Reveal(__instance); }
            catch (System.Exception e)
            {
                PerfectUIPlugin.Log.LogWarning("Gamepad: " + e.Message);
            }
        }

        // Button hints are TextMesh Pro text at 18, hidden until shown.
        internal static TMP_Text Hint(Transform parent, string button, string name, TMP_Text style)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            // The hint starts inactive, so it stays unseen until Show turns it on.
            go.SetActive(false);
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            // Without a style, the hint uses the mod's body font.
            text.font = style != null ? style.font : Look.Fonts.BodyMedium;
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            text.text = Glyph(button);
            return text;
        }

        // The glyphs are read again at the moment of showing, in case the bind was
        // moved since.
        internal static void Show(TMP_Text hint, bool show, string button)
        {
            // Nothing is done when the state already matches, so the bind lookup only runs on a
            // change.
            if (hint == null || hint.gameObject.activeSelf == show) return;
            if (show) hint.text = Glyph(button);
            hint.gameObject.SetActive(show);
        }

        // A game bind as its bound key text; a stick direction is the stick's glyph with
        // a smaller arrow beside it.
        internal static string Glyph(string button)
        {
            string arrow = null;
            switch (button)
            {
                case "JoyRStickLeft": arrow = "«"; break;
                case "JoyRStickRight": arrow = "»"; break;
                case "JoyRStickUp": arrow = "^"; break;
                case "JoyRStickDown": arrow = "v"; break;
            }
            // All four directions share the right stick's bind. The left arrow goes before the
            // glyph and the others after it, e.g. "<size=80%>«</size>" plus the glyph.
            string glyph = Bound(arrow != null ? "JoyRStick" : button);
            return arrow != null
                ? (arrow == "«" ? "<size=80%>" + arrow + "</size>" + glyph : glyph + "<size=80%>" + arrow + "</size>")
                : glyph;
        }

        private static string Bound(string button)
        {
            // The result is empty text when ZInput is missing or the lookup throws.
            try { return ZInput.instance != null ? ZInput.instance.GetBoundKeyString(button, true) : ""; }
            catch (System.Exception) { return ""; }
        }
    }
}
