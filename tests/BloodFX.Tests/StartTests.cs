/*
 * Checks plugin startup two ways. With the shared host, the log shows the load and ready lines,
 * and Harmony reports patches owned by the plugin id on one method from each patch group. With a
 * separate host whose config turns blood effects off, no patch is installed and the ready line
 * never appears.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace BloodFX.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsThePluginAndInstallsEveryPatchGroup()
        {
            Started.Run("status");
            string log = Started.Log;

            Assert.Contains("BloodVFX 1.1.1 loaded.", log);
            Assert.Contains("[TelviVia.BloodFX] Ready: worldDecalCap=48", log);
            Assert.Contains("Assets ready:", log);
            // Gathers every method Harmony has patched whose patch info lists the plugin id as an
            // owner, named as Type.Method so the checks below can match plain strings.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("com.zenririx.bloodfx"))
                .Select(m => m.DeclaringType.Name + "." + m.Name)
                .ToList();
            // One method of each patch group: hits and deaths, round lifecycle, decal shield, network,
            // gib network, head body, gib prewarm, creature prewarm, footprints.
            Assert.Contains("PlayerControllerB.DamagePlayer", patched);
            Assert.Contains("StartOfRound.ShipHasLeft", patched);
            Assert.Contains("GrabbableObject.GrabItemOnClient", patched);
            Assert.Contains("GameNetworkManager.Disconnect", patched);
            Assert.Contains("PlayerControllerB.KillPlayer", patched);
            Assert.Contains("StartOfRound.GetBodiesInShip", patched);
            Assert.Contains("StartOfRound.Awake", patched);
            Assert.Contains("PlayerControllerB.PlayFootstepLocal", patched);
        }

        [Fact]
        public void BloodEffectsOffInTheConfigInstallsNoPatch()
        {
            // A new folder under the temp path, unique per run through a GUID, so this run reads
            // only the config written here.
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-off-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.zenririx.bloodfx.cfg"),
                "[1 - General]\nBlood Effects Enabled = false\n");
            // Starts its own host from the test assembly folder with root as the game folder, so
            // the disabled config reaches only this host and not the shared Started host.
            string output = Started.OwnHost(System.AppContext.BaseDirectory, root, "status");

            Assert.Contains("Disabled via config.", output);
            Assert.Contains("patchedMethods=0", output);
            Assert.DoesNotContain("Ready:", output);
        }
    }
}
