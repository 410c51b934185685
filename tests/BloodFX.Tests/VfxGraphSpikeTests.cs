using System.Diagnostics;
using System.IO;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>
    /// BloodFXVfxGraphSpike, a debug check armed only by a vfx_spike entry in the manifest. What ships
    /// lists none; these tests run a copy of the program whose manifest lists one.
    /// </summary>
    public class VfxGraphSpikeTests
    {
        private const string Lead = "[TelviVia.BloodFX.VFXGraphSpike] ";

        [Fact]
        public void ListedGraphRunsInFrontOfTheLocalCameraAndLogsItsState()
        {
            string output = RunWithSpike("Gush_Arterial_A", "seconds 2");

            Assert.Contains(Lead + "manifest='Gush_Arterial_A' LoadAsset<GameObject>=NON_NULL VisualEffectComponent=present VisualEffectAsset=VFX_Gush.", output);
            Assert.Contains(Lead + "RUNTIME START: arterial graph placed 1.5m in front of the local camera for 10 seconds.", output);
            Assert.Matches(@"RUNTIME manifest='Gush_Arterial_A' componentAlive=True enabled=True culled=False aliveParticleCount=[1-9]\d*\.", output);
            // The shipped manifest lists none, so the started plugin armed nothing.
            Started.Run("status");
            Assert.DoesNotContain(Lead, Started.Log);
        }

        [Fact]
        public void ListedGraphMissingFromTheBundleIsReportedAndNothingIsPlaced()
        {
            string output = RunWithSpike("Gush_Missing_A", "seconds 2");

            Assert.Contains(Lead + "manifest='Gush_Missing_A' LoadAsset<GameObject>=NULL VisualEffectComponent=missing VisualEffectAsset=<null>.", output);
            Assert.DoesNotContain("RUNTIME", output);
        }

        /// <summary>A copy of the program whose manifest lists the spike, played as host.</summary>
        private static string RunWithSpike(string spike, params string[] lines)
        {
            string bin = Started.CopyOfProgram(_ => true);
            string manifest = Path.Combine(bin, "zenririx-bloodfx.manifest.json");
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"vfx_spike\": []", $"\"vfx_spike\": [\"{spike}\"]"));
            return Started.OwnHost(bin, Path.Combine(bin, "run"), lines);
        }
    }
}
