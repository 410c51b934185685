// The host's part: lays out a loader folder, loads the plugin as the loader does, fires the first
// scene load, builds the game's level and starts the network as host or as a client of 127.0.0.1.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using LanroZo;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BloodFX.Example
{
    public sealed class ExampleHost
    {
        public const int Players = 2;

        public BloodFXPlugin Plugin { get; private set; }
        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }

        /// <summary>Lays out root/BepInEx (config, plugins/BloodVFX with the plugin's data files that
        /// are there) and points the loader's paths at it. An existing config file is kept.</summary>
        public static string LayOut(string root)
        {
            string bepInEx = Path.Combine(Path.GetFullPath(root), "BepInEx");
            string pluginFolder = Path.Combine(bepInEx, "plugins", "BloodVFX");
            Directory.CreateDirectory(pluginFolder);
            Directory.CreateDirectory(Path.Combine(bepInEx, "config"));
            foreach (string file in new[] { "zenririx-bloodfx.manifest.json", "zenririx-bloodfx.bundle", "BloodFX.dll" })
            {
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, file)))
                {
                    File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(pluginFolder, file), true);
                }
            }
            Paths.SetRoot(bepInEx);
            return bepInEx;
        }

        /// <summary>Loads the plugin (Awake runs), then, as the loader does, the plugins of any other
        /// DLL under the plugins folder, and fires the first scene load.</summary>
        public void LoadPlugin()
        {
            // The loader has every mod's assembly loaded before the game plays: the model-replacement mod's too.
            _ = typeof(ModelReplacement.BodyReplacementBase).Assembly;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<BloodFXPlugin>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(dll) == "BloodFX.dll")
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException partly)
                {
                    types = partly.Types;
                }
                foreach (Type type in types)
                {
                    if (type != null && type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract
                        && type.GetCustomAttribute<BepInPlugin>() != null)
                    {
                        manager.AddComponent(type);
                    }
                }
            }
            SceneManager.LoadScene("SampleSceneRelay");
        }

        /// <summary>Builds the level and starts the network; a client waits until it owns its player.</summary>
        public bool StartGame(bool host, int port)
        {
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Round = GameLevel.Build(Players);
            EngineLoop.Frame();
            if (host ? !Network.StartHost(port) : !Network.StartClient(port))
            {
                return false;
            }
            return host || Until(() => Network.IsConnectedClient && StartOfRound.Instance.localPlayerController != null, 10f);
        }

        /// <summary>Steps frames (pumping the network) until the condition holds or the seconds of
        /// wall time pass.</summary>
        public static bool Until(Func<bool> condition, float seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                EngineLoop.Frame();
                System.Threading.Thread.Sleep(2);
            }
            return true;
        }
    }
}
