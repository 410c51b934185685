/*
 * Tests when body and world blood is cleared: a client leaving, ResetPlayerBloodObjects, a stray
 * disconnect, the ship leaving and the revive that follows. All tests share the one Started host,
 * so each begins with "revive", which itself logs a round clear, to start from a known round.
 * Counts are read from status prints with the BloodStatus helpers, which always take the last
 * print in the text given.
 */
using GameNetcodeStuff;
using Xunit;
using static BloodFX.Tests.BloodStatus;

namespace BloodFX.Tests
{
    public class BloodClearTests
    {
        [Fact]
        public void APlayerLeavingTakesOnlyTheirBodyBloodAndClearsTheirRound()
        {
            // Debug logging is needed for the host's observer wound line, so the finally block
            // turns it off and revives even when an assert fails. This keeps later tests from
            // seeing the extra logging or this test's blood.
            try
            {
                // Slot 0 is hit on the host before the client joins; this is the body blood that
                // must survive the client leaving.
                Started.Run("revive", DebugOn, "damage 0 20");
                // The current log length marks where the host's lines from the client session
                // begin, so they can be cut out below apart from earlier output.
                int from = Started.Log.Length;
                // The returned string is the client's own output; the host's lines go to
                // Started.Log.
                string client = Started.WithClient(new[] { "damage 1 20", "seconds 2", "disconnect", "status" });
                string host = Started.Log.Substring(from);
                // A few host frames let the host handle the disconnect before its status is read.
                string after = Started.Run("frames 5", "status");

                // The pattern [^\n]* keeps the match on one line of the host log.
                Assert.Matches("wound player='Player #1' [^\\n]* path=observer count=1/8", host);
                // On the host, only the leaving player's body blood goes: slot 0 keeps its decal.
                Assert.Equal(1, Body(after, 0));
                Assert.Equal(0, Body(after, 1));
                // The disconnecting client clears its whole round, with no live gib pieces to
                // return.
                Assert.Contains("Round clear (GameNetworkManager.Disconnect): returned 0 live gib piece(s), cleared ", client);
                Assert.Equal(0, World(client));
                Assert.Equal(0, Body(client, 1));
            }
            finally
            {
                Started.Run(DebugOff, "revive");
            }
        }

        [Fact]
        public void ResetClearsBodyBloodOnlyWhenAskedAndAStraySlotLeavingChangesNothing()
        {
            // These are the game's own methods called on the host's objects, not console commands.
            StartOfRound round = Started.Host.Round;
            PlayerControllerB second = round.allPlayerScripts[1];
            string hit = Started.Run("revive", "damage 0 20", "frames 40", "damage 1 20", "status");
            second.ResetPlayerBloodObjects(false);
            // Slot 7 holds no blood here; its disconnect must leave both body counts as they were.
            round.OnPlayerDC(7, 7);
            string kept = Started.Run("status");
            // Passing true clears only this player's body blood; slot 0 and the world decal count
            // stay as they were after the hits.
            second.ResetPlayerBloodObjects(true);
            string reset = Started.Run("status");

            Assert.Equal(1, Body(hit, 1));
            Assert.Equal(1, Body(kept, 0));
            Assert.Equal(1, Body(kept, 1));
            Assert.Equal(1, Body(reset, 0));
            Assert.Equal(0, Body(reset, 1));
            Assert.Equal(World(hit), World(reset));
        }

        [Fact]
        public void TheShipLeavingAndTheReviveClearTheRound()
        {
            // The items are held through the round's end, so the ship leaving does not despawn them.
            string before = Started.Run("revive", "round-start", "seconds 1.5", "pickup 1 FlashlightItem", "pickup 1 MugItem",
                "pickup 1 BeltBag", "damage 1 20", "frames 40", "kill 0 Bludgeoning", "status");
            string left = Started.Run("ship-leave", "seconds 2.1", "status");
            // No revive command is given; the ReviveDeadPlayers clear must happen during these
            // commands.
            string revived = Started.Run("seconds 1.5", "drop 1", "status");

            Assert.True(World(before) > 0);
            Assert.Equal(1, Pools(before));
            Assert.Equal(1, Body(before, 1));
            // The clear must report exactly the world count printed before it, so no decal is
            // added or lost in between.
            Assert.Contains($"Round clear (StartOfRound.ShipHasLeft): returned 0 live gib piece(s), cleared {World(before)} world decal(s) and 1 pool(s).", left);
            Assert.Equal(0, World(left));
            Assert.Equal(0, Pools(left));
            Assert.Equal(0, Body(left, 0));
            Assert.Equal(0, Body(left, 1));
            Assert.Contains("Round clear (StartOfRound.ReviveDeadPlayers)", revived);
            Assert.Contains("bodyDecals[0]=0(hp 100)", revived);
        }
    }
}
