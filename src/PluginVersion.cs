/*
 * Holds the plugin's version and build identifier as compile-time constants.
 */
namespace LethalRPG
{
    static class PluginVersion
    {
        public const string Value = "0.10.0";
        public const string Build = "9a70785";
    }
}
