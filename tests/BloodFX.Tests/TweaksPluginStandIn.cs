// Stand-in for the BloodVFXTweaks mod (another plugin): only its plugin GUID is read, by the
// tweaks warning on the first scene load. The tweaks test lays this assembly into a loader folder.
using BepInEx;

namespace BloodFX.Tests
{
    [BepInPlugin("com.mavka.bloodvfxtweaks", "BloodVFXTweaks", "1.0.0")]
    public sealed class TweaksPluginStandIn : BaseUnityPlugin
    {
    }
}
