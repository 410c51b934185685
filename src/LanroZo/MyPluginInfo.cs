/*
 * Constant strings give the plugin's GUID, display name and version.
 */
namespace LanroZo;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LanroZo";
    public const string PLUGIN_NAME = "LanroZo";
    public const string PLUGIN_VERSION = "1.1.1";
}
