using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The notice shown when BloodVFXTweaks is loaded: its settings no longer change this plugin, but it
    /// still makes severed heads unpickable and overrides Blood Shine. Pure over the loaded-check delegate.
    /// </summary>
    internal static class BloodFXTweaksWarning
    {
        internal const string PluginGuid = "com.mavka.bloodvfxtweaks";

        internal static string LineFor(Func<string, bool> isLoaded, string configFileName)
        {
            // isLoaded is called with the plugin GUID and must not be null. A null result means no
            // notice is due.
            if (!isLoaded(PluginGuid))
            {
                return null;
            }

            return "[TelviVia.BloodFX] BloodVFXTweaks is loaded. Its settings no longer change BloodVFX,"
                + " but it still makes severed heads unpickable and overrides Blood Shine on your game. Remove it;"
                + " BloodVFX's own settings are in BepInEx/config/" + configFileName + ".";
        }
    }
}
