/*
 * Checks the severed head after a Blast death: where it lands, a late joiner seeing it and
 * carrying it aboard, round-end counting and despawn, the belt bag, the hoarding bug, revival, and
 * pickup switched off. Play, WalkTo and Debug come from GibDeathTests through the static import.
 * Round-end checks run in their own host process, because a round end despawns the items the
 * shared host keeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TelviVia.Experience.BloodFX;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static BloodFX.Tests.GibDeathTests;

namespace BloodFX.Tests
{
    /// <summary>The severed head: spawned after a certified burst, carried, counted at round end, despawned.</summary>
    public class SeveredHeadTests
    {

        /// <summary>
        /// Single throws on zero or several heads, so every call also asserts that exactly one head
        /// exists.
        /// </summary>
        private static BloodFXHeadBody Head() => Object.FindObjectsOfType<BloodFXHeadBody>().Single();

        /// <summary>Plays lines on a host of its own in a second process (a round end despawns the level's
        /// items, which the other tests' host keeps).</summary>
        private static string OwnHost(params string[] lines)
        {
            // A fresh GUID folder per call, so two own-host runs do not share a directory.
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-head-" + System.Guid.NewGuid().ToString("N"));
            return Started.OwnHost(AppContext.BaseDirectory, root, lines);
        }

        [Fact]
        public void LateJoinerIsShownTheHeadAndCarriesItIntoTheShip()
        {
            // After the Blast kill, the head lies 0.01 to 0.5 m high and within 1.5 m of (-0.75,
            // 0, 0).
            Play("revive", "kill 0 Blast", "seconds 3");
            BloodFXHeadBody head = Head();
            Assert.True(head.NetworkObject.IsSpawned);
            Assert.InRange(head.transform.position.y, 0.01f, 0.5f);
            Assert.InRange(Vector3.Distance(head.transform.position, new Vector3(-0.75f, 0f, 0f)), 0f, 1.5f);

            string client = Started.WithClient(new[]
            {
                "seconds 5", "status", "pickup 1 Head", "seconds 1", "status", "walk 1 22 0 1", "drop 1", "seconds 2",
            }, "seconds 2");
            // Read before the revive below, because revival removes the head.
            bool aboard = Started.Host.Round.shipBounds.bounds.Contains(head.transform.position);
            bool held = head.isHeld;
            Play("revive");
            WalkTo(1, 0.75f, 0f);

            Assert.Matches(@"Registered BloodFX_HeadBody \(hash 0x[0-9A-F]+\) through NGO's prefab handler", Started.Log);
            Assert.Matches(@"Showed client \d+ 1 head\(s\) already lying in the round", Started.Log);
            Assert.Contains("head: 'Head of Player #0' at (-0.75, 0.13, 0.00) visual=True grabbable=True held=False", client);
            Assert.Contains("visual=True grabbable=True held=True", client);
            Assert.True(aboard);
            Assert.False(held);
        }

        // ---- the rules the head rests on ----

        [Fact]
        public void RoundEndCountsOnlyHeadsAboardTheShipAndDespawnsThem()
        {
            string output = OwnHost("kill 0 Blast", "seconds 2", "pickup 1 Head", "walk 1 22 0 1", "drop 1", "seconds 2",
                "end-round", "status", "revive", "kill 0 Blast", "seconds 2", "end-round", "status");

            // Two end-round commands split the output into three parts. rounds[1] follows the
            // first end-round, after the head was carried aboard; rounds[2] follows the second,
            // where the head was left outside.
            string[] rounds = output.Split("> end-round");
            Assert.Equal(3, rounds.Length);
            Assert.Contains("Round end: 1 of 1 head(s) count as recovered bodies", rounds[1]);
            Assert.Contains("bodies in ship: 1", rounds[1]);
            Assert.Contains("heads=0", rounds[1]);
            Assert.Contains("Round end: 0 of 1 head(s) count as recovered bodies", rounds[2]);
            Assert.Contains("bodies in ship: 0", rounds[2]);
            Assert.Contains("heads=0", rounds[2]);
        }

        [Fact]
        public void BeltBagRefusesTheHeadAHoardingBugCarriesItAndRevivalRemovesIt()
        {
            // The bag attempt must leave the head outside the bag and not pocketed.
            Play("revive", "kill 0 Blast", "seconds 2", "bag Head");
            BloodFXHeadBody head = Head();
            Assert.DoesNotContain(head, Object.FindObjectOfType<BeltBagItem>().objectsInBag);
            Assert.False(head.isPocketed);

            Play("bug-grab Head", "seconds 1");
            HoarderBugAI bug = Object.FindObjectOfType<HoarderBugAI>();
            Assert.Same(head, bug.heldItem?.itemGrabbableObject);
            Assert.True(head.isHeldByEnemy);
            Play("bug-drop", "seconds 2");
            Assert.False(head.isHeldByEnemy);
            Assert.InRange(Vector3.Distance(head.transform.position, bug.transform.position), 0f, 1f);

            // Debug logging is on only around the revive, so the removal line is written.
            string revive = Play(Debug(true), "revive", Debug(false), "status");
            Assert.Matches(@"Head of gib death #\d+ removed: its player is alive again", revive);
            Assert.Contains("heads=0", revive);
        }

        [Fact]
        public void WithPickupOffTheHeadStaysWhereItFell()
        {
            string log;
            // The try/finally turns pickup back on even if an assertion fails. The map check stays
            // inside the try because Head() needs the head that the revive in finally removes.
            try
            {
                log = Play("revive", "set \"2 - Gore Deaths\" \"Severed Head Can Be Picked Up\" false",
                    "kill 0 Blast", "seconds 2", "pickup 1 Head", "status");
                Assert.DoesNotContain(Head().gameObject, HoarderBugAI.grabbableObjectsInMap);
            }
            finally
            {
                Play("set \"2 - Gore Deaths\" \"Severed Head Can Be Picked Up\" true", "revive");
            }

            Assert.Contains("Severed Head Can Be Picked Up is off, so nobody can pick it up and that body counts as lost", log);
            // Not scannable either: the scan node is off.
            Assert.Contains("head: '' at (-0.75, 0.13, 0.00) visual=True grabbable=False held=False", log);
        }
    }
}
