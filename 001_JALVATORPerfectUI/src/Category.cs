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
        /// All comes first and Other last.
        /// </summary>
        All, Weapons, Shields, Armor, Utility, Ammo, Tools, Food, Meads, Materials, Other
    }
}
