namespace JALVATOR.AdvancedArmorStand
{
    internal static class BuildInfo
    {
        public const string Name = "JALVATOR.AdvancedArmorStand";
        public const string Guid = "jalvator.advancedarmorstand";
        public const string Version = "0.1.1";
    }

    // A slot in the session's own chest. A slot's kind comes from the stand (StandSession.KindOf).
    internal enum CellKind
    {
        /// <summary>
        /// Declaration order fixes each kind's numeric value, so reordering changes any value
        /// stored or compared as an integer.
        /// </summary>
        Helmet, Chest, Legs, Cape, Trinket, Utility, Weapon, Offhand, Ammo
    }

    // What the hover does next, decided by what the player is holding.
    internal enum ExchangeMode
    {
        None,
        Equip,      // The held item belongs in this cell
        Swap,       // The held item and the occupant trade places
        /// <summary>
        /// Hang is distinct from Equip because a trinket goes into a Utility cell rather than a
        /// cell of its own kind.
        /// </summary>
        Hang        // A trinket onto an armor stand, into a Utility cell
    }
}

namespace System.Runtime.CompilerServices
{
    // Access to the publicized assemblies' non-public members
    [AttributeUsageAttribute(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The argument names an assembly; the runtime reads only the attribute's presence, so the
        /// constructor stores nothing.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
