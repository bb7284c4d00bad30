namespace JALVATOR.EquipmentSlots
{
    /// <summary>Banner values of the mod.</summary>
    internal static class BuildInfo
    {
        /// <summary>Display name.</summary>
        public const string Name = "JALVATOR.EquipmentSlots";

        /// <summary>BepInEx plugin id.</summary>
        public const string Guid = "jalvator.equipmentslots";

        /// <summary>Mod version.</summary>
        public const string Version = "0.1.17";
    }
}
