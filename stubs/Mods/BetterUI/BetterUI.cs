// Stand-in for the BetterUI mod: its plug-in under its guid with the members that part 003 reaches by reflection.
// Its HUD editor finds the HUD's elements by name (less the names it is told to leave alone), keeps each one's base
// position, and holds the ones the player has moved (its "Moved elements" setting) at base + offset. Its quality stars
// and durability colours are off by default.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterUI
{
    public class HudElement
    {
        public bool Captured;
        public Vector2[] BaseAnchoredPositions = new Vector2[1];
        public Vector2 Offset;
    }

    [BepInPlugin("zenox.betterui", "BetterUI", "2.5.0")]
    public class BetterUI : BaseUnityPlugin
    {
        public static readonly HashSet<string> AutoDetectExcludedNames = new HashSet<string>();
        public static ConfigEntry<bool> ItemLevelStarsEnabled;
        public static ConfigEntry<int> InventoryStarFontSize;
        public static ConfigEntry<bool> DurabilityColorEnabled;
        public static Color StarColor = new Color(1f, 0.85f, 0.2f);

        public readonly Dictionary<string, HudElement> barOffsets = new Dictionary<string, HudElement>();
        private ConfigEntry<string> _moved;

        private void Awake()
        {
            ItemLevelStarsEnabled = Config.Bind("Items", "Quality stars", false, "Shows an item's quality as stars.");
            InventoryStarFontSize = Config.Bind("Items", "Star size", 14, "Font size of the quality stars.");
            DurabilityColorEnabled = Config.Bind("Items", "Durability colours", false, "Colours durability bars from red (worn out) to green.");
            _moved = Config.Bind("HUD", "Moved elements", "", "HUD elements moved in the HUD editor: name=x,y, separated by ';'.");
        }

        public static string StarText(int quality) => new string('★', quality);

        public static void ApplyDurabilityColor(GuiBar bar, float percentage) => bar.SetColor(Color.Lerp(Color.red, Color.green, percentage));

        private void LateUpdate()
        {
            if (Hud.instance == null) return;
            var moved = new Dictionary<string, Vector2>();
            foreach (string entry in _moved.Value.Split(';'))
            {
                string[] parts = entry.Split('=', ',');
                if (parts.Length == 3) moved[parts[0].Trim()] = new Vector2(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
            }
            foreach (Transform child in Hud.instance.m_rootObject.transform)
            {
                if (!(child is RectTransform rect) || AutoDetectExcludedNames.Contains(child.name)) continue;
                if (!barOffsets.TryGetValue("Custom:" + child.name, out HudElement element))
                    barOffsets["Custom:" + child.name] = element = new HudElement();
                if (!element.Captured)
                {
                    element.BaseAnchoredPositions[0] = rect.anchoredPosition;
                    element.Captured = true;
                }
                moved.TryGetValue(child.name, out Vector2 offset);
                if (offset != Vector2.zero || element.Offset != offset) rect.anchoredPosition = element.BaseAnchoredPositions[0] + offset;
                element.Offset = offset;
            }
        }
    }
}
