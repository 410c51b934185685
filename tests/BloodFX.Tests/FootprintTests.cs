/*
 * Tests bloody footprints on the started host and on a client that joins later, counting the
 * active DecalProjector objects named Footprint_ on this machine. FreshRound revives everyone,
 * puts each player back on its spawn point, waits a second and asserts that no prints are left, so
 * each test counts from zero. Settings and physics parents a test changes are set back in finally.
 * The last test writes footprint contacts by hand and sends them through BloodFXNet to check the
 * host's limit on each sender's rate.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BloodFX.Example;
using GameNetcodeStuff;
using TelviVia.Experience.BloodFX;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>Bloody footprints: local steps, the host's relay and ring, the joiner's snapshot.</summary>
    public class FootprintTests
    {
        /// <summary>
        /// Command prefixes. Each gets a quoted key and a value appended.
        /// </summary>
        private const string DebugLog = "set \"9 - Advanced\" \"Debug Logging\" ";
        private const string Footprints = "set \"6 - Footprints\" ";

        /// <summary>
        /// Player 0, the host's own player.
        /// </summary>
        private static PlayerControllerB Host => Started.Host.Round.allPlayerScripts[0];

        /// <summary>Boot prints shown on this machine.</summary>
        private static int Prints(string foot = "") => Object.FindObjectsOfType<DecalProjector>()
            .Count(p => p.isActiveAndEnabled && p.gameObject.name.StartsWith("Footprint_" + foot));

        /// <summary>A clean round: everyone alive at their spawn, no blood, no prints.</summary>
        private static void FreshRound()
        {
            Started.Run("revive");
            StartOfRound round = Started.Host.Round;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                round.allPlayerScripts[i].transform.position = round.playerSpawnPositions[i].position;
            }
            Started.Run("seconds 1");
            Assert.Equal(0, Prints());
        }

        [Fact]
        public void WoundedStepsPrintAndReachTheClientsAndALaterJoiner()
        {
            FreshRound();
            // A wounded player 0 walks four steps and leaves four prints, alternating feet: two
            // left and two right.
            Started.Run("damage 0 20", "walk 0 4");
            Assert.Equal(2, Prints("L"));
            Assert.Equal(2, Prints("R"));

            // The client waits for the snapshot, prints its status, then bleeds and walks four
            // steps of its own.
            string client = Started.WithClient(new[] { "seconds 3", "status", "damage 1 20", "walk 1 4", "seconds 3" });

            // The joiner got the host's four prints in the snapshot; the host shows the client's four.
            Assert.Contains("projectors: Footprint_L_A(Clone)=2, Footprint_R_A(Clone)=2", client);
            // Polls up to ten seconds until the host shows 8: its own 4 plus the client's 4
            // relayed.
            Assert.True(ExampleHost.Until(() => Prints() == 8, 10f), "prints on the host: " + Prints());
            // Four left prints: two from each player.
            Assert.Equal(4, Prints("L"));

            // One frame after the revive, the round clear has removed every print.
            string cleared = Started.Run("revive", "frames 1");
            Assert.Contains("Round clear (StartOfRound.ReviveDeadPlayers)", cleared);
            Assert.Equal(0, Prints());
        }

        [Fact]
        public void NoPrintWhileJumpingFallingClimbingOrUnderwaterNorWithFootprintsOff()
        {
            FreshRound();
            Started.Run("damage 0 20");
            try
            {
                // Each state is set by reflection on the public field, then cleared before the
                // assert. The state name is the failure message.
                foreach (string state in new[] { "isJumping", "isFallingFromJump", "isClimbingLadder", "isUnderwater" })
                {
                    typeof(PlayerControllerB).GetField(state).SetValue(Host, true);
                    Started.Run("walk 0 1");
                    typeof(PlayerControllerB).GetField(state).SetValue(Host, false);
                    Assert.True(Prints() == 0, state);
                }
                // With footprints off, a bloody step also prints nothing.
                Started.Run(Footprints + "\"Bloody Footprints Enabled\" false", "walk 0 1");
                Assert.Equal(0, Prints());
            }
            finally
            {
                Started.Run(Footprints + "\"Bloody Footprints Enabled\" true");
            }
            // The boots were still bloody all along.
            Started.Run("walk 0 1");
            // Exactly one print from the single step.
            Assert.Equal(1, Prints());
        }

        [Fact]
        public void PrintsNeverExceedMaxFootprintsAndFadeAfterTheFadeTime()
        {
            FreshRound();
            try
            {
                // A cap of 3 prints and a 5-second fade: six steps show only 3 prints, and after
                // six seconds none remain.
                Started.Run(Footprints + "\"Max Footprints\" 3", Footprints + "\"Footprint Fade Time\" 5",
                    "damage 0 20", "walk 0 6");
                Assert.Equal(3, Prints());
                Started.Run("seconds 6");
                Assert.Equal(0, Prints());
            }
            finally
            {
                // Puts the cap back to 64 and the fade time to 45.
                Started.Run(Footprints + "\"Max Footprints\" 64", Footprints + "\"Footprint Fade Time\" 45");
            }
        }

        [Fact]
        public void StepsInAFreshDeathPoolPrintForStepsAfterABloodPool()
        {
            FreshRound();
            try
            {
                // Player 1 dies two steps to the right of player 0, in a lane of their own (items other
                // tests dropped lie at the spawn line); its pool wets player 0's boots.
                Host.transform.position = new Vector3(-0.75f, 0f, -2f);
                Started.Host.Round.allPlayerScripts[1].transform.position = new Vector3(0.75f, 0f, -2f);
                // With 3 steps after a pool, stepsLeft=3 never appears but stepsLeft=2 does, so
                // the count has already dropped when the first print is logged.
                string log = Started.Run(DebugLog + "true", Footprints + "\"Steps After A Blood Pool\" 3",
                    "kill 1 Bludgeoning", "seconds 3", "walk 0 8");
                Assert.Contains("owner print #", log);
                Assert.DoesNotContain("stepsLeft=3 ", log);
                Assert.Contains("stepsLeft=2 ", log);
                Assert.InRange(Prints(), 3, 6);
            }
            finally
            {
                Started.Run(Footprints + "\"Steps After A Blood Pool\" 14", DebugLog + "false", "revive");
            }
        }

        [Fact]
        public void PrintsInTheShipAreKeptRelativeToTheShip()
        {
            FreshRound();
            // Places the host just above the ship's elevatorTransform, so its print should be
            // parented to the ship.
            Host.transform.position = Started.Host.Round.elevatorTransform.position + new Vector3(0f, 0.1f, 0f);
            string log = Started.Run(DebugLog + "true", "frames 2", "damage 0 20", "walk 0 1", DebugLog + "false");
            Assert.Contains("parent=Ship", log);
            DecalProjector print = Object.FindObjectsOfType<DecalProjector>().Single(p => p.isActiveAndEnabled && p.gameObject.name.StartsWith("Footprint_"));
            // The print's parent must be that transform itself.
            Assert.Same(Started.Host.Round.elevatorTransform, print.transform.parent);
            Started.Run("revive");
        }

        [Fact]
        public void PrintsInAPhysicsRegionAreKeptRelativeToItsNetworkObject()
        {
            FreshRound();
            // A vehicle the player stands in: a spawned network object with a physics region.
            var vehicle = new GameObject("Vehicle");
            vehicle.transform.position = Host.transform.position;
            NetworkObject networkObject = vehicle.AddComponent<NetworkObject>();
            networkObject.GlobalObjectIdHash = 777001;
            PlayerPhysicsRegion region = new GameObject("PhysicsRegion").AddComponent<PlayerPhysicsRegion>();
            region.transform.SetParent(vehicle.transform, false);
            region.physicsTransform = region.transform;
            region.parentNetworkObject = networkObject;
            try
            {
                networkObject.Spawn();
                // Registering the region with the round and setting the player's physicsParent to
                // it puts the step inside the region.
                Started.Host.Round.CurrentPlayerPhysicsRegions.Add(region);
                Host.physicsParent = region.transform;
                string log = Started.Run(DebugLog + "true", "damage 0 20", "walk 0 1", DebugLog + "false");
                Assert.Contains("parent=NetworkObject", log);
                DecalProjector print = Object.FindObjectsOfType<DecalProjector>().Single(p => p.isActiveAndEnabled && p.gameObject.name.StartsWith("Footprint_"));
                // The print hangs from the region's transform, not from the vehicle root.
                Assert.Same(region.transform, print.transform.parent);
            }
            finally
            {
                // Undone in order: player unparented, region unregistered, then the vehicle
                // despawned with true.
                Host.physicsParent = null;
                Started.Host.Round.CurrentPlayerPhysicsRegions.Remove(region);
                networkObject.Despawn(true);
                Started.Run("revive", "frames 1");
            }
        }

        [Fact]
        public void HostRateLimitsEachSenderToItsBurst()
        {
            FreshRound();
            string log;
            try
            {
                // One writer, sized to the footprint message's maximum payload, is reused for all
                // twelve contacts.
                var writer = new BloodFXWireWriter(BloodFXWire.Footprint.MaxPayloadBytes);
                Started.Run(DebugLog + "true", "seconds 3");
                // Log offset, so only lines from this burst are searched.
                int from = Started.Log.Length;
                // Twelve contacts, serials 1001 to 1012, all for slot 0.
                for (uint serial = 1; serial <= 12; serial++)
                {
                    BloodFXFootprintWire.WriteContact(writer, new BloodFXFootprintContact(
                        slot: 0, serial: 1000 + serial, foot: BloodFXFoot.Left, parent: BloodFXFootprintParent.World, networkObjectId: 0,
                        positionX: 0f, positionY: 0f, positionZ: 0f, rotationX: 0f, rotationY: 0f, rotationZ: 0f, rotationW: 1f,
                        intensity: 255));
                    // Every send succeeds, so any drop happens where the host receives the
                    // contact.
                    Assert.True(BloodFXNet.SendToServer(BloodFXWire.Footprint.Name, writer));
                }
                log = Started.Log.Substring(from);
            }
            finally
            {
                Started.Run(DebugLog + "false");
            }
            // 12 sent and 4 over the rate means 8 accepted, so the ninth contact, serial 1009, is
            // the first dropped.
            Assert.Equal(4, Regex.Matches(log, "client 0 over its print rate").Count);
            Assert.Contains("contact #1009 dropped", log);
        }
    }
}
