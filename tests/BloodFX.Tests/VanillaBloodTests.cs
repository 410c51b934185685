/*
 * Checks that Replace Vanilla Blood keeps the game's own blood drops hidden while it is on and
 * lets them show while it is off, counting active pooled drops on player slots 0 and 1 after each
 * hit.
 */
using System.Linq;
using GameNetcodeStuff;
using Xunit;
using static BloodFX.Tests.BloodStatus;

namespace BloodFX.Tests
{
    public class VanillaBloodTests
    {
        [Fact]
        public void ReplaceVanillaBloodKeepsTheGamesDropsOffOnlyWhileOn()
        {
            const string general = "1 - General";
            try
            {
                // With the setting on, 20 damage to each slot must leave no active drop; the
                // frames step gives the first hit time to settle before the second.
                Started.Run("revive", "damage 0 20", "frames 40", "damage 1 20");
                int replaced = Drops(0) + Drops(1);
                Started.Run(Set(general, "Replace Vanilla Blood", false), "frames 40", "damage 0 20", "frames 40", "damage 1 20");

                Assert.Equal(0, replaced);
                Assert.Equal(1, Drops(0));
                Assert.Equal(1, Drops(1));
            }
            finally
            {
                // Turns the setting back on and revives even when an assert fails, so later tests
                // on the shared host start from the usual state.
                Started.Run(Set(general, "Replace Vanilla Blood", true), "revive");
            }
        }

        /// <summary>
        /// Counts only active objects in the player's blood pool, so drops that are pooled but
        /// hidden are not counted.
        /// </summary>
        private static int Drops(int slot)
        {
            PlayerControllerB player = Started.Host.Round.allPlayerScripts[slot];
            return player.playerBloodPooledObjects.Count(drop => drop.activeSelf);
        }
    }
}
