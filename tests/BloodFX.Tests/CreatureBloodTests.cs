/*
 * Drives the creature-blood API with the text commands of Started.Run and checks the results in
 * two ways: by matching answer lines in the returned console output, and by inspecting scene
 * objects afterwards. Each test uses its own numeric keys. Tests that change settings with Set
 * change them back in the last command of the same run. Answers pulls, in output order, the text
 * that follows a lead such as "PlayCreatureBleed: ", so a test can compare a whole sequence of
 * accept and refuse results in one assert.
 */
using System.Linq;
using TelviVia.Experience.BloodFX;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>BloodFXCreatureBlood as another mod calls it: bleeds, streams, wounds, slashes, marks, splatters.</summary>
    public class CreatureBloodTests
    {
        /// <summary>
        /// The section name carries its own quotes because Set splices it into the command
        /// unchanged, so names with spaces arrive quoted.
        /// </summary>
        private const string Section = "\"7 - Creature Blood\"";

        /// <summary>
        /// Builds a command such as set "7 - Creature Blood" "Max Streams Total" 3. The section
        /// must already be quoted; the key is quoted here; the value goes in bare.
        /// </summary>
        private static string Set(string section, string key, string value) => $"set {section} \"{key}\" {value}";

        /// <summary>
        /// The END and REFUSED stream traces asserted below come from runs that switch this on
        /// first and off last.
        /// </summary>
        private static string Debug(bool on) => Set("\"9 - Advanced\"", "Debug Logging", on ? "true" : "false");

        [Fact]
        public void EveryCreatureCallShowsBlood()
        {
            // Takes the world decal count before the run, so the last assert shows that this run
            // added decals whatever earlier tests left behind.
            int decals = BloodFXDecalRegistry.WorldCount;
            // The stream and wound stay open through the pulses, the prewarm and ten frames, and
            // are ended last. This way every pulse and frame runs against live effects.
            string output = Started.Run(
                "creature-bleed 101 0 1 5",
                "creature-stream 102 0 1 5",
                "creature-pulse stream 102 1",
                "creature-wound 103 0 1 6",
                "creature-pulse wound 103 1",
                "creature-slash 104 0 1 5",
                "creature-mark 105 0 1 5",
                "impact-splatter 106 0 1.5 19.8 0 0 -1",
                "creature-prewarm",
                "frames 10",
                "creature-stream-end 102",
                "creature-wound-end 103");

            // Both answers come on one output line, which is why the check matches them together.
            Assert.Contains("IsAvailable: True, PlayCreatureBleed: True", output);
            Assert.Contains("BeginCreatureStream: True", output);
            Assert.Contains("BeginCreatureWound: True", output);
            Assert.Contains("PlayCreatureSlash: True", output);
            Assert.Contains("PlaceCreatureBodyMark: True", output);
            Assert.Contains("PlayImpactSplatter: True", output);
            Assert.Contains("PrewarmCreatureBlood: True, IsCreatureBloodPrewarmed: True", output);
            Assert.True(BloodFXDecalRegistry.WorldCount > decals);
            // Any command that prints "failed" anywhere in the output fails the test.
            Assert.DoesNotContain("failed", output);
        }

        [Fact]
        public void BleedsAndSplattersAreGatedPerKeyAndInvalidImpactsRefused()
        {
            // The second call on key 111 and on key 113 comes straight after the first. Key 114
            // ends with the zero vector, and key 115 has NaN as its first coordinate.
            string output = Started.Run(
                "creature-bleed 111 0 1 5",
                "creature-bleed 111 0 1 5",
                "creature-bleed 112 0 1 5",
                "impact-splatter 113 0 1.5 19.8 0 0 -1",
                "impact-splatter 113 0 1.5 19.8 0 0 -1",
                "impact-splatter 114 0 1 5 0 0 0",
                "impact-splatter 115 NaN 1 5 0 0 -1");

            // Order traced: 111 is accepted, 111 again is refused, and a new key, 112, is
            // accepted.
            Assert.Equal(new[] { "True", "False", "True" }, Answers(output, "PlayCreatureBleed: "));
            // Order traced: 113 is accepted, 113 again is refused, 114 with a zero-length final
            // vector is refused, and 115 with NaN is refused.
            Assert.Equal(new[] { "True", "False", "False", "False" }, Answers(output, "PlayImpactSplatter: "));
            // The accepted splatter put its wall splat on the north wall it hit.
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.Rendering.HighDefinition.DecalProjector>(),
                p => p.isActiveAndEnabled && p.transform.position.z > 19.5f && p.transform.position.y > 0.5f);
        }

        [Fact]
        public void StreamsKeepTheirCapsNearerReplaceFartherAndFollowTheirSource()
        {
            // Caps are 2 per creature and 3 in total. Streams 121 to 123 share the trailing
            // "Beast" argument, so 123 hits the creature cap. 124 at z=10 fills the third total
            // slot. 125 at z=3 is nearer and takes 124's place. 126 at z=15 is farther than all of
            // them and is refused.
            string output = Started.Run(
                Debug(true),
                Set(Section, "Max Streams Per Creature", "2"),
                Set(Section, "Max Streams Total", "3"),
                "creature-stream 121 0 1 6 Beast",
                "creature-stream 122 0 1 6 Beast",
                "creature-stream 123 0 1 6 Beast",
                "creature-stream 124 0 1 10",
                "creature-stream 125 0 1 3",
                "creature-stream 126 0 1 15");
            // Moves creature 125 to (2, 1, 3). Two frames later its stream should sit at (2, 2,
            // 3), one unit above the creature, within 0.1 units (squared distance 0.01).
            GameObject.Find("Creature125").transform.position = new Vector3(2f, 1f, 3f);
            Started.Run("frames 2");
            bool followed = Object.FindObjectsOfType<BloodFXCreatureStream>()
                .Any(s => (s.transform.position - new Vector3(2f, 2f, 3f)).sqrMagnitude < 0.01f);
            // Destroying the source ends its stream, and the END line with reason "source
            // destroyed" shows up in the next run's output.
            Object.Destroy(GameObject.Find("Creature125"));
            // Ends the two Beast streams and puts the caps back to 6 and 12 with debug off.
            output += Started.Run(
                "frames 2",
                "creature-stream-end 121", "creature-stream-end 122",
                Set(Section, "Max Streams Per Creature", "6"),
                Set(Section, "Max Streams Total", "12"),
                Debug(false));

            // Two on one creature, a third refused; at three in all the far one gives way to a
            // nearer one, and a farther one is refused.
            Assert.Equal(new[] { "True", "True", "False", "True", "True", "False" }, Answers(output, "BeginCreatureStream: "));
            Assert.Contains("reason=CreatureCap", output);
            Assert.Contains("creature stream END key=124 label='example' beats=0 decals=0 reason=evicted (far).", output);
            Assert.Contains("creature stream REFUSED key=126 label='example' reason=GlobalCap", output);
            Assert.True(followed);
            Assert.Contains("creature stream END key=125 label='example' beats=0 decals=0 reason=source destroyed.", output);
        }

        [Fact]
        public void OnlyTheNearestStreamsSplashWallsAndThicknessSetsTheFlow()
        {
            // Thickness is changed between the two begins, which shows that each stream keeps the
            // thickness in force when it began. With one wall-splashing slot, only the nearer
            // stream, 131 at z=3, may leave decals.
            string output = Started.Run(
                Debug(true),
                Set(Section, "Streams That Splash Walls", "1"),
                Set(Section, "Stream Thickness", "1"),
                "creature-stream 131 0 1 3",
                Set(Section, "Stream Thickness", "8"),
                "creature-stream 132 0 1 12");
            // Each stream is found one unit above its creature's position (0, 1, 3) and (0, 1,
            // 12); see StreamRate.
            float thin = StreamRate(new Vector3(0f, 2f, 3f));
            float thick = StreamRate(new Vector3(0f, 2f, 12f));
            // Ten pulses each, 0.3 s apart, give the beats=10 that both END lines must show.
            for (int i = 0; i < 10; i++)
            {
                output += Started.Run("creature-pulse stream 131 1", "creature-pulse stream 132 1", "seconds 0.3");
            }
            output += Started.Run(
                "creature-stream-end 131", "creature-stream-end 132",
                Set(Section, "Streams That Splash Walls", "6"),
                Set(Section, "Stream Thickness", "4"),
                Debug(false));

            // Thickness 8 against thickness 1 must give exactly 8 times the emission rate, to
            // three decimals.
            Assert.Equal(8f, thick / thin, 3);
            // The trailing space in the pattern limits the count to one digit, 1 to 4, so a count
            // such as 10 does not match. Stream 132 must show decals=0 because it holds no splash
            // slot.
            Assert.Matches("creature stream END key=131 label='example' beats=10 decals=[1-4] ", output);
            Assert.Contains("creature stream END key=132 label='example' beats=10 decals=0 ", output);
        }

        [Fact]
        public void StreamsOffRefusesStreamsWoundsAndSlashes()
        {
            // Switching creature streams off refuses wounds and slashes as well, not only streams.
            // The last command switches it back on.
            string output = Started.Run(
                Set(Section, "Creature Streams Enabled", "false"),
                "creature-stream 141 0 1 5",
                "creature-wound 142 0 1 5",
                "creature-slash 143 0 1 5",
                Set(Section, "Creature Streams Enabled", "true"));

            Assert.Contains("BeginCreatureStream: False", output);
            Assert.Contains("BeginCreatureWound: False", output);
            Assert.Contains("PlayCreatureSlash: False", output);
        }

        [Fact]
        public void WoundGraphsFollowTheCreatureTintedAndTheSplashLiesOnTheFloor()
        {
            // A wound at z=7 on creature 151. Two frames let its effects spawn before they are
            // looked up.
            Started.Run("creature-wound 151 0 1 7", "frames 2");
            Transform creature = GameObject.Find("Creature151").transform;
            VisualEffect[] onCreature = creature.GetComponentsInChildren<VisualEffect>();
            // The splash is not under the creature, so the test takes the active Gush_Splash_A
            // nearest to it.
            VisualEffect splash = Object.FindObjectsOfType<VisualEffect>()
                .Where(v => v.name.StartsWith("Gush_Splash_A") && v.gameObject.activeInHierarchy)
                .OrderBy(v => (v.transform.position - creature.position).sqrMagnitude).First();
            // Colours are read while the wound is live. After the end and one second, the same
            // splash is read again as parked.
            var tinted = onCreature.Append(splash).Select(MainColor).ToList();
            Started.Run("creature-wound-end 151", "seconds 1");
            Vector4 parked = MainColor(splash);

            // The gush and its drip ride on the creature; with the splash, all three carry the green
            // creature tint over the red authored colour (0.4, 0, 0), which comes back once parked.
            Assert.Equal(new[] { "Gush_Arterial_A", "Gush_Drip_A" }, onCreature.Select(v => v.name.Split("_Wound")[0]).OrderBy(n => n));
            Assert.All(tinted, c => Assert.True(c.y > c.x, $"not tinted: {c}"));
            // The splash lies on the floor (y=0) right below the wound's z of 7.
            Assert.Equal(0f, splash.transform.position.y, 3);
            Assert.Equal(7f, splash.transform.position.z, 3);
            Assert.Equal(new Vector4(0.4f, 0f, 0f, 1f), parked);
        }

        [Fact]
        public void BodyMarksStopAtTheCreatureCap()
        {
            string section = "\"5 - Blood On Bodies\"";
            // The registry channel for creature key 161. Body counts are read from it directly,
            // not from the output.
            long channel = BloodFXDecalRegistry.ChannelFor(161, BodyChannel.Creature);
            Started.Run(Set(section, "Max Blood On Each Creature", "2"));
            // Three marks with a cap of 2 must leave exactly 2.
            Started.Run("creature-mark 161 0 1 5", "creature-mark 161 0 1 5", "creature-mark 161 0 1 5");
            int atTwo = BloodFXDecalRegistry.BodyCount(channel);
            Started.Run(Set(section, "Max Blood On Each Creature", "10"));
            // Eight more marks with the cap raised to 10.
            for (int i = 0; i < 8; i++)
            {
                Started.Run("creature-mark 161 0 1 5");
            }
            int atTen = BloodFXDecalRegistry.BodyCount(channel);
            // A cap of 0 refuses the mark outright. The same run puts the cap back to 10.
            string off = Started.Run(Set(section, "Max Blood On Each Creature", "0"), "creature-mark 161 0 1 5",
                Set(section, "Max Blood On Each Creature", "10"));

            Assert.Equal(2, atTwo);
            // Past the setting, six is the most one creature carries.
            Assert.Equal(6, atTen);
            Assert.Contains("PlaceCreatureBodyMark: False", off);
        }

        /// <summary>
        /// Splits on '\n' and, for each line containing the lead, takes the text after its first
        /// occurrence, trimmed. For "IsAvailable: True, PlayCreatureBleed: True" with lead
        /// "PlayCreatureBleed: " this yields "True". Trim also drops a trailing '\r'.
        /// </summary>
        private static string[] Answers(string output, string lead) =>
            output.Split('\n').Where(l => l.Contains(lead)).Select(l => l.Substring(l.IndexOf(lead) + lead.Length).Trim()).ToArray();

        /// <summary>
        /// Reads the effect's exposed vector property BloodColorMain: red, green, blue and alpha in
        /// x, y, z and w.
        /// </summary>
        private static Vector4 MainColor(VisualEffect effect) => effect.GetVector4(Shader.PropertyToID("BloodColorMain"));

        /// <summary>
        /// Single throws unless exactly one creature stream lies within 0.1 units of the origin.
        /// The result is the emission rateOverTimeMultiplier of the stream's first child
        /// ParticleSystem.
        /// </summary>
        private static float StreamRate(Vector3 origin) => Object.FindObjectsOfType<BloodFXCreatureStream>()
            .Single(s => (s.transform.position - origin).sqrMagnitude < 0.01f)
            .GetComponentInChildren<ParticleSystem>().emission.rateOverTimeMultiplier;
    }
}
