using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// The extra crafting-row information: how many of a recipe can be crafted, the value the
    /// food sort reads, and a small "new" marker.
    ///
    /// They are children of the recipe element, laid over its right edge, and the name field is
    /// shrunk to make room, which keeps longer names from reaching them.
    /// </summary>
    internal static class RowMarks
    {
        private const string CountName = "JALVATOR_PerfectUI_Count";
        private const string NewName = "JALVATOR_PerfectUI_New";
        private const string StatName = "JALVATOR_PerfectUI_FoodStat";
        private const float StatWidth = 34f;
        private const float CountWidth = 30f;
        internal static readonly UnityEngine.Color NewColor = new UnityEngine.Color(1f, 0.45f, 0.2f, 1f);

        internal static void Apply(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetCurrentCraftingStation() == null) return;

            bool inCraft = gui.InCraftTab();
            ModConfig.FoodSortBy foods = FoodSort.By;
            foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes)
            {
                GameObject element = pair.InterfaceElement;
                if (element == null || pair.Recipe == null) continue;

                bool shifted = false;

                // A row that resolved to an item is an upgrade, not a recipe you could make.
                if (inCraft && pair.ItemData == null && pair.CanCraft && ModConfig.CraftableCounts.Value)
                {
                    int count = Craftable.Count(player, pair.Recipe);
                    // A zero count adds nothing and leaves the stat at the count's place.
                    if (count > 0)
                    {
                        AddCount(element, count);
                        shifted = true;
                    }
                }

                // The sort's own reading, so the list says what it sorted by. Left edge of the
                // count, or the count's own place when there is no count.
                ItemDrop.ItemData.SharedData shared = pair.Recipe.m_item != null ? pair.Recipe.m_item.m_itemData.m_shared : null;
                if (inCraft && foods != ModConfig.FoodSortBy.None && FoodSort.IsFood(shared))
                    AddStat(element, FoodSort.Value(shared, foods), FoodSort.ColorOf(foods), shifted ? CountWidth + 6 : 0f);

                // Each added mark shrinks the name field; the row carries at most a count, a stat
                // and a marker.
                if (NewRecipes.IsNew(player, pair.Recipe)) AddNew(element);
            }
        }

        /// <summary>Removes the "new" marker from a recipe row.</summary>
        internal static void ClearNew(GameObject element)
        {
            Transform badge = element != null ? element.transform.Find(NewName) : null;
            if (badge != null) UnityEngine.Object.Destroy(badge.gameObject);
        }

        private static void AddCount(GameObject element, int count)
        {
            RectTransform name = element.transform.Find("name") as RectTransform;
            TMPro.TMP_Text template = name != null ? name.GetComponent<TMPro.TMP_Text>() : null;

            // Shrinks the name by the count's width so long names stop short of it.
            if (name != null)
                name.sizeDelta = new Vector2(name.sizeDelta.x - CountWidth, name.sizeDelta.y);

            GameObject go = new GameObject(CountName, typeof(RectTransform));
            go.layer = element.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(element.transform, false);
            // Anchored to the right edge over the full row height; the height comes from the
            // anchors, so the y size is 0.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(CountWidth, 0f);
            // A 4 unit inset from the row's right edge.
            rt.anchoredPosition = new Vector2(-4f, 0f);

            TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
            if (template != null)
            {
                text.font = template.font;
                text.fontSharedMaterial = template.fontSharedMaterial;
            }
            text.fontSize = 14f;
            text.fontStyle = TMPro.FontStyles.Bold;
            text.color = new Color(0.85f, 0.82f, 0.76f, 1f);
            text.alignment = TMPro.TextAlignmentOptions.Right;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            // Capped so a large count fits the 30 unit field, e.g. 1500 shows "x999+".
            text.text = count > 999 ? "x999+" : "x" + count;
        }

        /// <summary>
        /// The number the current sort is reading, at the right of the row: the count's own place
        /// when there is no count, one slot to its left when there is.
        /// </summary>
        private static void AddStat(GameObject element, float value, Color color, float right)
        {
            RectTransform name = element.transform.Find("name") as RectTransform;
            TMPro.TMP_Text template = name != null ? name.GetComponent<TMPro.TMP_Text>() : null;
            if (name != null)
                name.sizeDelta = new Vector2(name.sizeDelta.x - StatWidth, name.sizeDelta.y);

            GameObject go = new GameObject(StatName, typeof(RectTransform));
            go.layer = element.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(element.transform, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(StatWidth, 0f);
            // With right = 36 the stat ends 40 units from the edge, just left of the count.
            rt.anchoredPosition = new Vector2(-4f - right, 0f);

            TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
            if (template != null)
            {
                text.font = template.font;
                text.fontSharedMaterial = template.fontSharedMaterial;
            }
            text.fontSize = 15f;
            text.fontStyle = TMPro.FontStyles.Bold;
            text.color = color;
            text.alignment = TMPro.TextAlignmentOptions.Right;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            // Rounded to a whole number; 12.5 gives 12, since Unity rounds halves to even.
            text.text = Mathf.RoundToInt(value).ToString();
        }

        private static void AddNew(GameObject element)
        {
            GameObject go = new GameObject(NewName, typeof(RectTransform), typeof(Image));
            go.layer = element.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(element.transform, false);
            // Pinned to the top-left corner, 5 units in and 6 down, as a 9 by 9 dot.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(5f, -6f);
            rt.sizeDelta = new Vector2(9f, 9f);
            Image image = go.GetComponent<Image>();
            image.sprite = Look.Sprites.Circle;
            image.color = NewColor;
            image.raycastTarget = false;
        }
    }
}
