/*
 * Checks the creature-effect prewarm in two settings. The first is the shared started host, whose
 * Awake pass is read from Started.Log. The second is a host of its own, built by Started.OwnHost
 * over a new temporary config in which everything prewarm would warm is switched off. The second
 * test follows the prewarm request from an immediate finish, through a run cancelled by the round
 * clear, to the pass the doors run on round start.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>The creature effects warmed ahead of the first wound: at StartOfRound.Awake, at the doors, on request.</summary>
    public class CreaturePrewarmTests
    {
        [Fact]
        public void PrewarmRanAtAwakeOverFramesAndLeftNoRig()
        {
            // On the shared host the Awake prewarm has already finished, so a request reports done
            // at once.
            string output = Started.Run("creature-prewarm");

            // Seven effects (1 + 1 + 4 + 1), at most 2 per frame, take four frames: 2, 2, 2, then
            // 1.
            Assert.Contains("Creature blood prewarm (awake): wound=1 splash=1 slash=4 body=1 over 4 frame(s), at most 2 per frame", Started.Log);
            Assert.Contains("PrewarmCreatureBlood: True, IsCreatureBloodPrewarmed: True", output);
            // The temporary warm-up rig is gone once the prewarm is over.
            Assert.Null(GameObject.Find("TelviVia_BloodFXCreatureWarm"));
        }

        [Fact]
        public void ApiPrewarmIsCancelledByARoundClearAndTheDoorsRunItAgain()
        {
            // Creature blood off at start: Awake has nothing to warm.
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-prewarm-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // Streams off and a body cap of 0 leave Awake nothing to warm. Debug logging is on so
            // the cancel line is printed.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.zenririx.bloodfx.cfg"),
                "[7 - Creature Blood]\nCreature Streams Enabled = false\n[5 - Blood On Bodies]\nMax Blood On Each Creature = 0\n" +
                "[9 - Advanced]\nDebug Logging = true\n");
            // First request: nothing is wanted, so it is done. After both settings are switched
            // on, the second request starts a run. The revive clears the round and stops that run.
            // Round start plus ten frames lets the doors pass finish, and the last request finds
            // everything warmed.
            string output = Started.OwnHost(System.AppContext.BaseDirectory, root,
                "creature-prewarm",
                "set \"7 - Creature Blood\" \"Creature Streams Enabled\" true",
                "set \"5 - Blood On Bodies\" \"Max Blood On Each Creature\" 10",
                "creature-prewarm",
                "revive",
                "round-start",
                "frames 10",
                "creature-prewarm");

            Assert.DoesNotContain("Creature blood prewarm (awake)", output);
            // Nothing wanted yet: done. Then the API's run, still going, is cancelled by the round clear.
            Assert.Contains("PrewarmCreatureBlood: True, IsCreatureBloodPrewarmed: False", output);
            Assert.Contains("creature blood prewarm stopped: the round was cleared.", output);
            Assert.DoesNotContain("Creature blood prewarm (api)", output);
            Assert.Contains("Creature blood prewarm (doors): wound=1 splash=1 slash=4 body=1 over 4 frame(s)", output);
            // Split count minus one is the number of occurrences. Exactly two requests report
            // warmed: the first, which had nothing to warm, and the last.
            Assert.Equal(2, output.Split("PrewarmCreatureBlood: True, IsCreatureBloodPrewarmed: True").Length - 1);
        }
    }
}
