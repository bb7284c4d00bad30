// Stand-in for Jotunn's ConfigurationManagerAttributes: the tags a setting carries for the configuration manager
// (hidden from it, or changed by the server's admins only).
namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable { get; set; }
        public bool IsAdminOnly { get; set; }
    }
}
