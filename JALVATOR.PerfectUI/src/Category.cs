using System;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI
{
    /// <summary>Inventory categories items are bucketed into.</summary>
    internal enum Category
    {
        /// <summary>
        /// All comes first and Other closes the general ones; the mead cauldron's kinds follow.
        /// </summary>
        All, Weapons, Shields, Armor, Utility, Ammo, Tools, Food, Meads, Materials, Other,
        MeadHealth, MeadStamina, MeadEitr, MeadResist, MeadUtility
    }
}
