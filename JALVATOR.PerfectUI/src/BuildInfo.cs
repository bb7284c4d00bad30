namespace JALVATOR.PerfectUI
{
    /// <summary>Single source of truth for the mod version.</summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// Name, Guid and Version are constants, so they are baked into any code that uses them.
        /// </summary>
        public const string Name = "JALVATOR.PerfectUI";
        public const string Guid = "jalvator.perfectui";
        public const string Version = "0.4.4";
    }
}
