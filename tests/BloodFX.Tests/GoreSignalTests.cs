/*
 * Subscribes the example's test listeners to BloodFXGoreSignal and checks what they print when
 * bursts happen. A "signal" command selects which listener is added, or "off" removes them, and
 * "creature-bleed" and "kill" produce the bursts. The tests check where each burst is and its gib
 * flag and tint, that a throwing listener is reported only once, and that nothing is heard once
 * listeners are removed.
 */
using System.Linq;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>BloodFXGoreSignal as other mods subscribe to it.</summary>
    public class GoreSignalTests
    {
        [Fact]
        public void SubscribersHearEveryBurstWithItsGibFlagAndTint()
        {
            // Clears any listeners and revives first, so the output below has only this test's
            // lines.
            Started.Run("signal off", "status", "revive", "seconds 1");
            string output = Started.Run("signal plain", "signal gib", "signal tint", "creature-bleed 171 0 1 5", "kill 0 Blast", "seconds 2", "status",
                "signal off", "revive", "seconds 1");

            Assert.Contains("signal: plain at (0.00, 1.00, 5.00) dir (0.00, 1.00, 0.00) weight 1.00", output);
            Assert.Contains("signal: gib at (0.00, 1.00, 5.00) dir (0.00, 1.00, 0.00) weight 1.00 gib=False", output);
            Assert.Contains("signal: tint at (0.00, 1.00, 5.00) dir (0.00, 1.00, 0.00) weight 1.00 gib=False tint=RGBA(0.200, 0.600, 0.100, 1.000)", output);
            // The body bursting into pieces is a gib burst.
            Assert.Contains(output.Split('\n'), l => l.Contains("signal: gib at") && l.Contains("gib=True"));
            // The body's own burst reports gib=True with an all-zero tint.
            Assert.Contains(output.Split('\n'), l => l.Contains("signal: tint at") && l.Contains("gib=True tint=RGBA(0.000, 0.000, 0.000, 0.000)"));
        }

        [Fact]
        public void AThrowingSubscriberIsReportedOnceAndUnsubscribedOnesHearNothing()
        {
            Started.Run("signal off", "status");
            // Two bleeds reach the listeners before "off" and a third comes after it.
            string output = Started.Run("signal throw", "signal plain", "creature-bleed 172 0 1 5", "creature-bleed 173 0 1 5", "status",
                "signal off", "creature-bleed 174 0 1 5", "status");
            string[] lines = output.Split('\n');

            // Only one report is written even though the throwing listener hears two bursts.
            Assert.Single(lines, l => l.Contains("A BloodFXGoreSignal listener from BloodFX.Example threw InvalidOperationException: example listener fault"));
            Assert.Equal(2, lines.Count(l => l.Contains("signal: plain at")));
            // The text after the last status marker covers only the bleed that happened after
            // "off", so it must have no listener lines.
            Assert.DoesNotContain("signal:", output.Substring(output.LastIndexOf("status t=")));
        }
    }
}
