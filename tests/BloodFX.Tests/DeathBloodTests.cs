/*
 * Kills and damages players with debug logging on and reads the outcome from the printed traces
 * and status, using the helpers imported from BloodStatus (DebugOn, Count, Pools, Body, World).
 * Each test revives everyone in finally with debug off, so a failing assert still leaves all
 * players alive for the next test.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static BloodFX.Tests.BloodStatus;

namespace BloodFX.Tests
{
    public class DeathBloodTests
    {
        [Fact]
        public void DeathsBurstStampTheCorpseAndPoolWithOrWithoutABody()
        {
            try
            {
                // Player 1 is wounded, then killed by Bludgeoning and leaves a ragdoll. Player 0
                // is killed by Blast, which leaves no body here. Both deaths still burst and pool.
                string output = Started.Run("revive", DebugOn, "damage 1 20", "frames 40", "kill 1 Bludgeoning", "frames 40",
                    "kill 0 Blast", "seconds 1", "status");

                Assert.Contains("death player='Player #1' spawnBody=True corpse=PlayerRagdoll(Clone) burst=heavy", output);
                Assert.Contains("death wound player='Player #1' corpse='PlayerRagdoll(Clone)'", output);
                // One pool for each of the two deaths.
                Assert.Equal(2, Count(output, "puddle=spawned"));
                Assert.Contains("Death without a body: player='Player #0' cause=Blast burst played", output);
                Assert.Contains("puddle placed on floor", output);
                Assert.Equal(2, Pools(output));
                // Two body marks for player 1: the wound from the damage and the death wound
                // stamped on the corpse.
                Assert.Equal(2, Body(output, 1));
                Assert.Contains("(dead, corpse=yes)", output);
                Assert.Contains("(dead, corpse=no)", output);
            }
            finally
            {
                Started.Run(DebugOff, "revive");
            }
        }

        [Fact]
        public void TheCorpseWearsTheSuitAndCarriesTheLiveWounds()
        {
            try
            {
                // Player 1 is given suit 2 and two separate wounds, forty frames apart, before it
                // is killed.
                string output = Started.Run("revive", DebugOn, "suit 1 2", "damage 1 20", "frames 40", "damage 1 20", "frames 40",
                    "kill 1 Bludgeoning", "frames 2", "status");
                // The corpse is taken straight from the player's deadBody to inspect its renderer
                // and projectors.
                PlayerControllerB second = Started.Host.Round.allPlayerScripts[1];
                DeadBodyInfo corpse = second.deadBody;
                Material suit = corpse.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;

                Assert.Contains("receiver repair: thisPlayerModel 'LOD1' slot 0 material 'Hazard_suit'", output);
                Assert.Contains("wound player='Player #1'", output);
                // Both live wounds move to the corpse and none is dropped. With the death wound
                // that makes three marks, all on the corpse and none left on the player object.
                Assert.Contains("corpse player='Player #1' corpse='PlayerRagdoll(Clone)' woundsMoved=2 woundsDropped=0.", output);
                Assert.Equal(3, Body(output, 1));
                Assert.Equal(3, corpse.GetComponentsInChildren<DecalProjector>().Length);
                Assert.Empty(second.GetComponentsInChildren<DecalProjector>());
                Assert.StartsWith("Hazard_suit", suit.name);
                // The corpse's suit material sits in the 2225 to 2449 queue band; the wall test
                // sees 'Wall' switched to queue 2225.
                Assert.InRange(suit.renderQueue, 2225, 2449);
            }
            finally
            {
                // Also puts player 1 back in suit 0.
                Started.Run(DebugOff, "revive", "suit 1 0");
            }
        }

        [Fact]
        public void ADeadPlayerTakesNoHitBlood()
        {
            try
            {
                // Player 1 is dead before the hit and the damage arrive.
                string output = Started.Run("revive", DebugOn, "kill 1 Bludgeoning", "status", "frames 40", "hit 1 30",
                    "damage 1 20", "frames 40", "status");

                Assert.DoesNotContain("hit player='Player #1'", output);
                Assert.Equal(1, Body(output, 1));
                // Cuts the output at the echoed first "frames 40" command. The world count there
                // must equal the final count, so the hit and damage on the dead player added no
                // world blood.
                Assert.Equal(World(output.Substring(0, output.IndexOf("> frames 40"))), World(output));
            }
            finally
            {
                Started.Run(DebugOff, "revive");
            }
        }
    }
}
