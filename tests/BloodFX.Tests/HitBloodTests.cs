/*
 * Plays hits on players through example commands and checks the burst, the splats on walls and
 * floors, and the wounds that ride on the players' bones. Count, World, Body, Set, DebugOn and
 * DebugOff come from BloodStatus; the tests read their results from the run's output, alongside
 * particles and decal projectors found in the scene. Waits of 40 frames keep hits apart so each
 * one gets its own burst, while shorter gaps bring out the duplicate and rate-limit paths. Each
 * test restores in finally any setting it changed: debug logging, the wound and splat caps, the
 * hide distance and the blood amount.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static BloodFX.Tests.BloodStatus;

namespace BloodFX.Tests
{
    public class HitBloodTests
    {
        /// <summary>
        /// The section that holds the hide-distance setting.
        /// </summary>
        private const string Performance = "8 - Performance";

        [Fact]
        public void HitsOnTwoPlayersBurstSplatAndWoundUnderTheirBones()
        {
            try
            {
                // Zero damage produces no hit at all, so three hits give three splats, one wound
                // on player 0 and two on player 1.
                string output = Started.Run("revive", DebugOn, "damage 0 20", "frames 40", "damage 1 20", "frames 40",
                    "damage 1 10", "damage 0 0", "frames 1", "status");

                Assert.Contains("hit player='Player #0' dmg=20 tier=Medium dirKnown=y path=owner burst=y.", output);
                Assert.Contains("hit player='Player #1' dmg=10 tier=Small dirKnown=y path=owner burst=y.", output);
                Assert.DoesNotContain("dmg=0", output);
                Assert.Equal(3, Count(output, "splatter tier="));
                Assert.True(Playing("BloodBurst") > 0);
                Assert.True(Playing("BloodSpray") > 0);
                Assert.True(World(output) > 0);
                Assert.Equal(1, Body(output, 0));
                Assert.Equal(2, Body(output, 1));
                PlayerControllerB second = Started.Host.Round.allPlayerScripts[1];
                DecalProjector[] wounds = second.GetComponentsInChildren<DecalProjector>();
                Assert.Equal(2, wounds.Length);
                // Each wound is parented under a body bone, so it moves with the player.
                Assert.All(wounds, wound => Assert.Matches("^(spine|arm|hand|thigh|shin|foot)", wound.transform.parent.name));
            }
            finally
            {
                Started.Run(DebugOff);
            }
        }

        [Fact]
        public void ARepeatIsDroppedAndAHitPastTheBurstRateStillWounds()
        {
            try
            {
                // The repeated hit in the same frame is dropped, and the hit after ten frames
                // falls inside the burst rate limit but still adds a wound, giving two wounds and
                // one splat.
                string output = Started.Run("revive", DebugOn, "damage 1 10", "damage 1 10", "frames 10", "damage 1 10", "status");

                Assert.Equal(1, Count(output, "hit SUPPRESSED (duplicate"));
                Assert.Equal(1, Count(output, "burst=rate limited"));
                Assert.Equal(1, Count(output, "splatter tier="));
                Assert.Equal(2, Body(output, 1));
            }
            finally
            {
                Started.Run(DebugOff);
            }
        }

        [Fact]
        public void TheWoundCapKeepsTheNewestAndFadesTheOldest()
        {
            try
            {
                // With a cap of two, the second and third hits both report count=2/2.
                string output = Started.Run("revive", DebugOn, Set("5 - Blood On Bodies", "Max Blood On Each Player", 2),
                    "damage 1 10", "frames 40", "damage 1 10", "frames 40", "damage 1 10", "status");
                PlayerControllerB second = Started.Host.Round.allPlayerScripts[1];
                // Right after the third hit there are three projectors, because the oldest is
                // still fading out.
                int riding = second.GetComponentsInChildren<DecalProjector>().Length;
                string later = Started.Run("seconds 2", "status");

                Assert.Equal(2, Count(output, "count=2/2"));
                Assert.Equal(2, Body(output, 1));
                Assert.Equal(3, riding);
                // Two seconds later the faded wound has gone, leaving the two newest.
                Assert.Equal(2, second.GetComponentsInChildren<DecalProjector>().Length);
                Assert.Equal(2, Body(later, 1));
            }
            finally
            {
                Started.Run(DebugOff, Set("5 - Blood On Bodies", "Max Blood On Each Player", 8));
            }
        }

        [Fact]
        public void TheWallAndFloorCapBoundsTheSplatsAndZeroPlacesNone()
        {
            const string decals = "4 - Blood On Walls And Floors";
            try
            {
                // Three hits with a cap of 3 give exactly three world splats.
                string capped = Started.Run("revive", Set(decals, "Max Wall And Floor Blood", 3), "damage 0 20", "frames 40",
                    "damage 1 20", "frames 40", "damage 0 20", "status");
                // Setting the cap to 0 blocks new splats, but the three already placed stay, so
                // World still reports 3.
                string none = Started.Run(DebugOn, Set(decals, "Max Wall And Floor Blood", 0), "frames 40", "damage 1 20", "status");

                Assert.Equal(3, World(capped));
                Assert.DoesNotContain("splatter tier=", none);
                Assert.Contains("hit player='Player #1' dmg=20", none);
                Assert.Equal(3, World(none));
            }
            finally
            {
                Started.Run(DebugOff, Set(decals, "Max Wall And Floor Blood", 48));
            }
        }

        [Fact]
        public void AFarHitWoundsWithoutSprayOrSplats()
        {
            try
            {
                // Both players back at their spawns: player 1 stands 1.5 m from player 0's camera.
                Started.Run("revive", "kill 0 Bludgeoning", "kill 1 Bludgeoning", "revive");
                // With blood hidden beyond 1 m, player 1 at 1.5 m gets a wound but no spray or
                // splats.
                string output = Started.Run(DebugOn, Set(Performance, "Hide Blood Farther Than", 1), "damage 1 20", "status");
                // Player 0's hit is at the camera, so it is within range and splats.
                string near = Started.Run("frames 40", "damage 0 20", "status");

                Assert.Contains("hit burst SKIPPED (far 1.5m) player='Player #1'.", output);
                Assert.DoesNotContain("splatter tier=", output);
                Assert.Equal(0, World(output));
                Assert.Equal(1, Body(output, 1));
                Assert.Contains("splatter tier=Medium", near);
            }
            finally
            {
                Started.Run(DebugOff, Set(Performance, "Hide Blood Farther Than", 100));
            }
        }

        [Fact]
        public void BloodAmountScalesTheBurst()
        {
            try
            {
                // Six seconds lets earlier bursts finish, so the particle count reflects this hit
                // alone.
                Started.Run("revive", "seconds 6", "damage 1 20", "frames 1");
                int plain = Playing("BloodBurst");
                Started.Run(Set("1 - General", "Blood Amount", 2), "seconds 6", "damage 1 20", "frames 1");

                Assert.True(plain > 0);
                // A blood amount of 2 doubles the live particles of one burst.
                Assert.Equal(2 * plain, Playing("BloodBurst"));
            }
            finally
            {
                Started.Run(Set("1 - General", "Blood Amount", 1));
            }
        }

        [Fact]
        public void ObserversBleedForAnotherPlayersHitsAndSkipTheReassertAfterAHeal()
        {
            try
            {
                Started.Run("revive", DebugOn);
                // The log length before the client runs marks where this test's host lines begin.
                int from = Started.Log.Length;
                // The client hurts its own player; the host watches it through the observer paths.
                Started.WithClient(new[]
                {
                    "damage 1 20", "seconds 3", "injure 1", "seconds 3", "heal 1", "injure 1", "seconds 3", "hit 1 15", "seconds 3",
                });
                string host = Started.Log.Substring(from);

                // The host learns of the client's hit through the observer path, which carries no
                // direction.
                Assert.Contains("hit player='Player #1' dmg=20 tier=Medium dirKnown=n path=observer burst=y.", host);
                Assert.Contains("hit player='Player #1' dmg=20 tier=Medium dirKnown=n path=observer-critical burst=y.", host);
                Assert.Contains("observer-critical SKIPPED (re-assert after heal) player='Player #1'.", host);
                // This hit comes within the burst rate limit, so it is rate limited on the host
                // while its direction comes from the stash.
                Assert.Contains("hit player='Player #1' dmg=15 tier=Medium dirKnown=stash path=observer burst=rate limited.", host);
                Assert.Matches("wound player='Player #1' [^\\n]* path=observer count=3/8", host);
            }
            finally
            {
                Started.Run(DebugOff);
            }
        }

        /// <summary>Live particles of the playing systems whose object name starts with the prefix.</summary>
        private static int Playing(string prefix) => Object.FindObjectsOfType<ParticleSystem>()
            .Where(system => system.isPlaying && system.gameObject.name.StartsWith(prefix))
            .Sum(system => system.particleCount);
    }
}
