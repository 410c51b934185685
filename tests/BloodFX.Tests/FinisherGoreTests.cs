/*
 * Drives finisher gore on player 1 through the finisher and finisher-end commands with debug
 * logging on. It checks the START and END traces, the pulse counts and end reasons, and the
 * victim's marks on the Finisher channel. The finisher's holder object must be gone afterwards,
 * whether the gore was ended, restarted or stopped at its cap.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TelviVia.Experience.BloodFX;
using UnityEngine;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>BloodFXDirector's finisher gore, as a finisher mod drives it on its victim.</summary>
    public class FinisherGoreTests
    {
        /// <summary>
        /// Builds the Debug Logging set command for "9 - Advanced".
        /// </summary>
        private static string Debug(bool on) => $"set \"9 - Advanced\" \"Debug Logging\" {(on ? "true" : "false")}";

        [Fact]
        public void FinisherPulsesSprayAndDecalsOnTheVictimUntilEnded()
        {
            // About one second of pulses, then an explicit end: the END line must show 3 to 5
            // pulses.
            string output = Started.Run("revive", Debug(true), "finisher 1", "seconds 1", "finisher-end", "frames 2", Debug(false));

            Assert.Contains("BeginFinisherGore: True", output);
            Assert.Contains("finisher gore START key=7 label='example'", output);
            Assert.Contains("body decal player='Player #1' source=finisher", output);
            // At least one body mark lands on the victim's Finisher channel.
            Assert.True(FinisherMarks() >= 1);
            Assert.Matches(@"finisher gore END key=7 label='example' pulses=[3-5] reason=example\.", output);
            Assert.Null(GameObject.Find("TelviVia_BloodFXFinisherGore"));
        }

        [Fact]
        public void FinisherRestartsOnItsKeyAndStopsAtItsHardCapWithThreeDecalPulses()
        {
            // The second finisher on the same key ends the first at once, with pulses=1 and reason
            // "restarted". The new run is left alone for nine seconds and stops at its hard cap.
            string output = Started.Run("revive", Debug(true), "finisher 1", "finisher 1", "seconds 9", Debug(false));
            // Only the output from the restart on, so the counts below cover the second run.
            string run = output.Substring(output.IndexOf("reason=restarted."));

            Assert.Contains("finisher gore END key=7 label='example' pulses=1 reason=restarted.", output);
            // The capped run logs 20 to 29 pulses.
            Assert.Matches(@"finisher gore END key=7 label='example' pulses=2\d reason=max duration\.", run);
            // Exactly three of those pulses report environment decals.
            Assert.Equal(3, Regex.Matches(run, "environmentDecals=\\d").Count);
            Assert.Null(GameObject.Find("TelviVia_BloodFXFinisherGore"));
        }

        private static int FinisherMarks()
        {
            // The victim is player 1, and its channel is keyed by the player's instance ID.
            PlayerControllerB victim = Started.Host.Round.allPlayerScripts[1];
            return BloodFXDecalRegistry.BodyCount(BloodFXDecalRegistry.ChannelFor(victim.GetInstanceID(), BodyChannel.Finisher));
        }
    }
}
