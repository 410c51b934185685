using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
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
        private const string Gore = "2 - Gore Deaths";
        private const string Advanced = "9 - Advanced";
        private static readonly string[] ClientDebug = { "set \"9 - Advanced\" \"Debug Logging\" true" };

        /// <summary>Sets the settings, runs the body and sets every setting back, whatever happens.</summary>
        private static string With(string[,] settings, Func<string> body)
        {
            var saved = new List<string>();
            Started.Run("revive", "seconds 1");
            try
            {
                for (int i = 0; i < settings.GetLength(0); i++)
                {
                    ConfigEntryBase entry = Started.Host.Plugin.Config[new ConfigDefinition(settings[i, 0], settings[i, 1])];
                    saved.Add($"set \"{settings[i, 0]}\" \"{settings[i, 1]}\" \"{entry.GetSerializedValue()}\"");
                    Started.Run($"set \"{settings[i, 0]}\" \"{settings[i, 1]}\" {settings[i, 2]}");
                }
                // The host publishes its new policy on a later frame.
                Started.Run("seconds 1");
                return body();
            }
            finally
            {
                saved.Reverse();
                Started.Run(saved.ToArray());
                Started.Run("revive", "seconds 1");
            }
        }

        private static string[] Client(params string[] lines) => ClientDebug.Concat(lines).ToArray();

        /// <summary>The host's lines once the client has announced itself (its Hello takes a few frames).</summary>
        private static string[] Host(params string[] lines) => new[] { "seconds 2" }.Concat(lines).ToArray();

        private static string[,] Custom(params string[] more)
        {
            var rows = new List<string> { Advanced, "Debug Logging", "true", Gore, "Gore Deaths", "Custom" };
            rows.AddRange(more);
            var table = new string[rows.Count / 3, 3];
            for (int i = 0; i < rows.Count; i++)
            {
                table[i / 3, i % 3] = rows[i];
            }
            return table;
        }

        private static readonly string[] LimbLoss =
        {
            Gore, "Limb Loss Deaths", "Bludgeoning", Gore, "Limb Loss Chance", "100", Gore, "Limbs That Can Come Off", "arm",
        };

        private static DeadBodyInfo Corpse(int slot) => Started.Host.Round.allPlayerScripts[slot].deadBody;

        // ------------------------------------------------------------------ the jobs

        [Fact]
        public void LimbLossTearsTheArmOnEveryMachineAndItStaysHeldWhenTheBodyIsDropped()
        {
            string host = null;
            string client = With(Custom(LimbLoss), () =>
            {
                int from = Started.Log.Length;
                string c = Started.WithClient(Client("seconds 12", "status"), Host("kill 0 Bludgeoning", "seconds 3"));
                // The game re-enables the ragdoll's physics when a carried body is dropped.
                Started.Run("pickup 1 GrabBody", "drop 1", "frames 2");
                host = Started.Log.Substring(from);
                Rigidbody[] parts = Corpse(0).bodyParts;
                Assert.Contains(parts, part => part.detectCollisions);
                Assert.Contains(parts, part => !part.detectCollisions && part.isKinematic);
                return c;
            });

            Assert.Matches(@"slot 0 Partial \(Arm(Left|Right)\) sent to the capable clients", host);
            Assert.Matches(@"\(Partial, Arm(Left|Right)\) on ragdoll 'PlayerRagdoll\(Clone\)': 1 limb\(s\) hidden, 1 piece\(s\), 1 spurt\(s\)", client);
        }

        [Fact]
        public void SlicedInHalfRagdollGetsTheWaistBurstAndLowerHalfPiecesOnEveryMachine()
        {
            string client = With(Custom(Advanced, "Limb Loss Speed", "3"), () =>
                Started.WithClient(Client("seconds 10", "status"), Host("kill 0 Bludgeoning 3", "seconds 2")));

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
            Assert.DoesNotContain("no head crush message within", host);
        }

        [Fact]
        public void EyelessDogTearsALimbWhileItCarriesTheBodyAndAnEarlyStopTearsNothing()
        {
            int from = Started.Log.Length;
            string client = With(Custom(), () => Started.WithClient(Client("seconds 18", "status"),
                Host("enemy-kill dog 0", "seconds 4", "revive", "seconds 1", "enemy-kill dog 0", "frames 5", "dog-drop", "seconds 3")));
            string host = Started.Log.Substring(from);

            Assert.Matches(@"slot 0 \(Mauling, source EyelessDog\) took the Tear outcome", host);
            Assert.Single(Regex.Matches(client, @"\(Tear, (Arm|Leg)(Left|Right)\) on ragdoll"));
            Assert.Contains("the dog let go early; nothing tore, so joiners see none of it.", host);
        }

        [Fact]
        public void ForestGiantAndCadaverBloomSpillFromTheAnchorTheHostFound()
        {
            string client = With(Custom(), () => Started.WithClient(Client("seconds 16", "status"),
                Host("enemy-kill giant 0", "seconds 4", "revive", "seconds 1", "enemy-kill bloom 0", "seconds 2")));

            Assert.Matches(@"Spill death #\d+ \(Mouth\): 7/7 chunk\(s\) from anchor \d+ at", client);
            Assert.Matches(@"Spill death #\d+ \(Burst\): 7/7 chunk\(s\) from anchor \d+ at", client);
        }

        [Fact]
        public void HardHitTearsLimbsOffACorpseUpToMaxLimbsTorn()
        {
            int from = Started.Log.Length;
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
                Started.Run("kill 0 Bludgeoning", "seconds 2");
                return Started.WithClient(Client("seconds 8", "status"), "seconds 3");
            });
            string host = Started.Log.Substring(from);

            Assert.Matches(@"Sent client \d+ 1 of 1 partial gib replay\(s\)", host);
            // The joiner is shown the corpse with the arm's two parts held, and no piece thrown again.
            Assert.Contains("bodyDecals[0]=0(dead, corpse=yes)", client);
            Assert.Contains("heldParts=2", client);
        }
    }
}
