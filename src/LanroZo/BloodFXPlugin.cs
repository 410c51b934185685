/*
 * Registers a BepInEx plugin whose Awake publishes the instance and logger statically, creates a
 * Harmony instance named by the plugin GUID, and passes config, logger and Harmony to the
 * bootstrap.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanroZo
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BloodFXPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.zenririx.bloodfx";
        public const string PluginName = "BloodVFX";
        public const string PluginVersion = "1.1.1";

        public static BloodFXPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            // These static properties are set before Initialize runs, so any code it calls can
            // already read them.
            Instance = this;
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            TelviVia.Experience.BloodFX.BloodFXBootstrap.Initialize(Config, Logger, _harmony);

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }
    }
}
