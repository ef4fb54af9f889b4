/*
 * Plugin identifier, display name and version, held as compile-time string constants.
 */
namespace DualSenseHaptics
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "dev.valronex.DualSenseHaptics";
        public const string PLUGIN_NAME = "DualSenseHaptics";
        public const string PLUGIN_VERSION = "0.2.3";
    }
}
