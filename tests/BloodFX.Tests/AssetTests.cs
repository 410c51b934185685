/*
 * Checks the shipped assets in two ways: through a running host, and by calling the pure asset
 * rules directly. The first two tests drive a host through Started and search its printed text.
 * One searches the shared Started.Log, and the other searches the output of a separate host run
 * from a copy of the program that has no .bundle file. The last two tests call static prefab and
 * decal-plan methods with no game running, and pin the exact message or number each input gives.
 */
using System.IO;
using TelviVia.Experience.BloodFX;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>The shipped manifest and placeholder bundle, the prefab checks, and the decal bank plan.</summary>
    public class AssetTests
    {
        [Fact]
        public void ShippedFilesGiveEveryCategoryAndTheGibKit()
        {
            // Started.Log keeps growing across commands, so these asserts search everything logged
            // so far and not only this status print.
            Started.Run("status");

            // The whole line must match exactly, order included; wall is the only category
            // expected to have two assets.
            Assert.Contains("Assets ready: burst=1, chute=1, spray=1, wound=1, wall=2, spots=1, body=1, puddle=1", Started.Log);
            Assert.Contains("gibAssets=True, footprintAssets=True", Started.Log);
            // No rejection may appear anywhere in the log.
            Assert.DoesNotContain("rejected:", Started.Log);
        }

        [Fact]
        public void MissingBundleLeavesEffectsOffWithItsWarning()
        {
            // A copy of the program without the bundle beside it.
            string bin = Started.CopyOfProgram(file => !file.EndsWith(".bundle"));
            // The separate host still takes a damage hit and a second of time, so the code that
            // would spawn blood runs while no bundle is loaded.
            string output = Started.OwnHost(bin, Path.Combine(bin, "run"), "damage 0 30", "seconds 1", "status");

            Assert.Contains("Bundle 'zenririx-bloodfx.bundle' was not found next to the plugin; blood VFX disabled.", output);
            // Besides the warning, blood must just be absent: zero world decals, and neither an
            // exception nor a failed command.
            Assert.Contains("worldDecals=0", output);
            Assert.DoesNotContain("Exception", output);
            Assert.DoesNotContain("command failed", output);
        }

        [Fact]
        public void PrefabChecksRejectWhatTheRuntimeCannotUse()
        {
            // Each failing shape below changes exactly one argument of this passing shape. The
            // second argument set to false gives the mesh text, the sixth set to 0 gives the
            // collider text, and the eighth set to 1 gives the Rigidbody text.
            var good = new BloodFXGibPrefabShape(1, true, true, 0, 1, 1, true, 0);
            Assert.Null(BloodFXGibPrefabContract.FindViolation(good));
            Assert.Equal("its MeshFilter has no mesh",
                BloodFXGibPrefabContract.FindViolation(new BloodFXGibPrefabShape(1, false, true, 0, 1, 1, true, 0)));
            // Only the start of this message is fixed; the rest is not asserted.
            Assert.StartsWith("needs exactly one collider, on the root",
                BloodFXGibPrefabContract.FindViolation(new BloodFXGibPrefabShape(1, true, true, 0, 1, 0, true, 0)));
            Assert.Equal("has a Rigidbody; the runtime adds physics itself",
                BloodFXGibPrefabContract.FindViolation(new BloodFXGibPrefabShape(1, true, true, 0, 1, 1, true, 1)));
            // Five counts of 1 with a last count of 0 do not make a complete kit.
            Assert.False(BloodFXGibPrefabContract.IsCompleteKit(1, 1, 1, 1, 1, 0));

            Assert.Equal("needs at least one ParticleSystem", BloodFXMistPrefabContract.FindViolation(0, 1));
            // The pair (1, 1) fails while (2, 0) passes, so the result depends on both arguments
            // together.
            Assert.NotNull(BloodFXMistPrefabContract.FindViolation(1, 1));
            Assert.Null(BloodFXMistPrefabContract.FindViolation(2, 0));
        }

        [Fact]
        public void DecalBankPlanSplitsTheWorldCap()
        {
            // Cap 24: a gib spray's share is 12, plus the death's own decals.
            BloodFXDecalBankQuota mixed = BloodFXDecalBankPlan.Quotas(24, 8, 0.5f, 1, 2, 1);
            Assert.Equal(10, mixed.Spots);
            Assert.Equal(6, mixed.Wall);
            Assert.Equal(BloodFXDecalBankPlan.Puddles, mixed.Puddle);
            // With the same cap, zeroing the fourth and sixth arguments raises the wall quota from
            // 6 to 16.
            Assert.Equal(16, BloodFXDecalBankPlan.Quotas(24, 8, 0.5f, 0, 2, 0).Wall);
            // A zero fifth argument leaves the wall with no quota at all.
            Assert.Equal(0, BloodFXDecalBankPlan.Quotas(24, 8, 0.5f, 1, 0, 0).Wall);
            // A cap of 0 gives no puddle quota, so the fixed Puddles count is not granted
            // unconditionally.
            Assert.Equal(0, BloodFXDecalBankPlan.Quotas(0, 8, 0.5f, 1, 2, 1).Puddle);

            // For 7 and 3, index 0 gets 3, index 2 gets 2 and index 3 gets 0; index 1 is not
            // pinned.
            Assert.Equal(3, BloodFXDecalBankPlan.Spread(7, 3, 0));
            Assert.Equal(2, BloodFXDecalBankPlan.Spread(7, 3, 2));
            Assert.Equal(0, BloodFXDecalBankPlan.Spread(7, 3, 3));
        }
    }
}
