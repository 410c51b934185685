/*
 * Drives the example game through text commands and checks its log and its live scene for deaths
 * that burst a body into pieces. Play runs the commands with one frame after each, so a line that
 * only shows up after that frame still lands in the returned log. WalkTo, Projectors, PlayingClips
 * and PieceBodies read positions, decals, sounds and pieces straight from the running scene. Most
 * tests start with "revive", and a finally block restores any setting a test changed, because
 * every test shares one running host. The tests cover the host's burst, a client's view of it,
 * killer-chosen outcomes, late joins, the gib API, prewarm, policy refusals, piece caps and
 * silenced bursts.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TelviVia.Experience.BloodFX;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BloodFX.Tests
{
    /// <summary>Gore deaths that burst the body: claim, certify, outcome, pieces, killers, late join, the gib API, prewarm.</summary>
    public class GibDeathTests
    {
        /// <summary>
        /// The section name carries its own quotes so that a name containing spaces stays a single
        /// argument in a "set" command.
        /// </summary>
        internal const string Gore = "\"2 - Gore Deaths\"";

        /// <summary>Plays lines as the example's main loop does: one frame after each.</summary>
        internal static string Play(params string[] lines) =>
            Started.Run(lines.SelectMany(line => new[] { line, "frames 1" }).ToArray());

        /// <summary>
        /// Tests turn debug logging on to get the detailed lines their asserts match, and turn it
        /// off again in finally so later tests are not affected.
        /// </summary>
        internal static string Debug(bool on) => "set \"9 - Advanced\" \"Debug Logging\" " + (on ? "true" : "false");

        /// <summary>Walks a player (owned here) to a point on the floor.</summary>
        internal static void WalkTo(int player, float x, float z)
        {
            // The player's position is read here, but the move itself is done by a "walk" command,
            // so the player must be one this side controls.
            Vector3 at = Started.Host.Round.allPlayerScripts[player].transform.position;
            var way = new Vector3(x - at.x, 0f, z - at.z);
            // Each step covers 0.7 along the floor, so a distance of 18.6 gives 26.57 steps, which
            // rounds to 27.
            int steps = Mathf.RoundToInt(way.magnitude / 0.7f);
            // A distance under 0.35 rounds to zero steps, so no walk command is sent and the
            // player stays where it is.
            if (steps > 0)
            {
                Vector3 d = way.normalized;
                // Invariant culture keeps a dot as the decimal point whatever the machine's
                // locale, so the command parser reads the unit direction correctly.
                Play(string.Format(CultureInfo.InvariantCulture, "walk {0} {1} {2:F3} {3:F3}", player, steps, d.x, d.z));
            }
        }

        /// <summary>
        /// Only active projectors count, so spots that have faded out are not included when counts
        /// are compared before and after a burst.
        /// </summary>
        private static int Projectors(string name) =>
            Object.FindObjectsOfType<UnityEngine.Rendering.HighDefinition.DecalProjector>()
                .Count(p => p.isActiveAndEnabled && p.gameObject.name.StartsWith(name));

        /// <summary>
        /// A clip counts only while it is playing, so callers have to read this right after the
        /// frame that started the sound.
        /// </summary>
        private static int PlayingClips(string prefix) =>
            Object.FindObjectsOfType<AudioSource>().Count(s => s.clip != null && s.clip.name.StartsWith(prefix) && s.isPlaying);

        /// <summary>
        /// Pieces are found under the gib root object by name, and inactive ones are left out, so
        /// the length matches the pieces still in play.
        /// </summary>
        private static Rigidbody[] PieceBodies() =>
            GameObject.Find("TelviVia_BloodFXGibs").GetComponentsInChildren<Rigidbody>().Where(b => b.gameObject.activeInHierarchy).ToArray();

        [Fact]
        public void BlastBurstsTheHostPlayerIntoPiecesThatLandSettleAndReturn()
        {
            // A ten-second piece lifetime lets the test see the pieces expire within its own
            // timeline.
            Play("revive", "seconds 3", $"set {Gore} \"Body Piece Lifetime\" 10");
            try
            {
                // Moves player 0 to the spot the floor and wall splat assertions below depend on.
                WalkTo(0, -18.6f, 0f);
                // Suit 1 is put on first so the pieces can be matched against that suit's material
                // further down.
                Play("suit 0 1");
                int spots = Projectors("BloodSpots");
                string log = Play("kill 0 Blast 0 12");
                // The burst sound is counted right after the kill's frame, before it finishes
                // playing.
                int burstSounds = PlayingClips("Sfx_GibBurst");
                // Two more frames let the burst report lines appear before status prints the body
                // decal line.
                log += Play("frames 2", "status");

                // A Full outcome on the host is claimed by the host itself, so the accept line
                // names client 0.
                Assert.Contains("took the Full outcome; claiming it from the host", log);
                Assert.Matches(@"Gib death #\d+: slot 0 \(Blast, Full\) from client 0 accepted", log);
                Assert.Matches(@"Gib death #\d+ burst played .* mist=", log);
                Assert.Matches(@"ring: .* placedFloor=[1-9]", log);
                Assert.Matches(@"walls: .* placedWall=[1-9]", log);
                Assert.Matches(@"mode=blast .* armL=1 armR=1 legL=1 legR=1 torso=1 pelvis=1 chunk=\d+", log);
                // A body that burst leaves no corpse, which status reports as corpse=no.
                Assert.Matches(@"bodyDecals\[0\]=\d+\(dead, corpse=no\)", log);
                Assert.True(burstSounds > 0);
                // Suit index 1 is the same one given to player 0 above, so at least one active
                // piece must render with it.
                Material suit = Started.Host.Round.unlockablesList.unlockables[1].suitMaterial;
                Assert.Contains(GameObject.Find("TelviVia_BloodFXGibs").GetComponentsInChildren<Renderer>(),
                    r => r.gameObject.activeInHierarchy && r.sharedMaterials.Contains(suit));
                // Taken right after launch, this is the number that must still be present once the
                // pieces have settled.
                int launched = BloodFXGibPieces.LiveCount;
                Assert.InRange(launched, 7, 20);

                // About seven seconds have passed, which is under the ten-second lifetime, so no
                // piece has expired yet and every piece has gone kinematic.
                Play("seconds 7");
                Rigidbody[] bodies = PieceBodies();
                Assert.Equal(launched, bodies.Length);
                // Every piece has settled; nearly all rest on the floor (a few may fly over the wall).
                Assert.All(bodies, b => Assert.True(b.isKinematic));
                Assert.InRange(bodies.Count(b => Mathf.Abs(b.position.y) < 0.5f), launched - 3, launched);
                // Landing pieces add blood spots, so the count must be higher than before the
                // kill.
                Assert.True(Projectors("BloodSpots") > spots);
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip != null && s.clip.name.StartsWith("Sfx_GibLand") && s.playCount > 0);

                // Seven seconds plus four comes to eleven, which is past the ten-second lifetime,
                // so every piece is gone.
                Play("seconds 4");
                Assert.Equal(0, BloodFXGibPieces.LiveCount);
            }
            finally
            {
                // Puts back the default lifetime of 60 and the default suit so later tests see the
                // usual setup.
                Play($"set {Gore} \"Body Piece Lifetime\" 60", "revive", "suit 0 0");
            }
        }

        [Fact]
        public void ClientShowsTheHostsBurstAndClaimsItsOwn()
        {
            Play("revive", Debug(true));
            string client, host;
            try
            {
                // The array holds the client's own lines; the client waits 40 seconds while the
                // trailing lines run on the host and burst slot 0, and only then bursts its own
                // slot 1.
                client = Started.WithClient(
                    new[] { "seconds 40", "kill 1 Blast", "seconds 5", "status", "api-query 0 Jester" },
                    "seconds 10", "kill 0 Blast", "seconds 5");
                // By the time the host runs this query the client has left, and revive resets the
                // host for the next test.
                host = Play("api-query 0 Jester", "revive");
            }
            finally
            {
                Play(Debug(false));
            }

            Assert.Contains("Death without a body: player='Player #0' cause=Blast", client);
            Assert.Contains("Gib death: slot 1 (Blast) took the Full outcome; claiming it from the host", client);
            // One pieces line comes from the host's burst seen on the client, and one from the
            // client's own burst.
            Assert.Equal(2, Regex.Matches(client, @"Gib death #\d+ pieces, 1 frame\(s\) after launch").Count);
            Assert.Matches(@"bodyDecals\[0\]=\d+\(dead, corpse=no\) bodyDecals\[1\]=\d+\(dead, corpse=no\)", client);
            // The client holds a head from each of the two bursts.
            Assert.Matches(@"gibPieces=[1-9]\d* heldParts=\d+ heads=2", client);
            Assert.Contains("gibbed[0]=False", client);
            Assert.Matches(@"Gib death #\d+: slot 1 \(Blast, Full\) from client [1-9]\d* accepted", Started.Log);
            // When the client disconnects, the host removes the head left over from that client's
            // burst.
            Assert.Matches(@"Head of gib death #\d+ removed: slot 1 left", Started.Log);
            Assert.Contains("gibbed[0]=True", host);
        }

        [Fact]
        public void EnemyKillsAreTaggedAndTheKillerDecidesTheKind()
        {
            string log;
            try
            {
                // Each killer is followed by a revive, and the waits after the dog, giant and
                // bloom kills give those slower outcomes time to log before the next death.
                log = Play("revive", Debug(true), "enemy-kill jester 0", "status", "revive", "enemy-kill ghostgirl 0", "status",
                    "revive", "enemy-kill dog 0", "seconds 3", "status", "revive", "enemy-kill giant 0", "seconds 8", "revive",
                    "enemy-kill bloom 0", "seconds 1", "revive");
            }
            finally
            {
                Play(Debug(false));
            }

            Assert.Contains("slot 0 (Mauling, source Jester) took the Full outcome", log);
            Assert.Contains("slot 0 (Unknown, source GhostGirl) took the Full outcome", log);
            Assert.Contains("slot 0 (Mauling, source EyelessDog) took the Tear outcome", log);
            Assert.Matches(@"GibPartial: death #\d+ \(Tear, \w+\) on ragdoll", log);
            Assert.Contains("slot 0 (Crushing, source ForestGiant) took the Spill outcome", log);
            Assert.Matches(@"Spill death #\d+ \(Mouth\): [1-9]", log);
            Assert.Contains("slot 0 (Unknown, source CadaverBloom) took the Spill outcome", log);
            Assert.Matches(@"Spill death #\d+ \(Burst\): [1-9]", log);
            // Three status lines are printed: after the jester and ghost girl kills (Full, no
            // corpse) and after the dog's Tear, which keeps the ragdoll.
            Assert.Equal(2, Regex.Matches(log, @"bodyDecals\[0\]=\d+\(dead, corpse=no\)").Count);
            Assert.Single(Regex.Matches(log, @"bodyDecals\[0\]=\d+\(dead, corpse=yes\)"));
        }

        [Fact]
        public void ClientJoiningAfterABurstGetsThePiecesAtRest()
        {
            // Eight seconds lets the pieces come to rest before any client joins, and debug
            // logging is only turned on after that.
            Play("revive", "kill 0 Blast", "seconds 8", Debug(true));
            // Counted on the host before the client joins, so the client has to receive exactly
            // this many.
            int pieces = BloodFXGibPieces.LiveCount;
            string client;
            try
            {
                client = Started.WithClient(new[] { "seconds 1", "status" }, "seconds 2");
            }
            finally
            {
                Play(Debug(false), "revive");
            }

            // The trailing space stops a larger count that begins with the same digits from
            // matching.
            Assert.Contains($"gibPieces={pieces} ", client);
            // The host log confirms that the burst in progress was sent to the joining client.
            Assert.Matches(@"Sent client \d+ 1 gib death\(s\) in progress", Started.Log);
        }

        [Fact]
        public void GibApiRequestBurstsTheLocalPlayerWithItsSource()
        {
            // The request is made before the kill, and it makes a Bludgeoning death burst even
            // though Bludgeoning alone dies with a corpse under the default policy.
            string log = Play("revive", "api-query 0 mymod", "api-gib 0 mymod 1", "kill 0 Bludgeoning", "status",
                "api-query 0 mymod", "revive");

            Assert.Contains("GibApi: available=True kinds=2 limbs=0 gibbed[0]=False", log);
            Assert.Contains("RequestGib: True", log);
            Assert.Matches(@"slot 0 \(Bludgeoning, source mymod, Full\) from client 0 accepted", log);
            Assert.Matches(@"bodyDecals\[0\]=\d+\(dead, corpse=no\)", log);
            // The query before the kill reports gibbed False and the one after reports True.
            Assert.Contains("GibApi: available=True kinds=2 limbs=0 gibbed[0]=True", log);
        }

        [Fact]
        public void PrewarmAtAwakeAndTopUpsAtDoorsAndRoundClear()
        {
            // One frame is enough to get the start-up prewarm and code warm lines into the log.
            Play("frames 1");
            string start = Started.Log;
            Assert.Matches(@"Gib prewarm: pieces=\d+ plume=2 decals=\d+ head=1 audio=8 warmDraw=ok", start);
            Assert.Matches(@"gib code warm: compiled [1-9]\d* method\(s\) of \d+ type\(s\), 0 failed", start);

            // A burst uses up pieces, so round-start finds pieces to replace as well as the head.
            string doors = Play("revive", "kill 0 Blast", "round-start", "seconds 2");
            // This time the pieces from the first kill are still out when the round is cleared, so
            // only the head is topped up, as the asserts show.
            string clear = Play("revive", "kill 0 Blast", "revive", "frames 2");

            Assert.Matches(@"Gib prewarm top-up: pieces=\+[1-9]\d* plume=\+0 decals=\+\d+ head=\+1 ", doors);
            Assert.Contains("Gib prewarm top-up: pieces=+0 plume=+0 decals=+0 head=+1 audio=+0", clear);
        }

        // ---- the rules the deaths rest on ----

        [Fact]
        public void OnlyPolicyCausesBurstAndGoreDeathsOffNeverBursts()
        {
            string log;
            try
            {
                // Three cases run in turn: a cause that is not in the list, Gore Deaths set to
                // Off, and a Custom policy where the jester's effect is Off.
                log = Play("revive", Debug(true), "kill 0 Bludgeoning", "status", "revive",
                    $"set {Gore} \"Gore Deaths\" Off", "kill 0 Blast", "status", "revive",
                    $"set {Gore} \"Gore Deaths\" Custom", "set \"3 - Gore By Killer\" \"Jester Death Effect\" Off",
                    "enemy-kill jester 0", "status", "revive");
            }
            finally
            {
                // Restores the jester effect and Standard gore deaths, which the other tests rely
                // on.
                Play("set \"3 - Gore By Killer\" \"Jester Death Effect\" Full", $"set {Gore} \"Gore Deaths\" Standard", Debug(false));
            }

            Assert.Contains("Slot 0 (Bludgeoning) dies without a gib: CauseNotSelected.", log);
            Assert.Contains("Slot 0 (Blast) dies without a gib: NoPolicy.", log);
            // None of the three deaths bursts, so each status line still shows a corpse.
            Assert.Equal(3, Regex.Matches(log, @"bodyDecals\[0\]=\d+\(dead, corpse=yes\)").Count);
            Assert.DoesNotMatch(@"Gib death #\d+: slot 0 .* accepted", log);
        }

        [Fact]
        public void GibApiRefusesWhatItMayNotStageAndReportsTheHostsAllowances()
        {
            string log;
            try
            {
                // Four requests must be refused: a victim that is not the local player, a kind the
                // host forbids for Jester, a malformed key, and a victim who is already dead after
                // the Bludgeoning kill.
                log = Play("revive", Debug(true), "api-gib 1 mymod 1", "api-gib 0 Jester 4", "api-gib 0 bad/key 1",
                    "api-query 0 Creature.HeadCrush", "api-query 0 Bundy.Chainsaw", "kill 0 Bludgeoning", "api-gib 0 mymod 1",
                    "status", "revive");
            }
            finally
            {
                Play(Debug(false));
            }

            // Exactly the four refused requests report False, and none of them reports True.
            Assert.Equal(4, Regex.Matches(log, "RequestGib: False").Count);
            Assert.DoesNotContain("RequestGib: True", log);
            Assert.Contains("Refused RequestGib('mymod', kind 1): the victim is neither this machine's local player", log);
            Assert.Contains("Refused RequestGib('Jester', kind 4): the host's rule for that source does not allow that kind", log);
            Assert.Contains("Refused RequestGib('bad/key', kind 1): the source key must be", log);
            Assert.Contains("Refused RequestGib('mymod', kind 1): the victim is already dead", log);
            // These two lines come from the two source queries, each with the host's allowance for
            // that source.
            Assert.Contains("GibApi: available=True kinds=4 limbs=1 ", log);
            Assert.Contains("GibApi: available=True kinds=14 limbs=0 ", log);
            Assert.Matches(@"bodyDecals\[0\]=\d+\(dead, corpse=yes\)", log);
        }

        [Fact]
        public void PieceCapsBoundTheLayoutAndABlastTakesAllItMay()
        {
            string log;
            try
            {
                // Caps of 2 big pieces and 3 chunks; the plain kill yields the layout mode and the
                // kill with extra arguments yields the blast mode, as the last two asserts check.
                log = Play("revive", $"set {Gore} \"Big Pieces Left\" 2", $"set {Gore} \"Small Chunks Left\" 3",
                    "kill 0 Blast", "frames 2", "revive", "kill 0 Blast 0 12", "frames 2", "revive");
            }
            finally
            {
                Play($"set {Gore} \"Big Pieces Left\" 6", $"set {Gore} \"Small Chunks Left\" 14");
            }

            // Group 1 is the mode, group 2 the launched count, groups 3 to 8 the six big parts and
            // group 9 the chunks.
            MatchCollection reports = Regex.Matches(log,
                @"mode=(\w+) .* launched=(\d+)/\d+ armL=(\d) armR=(\d) legL=(\d) legR=(\d) torso=(\d) pelvis=(\d) chunk=(\d+)");
            Assert.Equal(2, reports.Count);
            foreach (Match report in reports)
            {
                // Range(3, 6) runs over groups 3 to 8, so this adds up the six big-part counts.
                int big = Enumerable.Range(3, 6).Sum(g => int.Parse(report.Groups[g].Value));
                int chunks = int.Parse(report.Groups[9].Value);
                // A blast must fill the big-piece cap of 2 exactly, while a layout may use
                // anywhere from 0 to 2.
                Assert.InRange(big, report.Groups[1].Value == "blast" ? 2 : 0, 2);
                Assert.InRange(chunks, 0, 3);
                // Launched is the sum of big pieces and chunks, for example 2 + 3 = 5 for a blast
                // that hits both caps.
                Assert.Equal(big + chunks, int.Parse(report.Groups[2].Value));
            }
            Assert.Equal("layout", reports[0].Groups[1].Value);
            Assert.Equal("blast", reports[1].Groups[1].Value);
        }

        [Fact]
        public void CloudAndSoundSettingsSilenceTheBurst()
        {
            string log;
            int burstSounds;
            try
            {
                // Waiting five seconds lets earlier sounds and clouds end before both burst
                // settings are turned off.
                Play("revive", "seconds 5", Debug(true),
                    $"set {Gore} \"Burst Sound Volume\" 0", $"set {Gore} \"Burst Blood Cloud\" false");
                log = Play("kill 0 Blast");
                // Counted right after the kill so a burst sound that had started would still be
                // playing.
                burstSounds = PlayingClips("Sfx_GibBurst");
            }
            finally
            {
                Play("revive", $"set {Gore} \"Burst Sound Volume\" 1", $"set {Gore} \"Burst Blood Cloud\" true",
                    Debug(false));
            }

            // The burst itself still plays; only the cloud and its sound are left out.
            Assert.Matches(@"Gib death #\d+ burst played", log);
            Assert.DoesNotContain("Gib: plume", log);
            Assert.Equal(0, burstSounds);
        }
    }
}
