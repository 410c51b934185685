/*
 * Drives the running plugin with console-style command lines to check partial gore, then asserts
 * on slices of the host log and on the text the client returns. Most tests wrap their body in
 * With. With revives, applies configuration triples, waits a second, runs the body and always
 * restores the earlier serialized values. Host and client scripts go to Started.WithClient: client
 * lines get the debug-logging switch in front, and host lines get a two-second wait in front. The
 * last three tests call the dog tear timeline and the partial record store directly, with no game
 * loop. A log slice is taken by noting Started.Log.Length before acting, so only lines written
 * afterwards are searched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using TelviVia.Experience.BloodFX;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>
    /// Partial gore through the started plugin, with a client process where every machine must show
    /// it: lost limbs, a body cut in half, a crushed head, the Eyeless Dog's tear, spills, impact
    /// tears, corpse detonation for other mods and the replay to a late joiner.
    /// </summary>
    public class PartialGoreTests
    {
        /// <summary>
        /// Configuration section names, used as the first element of each setting triple.
        /// </summary>
        private const string Gore = "2 - Gore Deaths";
        private const string Advanced = "9 - Advanced";
        /// <summary>
        /// Put in front of every client script by Client, so debug logging is on in the client
        /// before any of its other lines run.
        /// </summary>
        private static readonly string[] ClientDebug = { "set \"9 - Advanced\" \"Debug Logging\" true" };

        /// <summary>Sets the settings (section, key, value triples), runs the body and sets every
        /// setting back, whatever happens.</summary>
        private static string With(string[] settings, Func<string> body)
        {
            // Collects one restoring "set" command per triple, each inserted at the front so they
            // replay in reverse. If the same key appears twice, the first capture holds the
            // original value and runs last, so the original wins.
            var saved = new List<string>();
            // The same revive-and-wait pair runs again in finally, so it brackets every body.
            Started.Run("revive", "seconds 1");
            try
            {
                // Settings must come in whole triples. With four entries, i reaches 3 and
                // settings[4] throws IndexOutOfRangeException before anything is set.
                for (int i = 0; i < settings.Length; i += 3)
                {
                    ConfigEntryBase entry = Started.Host.Plugin.Config[new ConfigDefinition(settings[i], settings[i + 1])];
                    // The current value is captured before it is overwritten and written back
                    // quoted. The new value below is passed as given, unquoted, like true, 100 or
                    // arm.
                    saved.Insert(0, $"set \"{settings[i]}\" \"{settings[i + 1]}\" \"{entry.GetSerializedValue()}\"");
                    Started.Run($"set \"{settings[i]}\" \"{settings[i + 1]}\" {settings[i + 2]}");
                }
                // The host publishes its new policy on a later frame.
                Started.Run("seconds 1");
                // The body's string is the result, and the finally block still runs after it is
                // computed, even when the body throws.
                return body();
            }
            finally
            {
                // Settings are put back before the closing revive, so that revive already runs
                // under the restored configuration.
                Started.Run(saved.ToArray());
                Started.Run("revive", "seconds 1");
            }
        }

        /// <summary>
        /// Debug-logging prefix followed by the caller's client lines.
        /// </summary>
        private static string[] Client(params string[] lines) => ClientDebug.Concat(lines).ToArray();

        /// <summary>The host's lines once the client has announced itself (its Hello takes a few frames).</summary>
        private static string[] Host(params string[] lines) => new[] { "seconds 2" }.Concat(lines).ToArray();

        /// <summary>
        /// Turns on debug logging and switches Gore Deaths to Custom, then appends the caller's
        /// triples. With applies them in order, so a caller can override either one.
        /// Custom(LimbLoss) yields 15 entries, which is five triples.
        /// </summary>
        private static string[] Custom(params string[] more) =>
            new[] { Advanced, "Debug Logging", "true", Gore, "Gore Deaths", "Custom" }.Concat(more).ToArray();

        /// <summary>
        /// Bludgeoning deaths use limb loss at chance 100, with arm as the only listed limb. That
        /// is why the assertions expect a single ArmLeft or ArmRight.
        /// </summary>
        private static readonly string[] LimbLoss =
        {
            Gore, "Limb Loss Deaths", "Bludgeoning", Gore, "Limb Loss Chance", "100", Gore, "Limbs That Can Come Off", "arm",
        };

        // ------------------------------------------------------------------ the jobs

        [Fact]
        public void LimbLossTearsTheArmOnEveryMachineAndItStaysHeldWhenTheBodyIsDropped()
        {
            // Captured through the closure, because With hands back only the client's output.
            string host = null;
            string client = With(Custom(LimbLoss), () =>
            {
                int from = Started.Log.Length;
                // The client runs for 12 seconds and then prints status. The host waits two
                // seconds for the client's Hello, then kills slot 0.
                string c = Started.WithClient(Client("seconds 12", "status"), Host("kill 0 Bludgeoning", "seconds 3"));
                // The game re-enables the ragdoll's physics when a carried body is dropped.
                Started.Run("pickup 1 GrabBody", "drop 1", "frames 2");
                host = Started.Log.Substring(from);
                // After the drop, some parts collide again while the torn arm's parts stay
                // kinematic with collisions off.
                Rigidbody[] parts = Started.Host.Round.allPlayerScripts[0].deadBody.bodyParts;
                Assert.Contains(parts, part => part.detectCollisions);
                Assert.Contains(parts, part => !part.detectCollisions && part.isKinematic);
                return c;
            });

            // Both the host's send line and the client's ragdoll line must name the same limb
            // kind, one arm.
            Assert.Matches(@"slot 0 Partial \(Arm(Left|Right)\) sent to the capable clients", host);
            Assert.Matches(@"\(Partial, Arm(Left|Right)\) on ragdoll 'PlayerRagdoll\(Clone\)': 1 limb\(s\) hidden, 1 piece\(s\), 1 spurt\(s\)", client);
        }

        [Fact]
        public void SlicedInHalfRagdollGetsTheWaistBurstAndLowerHalfPiecesOnEveryMachine()
        {
            string client = With(Custom(Advanced, "Limb Loss Speed", "3"), () =>
                Started.WithClient(Client("seconds 10", "status"), Host("kill 0 Bludgeoning 3", "seconds 2")));

            // A split hides no limb but must throw at least one piece, which is what [1-9]\d*
            // accepts.
            Assert.Matches(@"\(Split, None\) on ragdoll 'PlayerRagdollSlicedInHalf\(Clone\)': 0 limb\(s\) hidden, [1-9]\d* piece\(s\), 1 spurt\(s\)", client);
        }

        [Fact]
        public void HeadCrushBurstsTheHeadFromTheNeckAndPlacesTheHeldBackPool()
        {
            int from = Started.Log.Length;
            string client = With(Custom(), () => Started.WithClient(Client("seconds 10", "status"),
                Host("api-gib 0 Creature.HeadCrush 2", "kill 0 Crushing 2", "seconds 2")));
            string host = Started.Log.Substring(from);

            Assert.Contains("puddle=awaits head burst", host);
            Assert.Matches(@"Head burst of slot 0 played .* pool=landed at", host);
            Assert.Matches(@"Head burst of slot 0 played .* pool=landed at", client);
            Assert.Contains("(Partial, Head) on ragdoll 'PlayerRagdollHeadGone(Clone)'", client);
            // Proves the message arrived inside the host's wait, so it did not fall back to a
            // normal death.
            Assert.DoesNotContain("no head crush message within", host);
        }

        [Fact]
        public void EyelessDogTearsALimbWhileItCarriesTheBodyAndAnEarlyStopTearsNothing()
        {
            int from = Started.Log.Length;
            string client = With(Custom(), () => Started.WithClient(Client("seconds 28", "status"),
                Host("enemy-kill dog 0", "seconds 4", "revive", "seconds 1", "enemy-kill dog 0", "frames 5", "dog-drop", "seconds 3")));
            string host = Started.Log.Substring(from);

            // The first death tears on the client; the one the dog let go of early tears nothing.
            string[] deaths = Regex.Matches(host, @"Gib death #(\d+): slot 0 Tear \([\w, ]+\) sent").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, deaths.Length);
            Assert.Matches($@"death #{deaths[0]} \(Tear, (Arm|Leg)(Left|Right)\) on ragdoll", client);
            Assert.DoesNotContain($"death #{deaths[1]} (Tear", client);
            Assert.Contains("the dog let go early; nothing tore, so joiners see none of it.", host);
        }

        [Fact]
        public void ForestGiantAndCadaverBloomSpillFromTheAnchorTheHostFound()
        {
            string client = With(Custom(), () => Started.WithClient(Client("seconds 24", "status"),
                Host("enemy-kill giant 0", "seconds 4", "revive", "seconds 1", "enemy-kill bloom 0", "seconds 2")));

            Assert.Matches(@"Spill death #\d+ \(Mouth\): 7/7 chunk\(s\) from anchor \d+ at", client);
            Assert.Matches(@"Spill death #\d+ \(Burst\): 7/7 chunk\(s\) from anchor \d+ at", client);
        }

        [Fact]
        public void HardHitTearsLimbsOffACorpseUpToMaxLimbsTorn()
        {
            int from = Started.Log.Length;
            // Any impact of at least 1 m/s may tear, but only one limb per corpse. After that tear
            // the host disarms the corpse, and the client sees exactly one tear.
            string client = With(Custom(Gore, "Hard Hit Limb Tear Speed", "1", Gore, "Max Limbs Torn", "1"), () =>
                Started.WithClient(Client("seconds 10", "status"), Host("kill 0 Bludgeoning", "seconds 2")));
            string host = Started.Log.Substring(from);

            Assert.Matches(@"GibTear: Slot 0's (Arm|Leg)(Left|Right) tore on impact .*tear 1/1, sent to the capable clients", host);
            Assert.Contains("Disarmed slot 0's corpse: it lost its max limbs.", host);
            Assert.Single(Regex.Matches(client, @"\(Tear, (Arm|Leg)(Left|Right)\) on ragdoll"));
        }

        [Fact]
        public void CorpseDetonationBurstsTheCorpseOnTheHostAndIsRefusedOnAClient()
        {
            int from = Started.Log.Length;
            string client = With(Custom(), () => Started.WithClient(
                Client("seconds 10", "api-corpse 0 Test.Mod", "status"), Host("kill 0 Bludgeoning", "seconds 1", "api-corpse 0 Test.Mod", "seconds 1")));
            string log = Started.Log.Substring(from);

            Assert.Matches(@"Corpse detonation #\d+: slot 0 \(source Test.Mod, Full\) at .* sent to capable clients", log);
            Assert.Matches(@"corpse detonation #\d+ burst \d+ piece\(s\)", client);
            Assert.Contains("only the host authorizes post-death corpse impact gibs", client);
            Assert.Contains("RequestCorpseImpactGib: False", client);
        }

        [Fact]
        public void LateJoinerGetsTheLimbLossReplayedOnItsCorpse()
        {
            int from = Started.Log.Length;
            string client = With(Custom(LimbLoss), () =>
            {
                // The death happens before the client exists, so the joiner can only learn of it
                // through the replay. The host script is just a three-second wait.
                Started.Run("kill 0 Bludgeoning", "seconds 2");
                return Started.WithClient(Client("seconds 8", "status"), "seconds 3");
            });
            string host = Started.Log.Substring(from);

            Assert.Matches(@"Sent client \d+ 1 of 1 partial gib replay\(s\)", host);
            // The joiner is shown the corpse with the arm's two parts held, and no piece thrown again.
            Assert.Contains("bodyDecals[0]=0(dead, corpse=yes)", client);
            Assert.Contains("heldParts=2", client);
        }
        // ------------------------------------------------------------------ the rules they rest on

        [Fact]
        public void ImpactTearsNothingForASlowHitAHeldBodyOrAHitAfterTheWindow()
        {
            int from = Started.Log.Length;
            // Three deaths share one slice from `from`. Default speed ends the window untorn, a
            // body held from the start is disarmed as held, and a 0.2 s window closes first.
            string slow = With(Custom(), () => Started.Run("kill 0 Bludgeoning", "seconds 3"));
            string held = With(Custom(Gore, "Hard Hit Limb Tear Speed", "1"), () =>
                Started.Run("kill 0 Bludgeoning", "pickup 1 GrabBody", "seconds 3", "drop 1"));
            string late = With(Custom(Gore, "Hard Hit Limb Tear Speed", "1", Advanced, "Limb Tear Window", "0.2"), () =>
                Started.Run("kill 0 Bludgeoning", "seconds 3"));

            Assert.DoesNotContain("tore on impact", Started.Log.Substring(from));
            Assert.Contains("Disarmed slot 0's corpse: its window ended.", slow);
            Assert.Contains("Disarmed slot 0's corpse: it is pinned or held.", held);
            Assert.Contains("impact tears from 1 m/s within 0.2 s", late);
            Assert.Contains("Disarmed slot 0's corpse: its window ended.", late);
        }

        [Fact]
        public void CorpseImpactGibIsRefusedWithoutACorpseForAHeldOrGibbedBodyAndTearsALimbWhenItsRuleSaysPartial()
        {
            string log = With(Custom("3 - Gore By Killer", "Creature Throw Impact Effect", "Partial"), () => Started.Run(
                "api-corpse 0 Creature.ThrowImpact", "kill 0 Bludgeoning", "pickup 1 GrabBody", "seconds 3",
                "api-corpse 0 Creature.ThrowImpact", "drop 1", "frames 2",
                "api-corpse 0 Creature.ThrowImpact", "seconds 1", "api-corpse 0 Creature.ThrowImpact"));

            Assert.Contains("the slot has no active intact corpse", log);
            Assert.Contains("the corpse is currently held by a player or enemy", log);
            Assert.Matches(@"GibTear: Slot 0's (Arm|Leg)(Left|Right) tore on throw impact", log);
            Assert.Contains("that death was already gibbed", log);
            Assert.Single(Regex.Matches(log, "RequestCorpseImpactGib: True"));
        }

        [Fact]
        public void HeadCrushOffOrWithoutAHeadGoneRagdollKeepsANormalDeathAndThePoolIsPlacedAfterItsWait()
        {
            string off = With(Custom("3 - Gore By Killer", "Creature Head Crush Effect", "Off"), () =>
                Started.Run("api-gib 0 Creature.HeadCrush 2", "kill 0 Crushing 2", "seconds 2"));
            string noVariant = With(Custom(), () =>
                Started.Run("api-gib 0 Creature.HeadCrush 2", "kill 0 Crushing 9", "seconds 2"));

            Assert.Contains("the host's rule for that source is Off; the death is held vanilla.", off);
            Assert.Contains("puddle=awaits head burst", off);
            Assert.Contains("no head crush message within 1s", off);
            Assert.DoesNotContain("Head burst of slot 0", off);
            Assert.Contains("head crush has no head-gone ragdoll to show (deathAnimation 9); keeping a normal death.", noVariant);
            Assert.DoesNotContain("Head burst of slot 0", noVariant);
        }

        private static BloodFXGibPartialMessage DogPlan(uint seed, out BloodFXGibPartialLimb limbs)
        {
            // The limb mask the dog would tear for this seed. It is handed back so each scenario
            // can compare against exactly the planned limbs.
            limbs = BloodFXGibPartialPlan.DogTears(seed).Mask;
            return new BloodFXGibPartialMessage(1, 0, BloodFXGibKind.Tear, limbs, false, seed, default, 0, 60f);
        }

        [Fact]
        public void DogTimelineTearsOnlyWhileTheBodyIsHeldThroughItsWindow()
        {
            // Shared by the first two scenarios and cleared only before the late-plan one. The
            // silence check on the held run therefore also covers whatever the released run fired,
            // which must be nothing.
            var fired = new List<BloodFXGibDogTearEvent>();

            // Let go inside the window: every timed tear is cancelled.
            var released = new BloodFXGibPartialDogTimeline();
            // Pinned at time 0 with the plan at 0.1, so the plan is timed. The Tick at 1.9 reports
            // the body not held, which cancels every planned limb and finishes the timeline.
            released.OnPinned(0);
            Assert.Equal(BloodFXGibDogPlanAdmission.Timed, released.OnPlan(DogPlan(7, out var limbs), 0.1));
            released.Tick(1.9, false, fired);
            Assert.Empty(fired);
            Assert.Equal(limbs, released.CancelledMask);
            Assert.True(released.IsFinished);

            // Held through the window: every planned limb tears, with its blood.
            var held = new BloodFXGibPartialDogTimeline();
            held.OnPinned(0);
            held.OnPlan(DogPlan(7, out _), 0.1);
            // Held through 2.5, so every planned limb is torn.
            held.Tick(2.5, true, fired);
            Assert.Equal(limbs, held.TornMask);
            Assert.DoesNotContain(fired, tear => tear.Silent);

            // A plan arriving after the window tears at once, silently.
            fired.Clear();
            var latePlan = new BloodFXGibPartialDogTimeline();
            latePlan.OnPinned(0);
            // A plan at 2.5 arrives after the window and tears at once. Every event it fires is
            // silent.
            latePlan.OnPlan(DogPlan(7, out _), 2.5);
            latePlan.Tick(2.5, false, fired);
            Assert.Equal(limbs, latePlan.TornMask);
            Assert.All(fired, tear => Assert.True(tear.Silent));

            // A body never pinned: the timed tears are cancelled after their wait.
            var unpinned = new BloodFXGibPartialDogTimeline();
            unpinned.OnPlan(DogPlan(7, out _), 0);
            // Never pinned, so at 2.6 the tears are cancelled rather than torn.
            unpinned.Tick(2.6, false, fired);
            Assert.Equal(limbs, unpinned.CancelledMask);
            Assert.Equal(BloodFXGibPartialLimb.None, unpinned.TornMask);

            // A finished carry with no plan: a late plan only hides; a second plan is dropped.
            var finished = new BloodFXGibPartialDogTimeline();
            finished.OnPinned(0);
            // The carry ends at 5.1 with no plan, so a plan at 5.2 can only hide limbs. The held
            // timeline already holds a plan, so a second plan is dropped.
            finished.Tick(5.1, true, fired);
            Assert.Equal(BloodFXGibDogPlanAdmission.HideNow, finished.OnPlan(DogPlan(7, out _), 5.2));
            Assert.Equal(BloodFXGibDogPlanAdmission.Dropped, held.OnPlan(DogPlan(8, out _), 2.6));
        }

        [Fact]
        public void PartialRecordsShrinkForTheirOwnDeathAndReplayOnlyKindsTheJoinerShows()
        {
            var records = new BloodFXGibPartialRecords();
            BloodFXGibPartialLimb both = BloodFXGibPartialLimb.ArmLeft | BloodFXGibPartialLimb.LegRight;
            // Slot 0 holds death 5 with two limbs and slot 1 holds death 6 with the head; the
            // second constructor argument is the slot.
            records.Put(new BloodFXGibPartialMessage(5, 0, BloodFXGibKind.Tear, both, false, 1, default, 0, 60f));
            records.Put(new BloodFXGibPartialMessage(6, 1, BloodFXGibKind.Partial, BloodFXGibPartialLimb.Head, false, 2, default, 0, 60f));

            // Death id 4 does not match the stored 5, so nothing changes and the call returns
            // false.
            Assert.False(records.ShrinkLimbs(0, 4, BloodFXGibPartialLimb.None));
            Assert.True(records.ShrinkLimbs(0, 5, BloodFXGibPartialLimb.ArmLeft));
            Assert.True(records.TryGet(0, out BloodFXGibPartialMessage narrowed));
            Assert.Equal(BloodFXGibPartialLimb.ArmLeft, narrowed.Limbs);
            // Shrinking to None removes the record entirely.
            Assert.True(records.ShrinkLimbs(1, 6, BloodFXGibPartialLimb.None));
            Assert.False(records.TryGet(1, out _));

            records.Put(new BloodFXGibPartialMessage(7, 1, BloodFXGibKind.Partial, BloodFXGibPartialLimb.Head, false, 2, default, 0, 60f));
            var join = new List<BloodFXGibPartialMessage>();
            // Only Partial records are collected, so slot 0's Tear is left out. The copy returned
            // for the joiner carries the Replay flag.
            records.CollectForJoin(BloodFXGibKinds.Bit(BloodFXGibKind.Partial), join);
            BloodFXGibPartialMessage replay = Assert.Single(join);
            Assert.Equal(7u, replay.DeathId);
            Assert.True(replay.Replay);
        }
    }
}
