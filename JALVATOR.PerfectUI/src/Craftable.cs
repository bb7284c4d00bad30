/*
 * Computes how many times a recipe can be made from the player's inventory: the smallest count
 * over its requirements of items held divided by the amount needed, or the largest when one
 * ingredient is enough. It returns -1 under the no-cost cheat and 0 when nothing can be counted.
 */
namespace JALVATOR.PerfectUI
{
    internal static class Craftable
    {
        internal static int Count(Player player, Recipe recipe)
        {
            if (player == null || recipe == null || player.NoCostCheat())
            {
                // -1 only when both arguments exist and the cheat is on; null input gives 0.
                return player != null && recipe != null && player.NoCostCheat() ? -1 : 0;
            }

            Inventory inventory = player.GetInventory();
            CraftingStation station = player.GetCurrentCraftingStation();
            // Upgrader-only resources are counted only at an upgrader station.
            bool upgrader = station != null && station.m_upgrader;
            bool only = recipe.m_requireOnlyOneIngredient;
            // The seed suits each mode: 0 for a maximum, MaxValue for a minimum. Needing 2 wood
            // and 1 stone while holding 7 wood and 3 stone gives min(3, 3) = 3.
            int result = only ? 0 : int.MaxValue;
            bool any = false;
            if (recipe.m_resources != null)
            {
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null ||
                        requirement.m_upgraderResource && !upgrader)
                    {
                        continue;
                    }

                    int amount = requirement.GetAmount(1);
                    if (amount <= 0)
                    {
                        continue;
                    }

                    int have = inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) / amount;
                    result = only ? (have > result ? have : result) : (have < result ? have : result);
                    any = true;
                }
            }

            // With no counted requirement, the result is 0 rather than the MaxValue seed.
            return any ? result : 0;
        }
    }
}
