/*
 * Checks which surfaces take blood decals. Item materials are marked to refuse them. Facility room
 * materials are switched to receive them only while the setting allows it, and only once. An
 * alpha-tested wall moves to a queue just above its own. A Blood Shine change rescales the gloss
 * of live decal materials. Two tests run a client of their own through Started.WithClient and
 * assert on its output. Tests that move players kill and revive them in finally to put them back
 * at spawn.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static BloodFX.Tests.BloodStatus;

namespace BloodFX.Tests
{
    public class DecalSurfaceTests
    {
        /// <summary>
        /// The property ID Gloss reads, looked up once for the class.
        /// </summary>
        private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");

        [Fact]
        public void ItemPrefabsAreSweptAndAGrabbedItemIsShieldedOnce()
        {
            // A client of its own: the host's scene items may have gone with an earlier round.
            string client = Started.WithClient(new[]
            {
                DebugOn, "pickup 1 FlashlightItem", "pickup 1 MugItem", "drop 1", "seconds 1", "pickup 1 FlashlightItem", "drop 1", "seconds 1",
            });

            // Both the host log and the client report the same three-prefab sweep.
            Assert.Contains("Item decal shield: swept 3 item prefabs, 3 materials marked no-decals (total shielded=3).", Started.Log);
            Assert.Contains("Item decal shield: swept 3 item prefabs, 3 materials marked no-decals (total shielded=3).", client);
            // The flashlight is picked up twice but shielded only once.
            Assert.Equal(1, Count(client, "item shield: 'FlashlightItem' -> 1 materials marked no-decals."));
            Assert.Equal(1, Count(client, "item shield: 'MugItem' -> 1 materials marked no-decals."));
        }

        [Fact]
        public void FacilityWallsTakeBloodOnlyWhileAllowedAndAreSwitchedOnce()
        {
            // Bare setting command; "false" or "true" is appended where it is used.
            const string walls = "set \"9 - Advanced\" \"Show Blood On Facility Walls\" ";
            try
            {
                // The client walks its player up to the east wall and bleeds there.
                string client = Started.WithClient(new[]
                {
                    DebugOn, walls + "false", "walk 1 27", "damage 1 15", "seconds 1", "damage 1 15", "seconds 1",
                    walls + "true", "damage 1 15", "seconds 1", "damage 1 15", "seconds 1",
                });
                // The echo of the enabling command splits the output into an "off" phase and an
                // "on" phase.
                int allowed = client.IndexOf(walls + "true");
                string off = client.Substring(0, allowed);
                string on = client.Substring(allowed);

                // While off, the wall dump shows queue 2000 in the no-decal range and
                // receivesDecals=False.
                Assert.Contains("{'WallEast' layer=8(Room) surface=wall n=(-1,0,0) renderer=self surfaceMat 'Wall' shader='HDRP/Lit' _SupportDecals=1 DECALS_OFF=False queue=2000(no-decal range) receivesDecals=False}", off);
                Assert.DoesNotContain("room material", off);
                // Two bleeds after enabling, yet each room material is switched exactly once.
                Assert.Equal(1, Count(on, "room material 'Wall' (shader 'HDRP/Lit') switched to decal-receiving; queue=2225"));
                Assert.Equal(1, Count(on, "room material 'Concrete'"));
            }
            finally
            {
                // Player 1 back at its spawn.
                Started.Run("kill 1 Bludgeoning", "revive");
            }
        }

        [Fact]
        public void AnAlphaTestedWallIsSwitchedIntoItsDecalBand()
        {
            // The west wall gets a cutout material: decals on, queue in the alpha-test band below its decal band.
            Started.Run(DebugOn, "revive", "seconds 1");
            MeshRenderer wall = GameObject.Find("WallWest").GetComponent<MeshRenderer>();
            Material original = wall.sharedMaterial;
            // A copy of the material at queue 2460 leaves the shared original untouched, and
            // finally puts the original back.
            wall.sharedMaterial = new Material(original) { name = "Grate", renderQueue = 2460 };
            try
            {
                // Player 0 may stand anywhere after an earlier test. A splatter's rays fan out at random and
                // now and then all miss the wall; three splatters make that unlikely.
                GibDeathTests.WalkTo(0, -19.7f, 0f);
                string host = Started.Run("damage 0 15", "seconds 1", "damage 0 15", "seconds 1", "damage 0 15", "seconds 1", DebugOff);

                // The grate goes from 2460 to 2485, 25 higher. On the east wall, 'Wall' goes from
                // 2000 to 2225.
                Assert.Contains("surfaceMat 'Grate' shader='HDRP/Lit' _SupportDecals=1 DECALS_OFF=False queue=2460(no-decal range) receivesDecals=False", host);
                Assert.Equal(1, Count(host, "room material 'Grate' (shader 'HDRP/Lit') switched to decal-receiving; queue=2485"));
            }
            finally
            {
                wall.sharedMaterial = original;
                Started.Run("kill 0 Bludgeoning", "revive", "seconds 1");
            }
        }

        [Fact]
        public void BloodShineChangedInGameRescalesTheDecalGloss()
        {
            const string general = "1 - General";
            try
            {
                // Damage puts decals in the scene before the gloss is read at Blood Shine 1.
                Started.Run("revive", "damage 1 20", Set(general, "Blood Shine", 1));
                Dictionary<Material, float> full = Gloss();
                Started.Run(Set(general, "Blood Shine", 0.5));
                Dictionary<Material, float> half = Gloss();

                Assert.NotEmpty(full);
                Assert.All(full, entry => Assert.True(entry.Value > 0f));
                // Indexing half by each key also requires that the same materials stay in use.
                // Each smoothness must be exactly half, to four decimals.
                Assert.All(full, entry => Assert.Equal(entry.Value * 0.5f, half[entry.Key], 4));
            }
            finally
            {
                // Puts Blood Shine back to 0.1.
                Started.Run(Set(general, "Blood Shine", 0.1));
            }
        }

        /// <summary>
        /// Distinct comes before ToDictionary because projectors can share one material, and a
        /// duplicate key would throw.
        /// </summary>
        private static Dictionary<Material, float> Gloss() => Object.FindObjectsOfType<DecalProjector>()
            .Where(projector => projector.isActiveAndEnabled && projector.material != null)
            .Select(projector => projector.material)
            .Distinct()
            .ToDictionary(material => material, material => material.GetFloat(Smoothness));
    }
}
