/*
 * Runs a host with extra example processes as clients and checks the session protocol between
 * them. The client sends a Hello, and the host records it and publishes a gore policy with a
 * rising epoch, which the client keeps and follows. The host republishes when settings change,
 * drops bad messages with a warning, and on a client that gets no answer the Hello is retried and
 * then given up. WithClientFrom runs the client's lines in its own process and calls back on the
 * host with the joined id, and the assertions inside that callback see the host while the client
 * is connected. WaitUntilGone then holds the next test back until the host has dropped the peer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BloodFX.Example;
using TelviVia.Experience.BloodFX;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>The network session: handshake, host gore policy, setting changes, settings at start, bad input.</summary>
    public class NetworkSessionTests
    {
        /// <summary>
        /// Both prefixes end in a space so a value can be appended directly.
        /// </summary>
        private const string DebugLog = "set \"9 - Advanced\" \"Debug Logging\" ";
        private const string GoreDeaths = "set \"2 - Gore Deaths\" \"Gore Deaths\" ";

        /// <summary>Waits on the host until the client's Hello has been recorded.</summary>
        private static void WaitForHello(ulong id)
        {
            // Polls the shared host log, with a limit of 30f, for the line the host writes when
            // the Hello arrives.
            Assert.True(ExampleHost.Until(() => Started.Log.Contains($"Client {id} announced BloodVFX"), 30f));
        }

        private static void WaitUntilGone(ulong id)
        {
            // The test continues only after the host has removed this peer, so the next test does
            // not see the leaving client.
            Assert.True(ExampleHost.Until(() => !BloodFXNet.TryGetPeer(id, out _), 30f));
        }

        [Fact]
        public void ClientAnnouncesItselfAndKeepsTheNewestHostPolicy()
        {
            ulong id = 0;
            uint epoch = 0;
            string client = Started.WithClientFrom(AppContext.BaseDirectory, new[] { "seconds 20", "status" }, joined =>
            {
                id = joined;
                Started.Run(DebugLog + "true");
                WaitForHello(id);
                Started.Run("seconds 2");
                // The epoch is read two seconds after the Hello, once the host has published for
                // the new peer.
                epoch = BloodFXNet.Policy.Epoch;
            });
            WaitUntilGone(id);
            Started.Run(DebugLog + "false");

            Assert.Contains($"Client {id} announced BloodVFX '1.1.10' (protocol 1, capabilities Gib, Footprint, HeadBody, GibRules", Started.Log);
            Assert.Contains($"Client {id} left; policy re-evaluated.", Started.Log);
            // The client keeps the newest version (v8, with allowances, head crush and throw impact)
            // of the host's current epoch, though v7..v2 arrive after it.
            Assert.Contains($"policy: epoch={epoch}, gibAllowed=True, hostRelaysFootprints=True", client);
            Assert.Contains("allowances=Bundy.Chainsaw Full/Partial/Split 100%, Creature.HeadCrush Partial 100%, Creature.ThrowImpact Full/Partial 100%, headCrush=True, throwImpact=True", client);
        }

        [Fact]
        public void PeerWhoseBundleLacksTheGibKitTurnsGibDeathsOffForTheLobby()
        {
            // The client runs from a copy of the example whose bundle has no gib head.
            string folder = Started.CopyOfProgram(_ => true);
            // Changes the head prefab's path inside the copied bundle so the client's gib kit is
            // incomplete.
            string bundle = Path.Combine(folder, "zenririx-bloodfx.bundle");
            // The copy lives in its own folder, so the host's bundle is not touched.
            File.WriteAllText(bundle, File.ReadAllText(bundle).Replace("prefabs/Gib_Head_A.prefab", "prefabs/Gib_Head_Gone.prefab"));

            ulong id = 0;
            // Starting at true means the False assert below can only pass if the callback actually
            // read the policy as off.
            bool offWhileJoined = true;
            string client = Started.WithClientFrom(folder, new[] { "seconds 10", "status" }, joined =>
            {
                id = joined;
                WaitForHello(id);
                Started.Run("frames 2");
                offWhileJoined = BloodFXNet.Policy.GibAllowed;
            });
            WaitUntilGone(id);

            Assert.Contains("Gib deaths unavailable: the bundle has no complete gib kit", client);
            Assert.Contains($"Client {id} announced BloodVFX '1.1.10' (protocol 1, capabilities Footprint, GibRules)", Started.Log);
            Assert.False(offWhileJoined);
            // Once the client without the kit has left, the host allows gib deaths again.
            Assert.True(BloodFXNet.Policy.GibAllowed);
            Assert.Contains("policy: epoch=", client);
            Assert.Contains("gibAllowed=False", client);
        }

        [Fact]
        public void GoreDeathsChangedOnTheHostIsRepublishedAndTheClientFollows()
        {
            ulong id = 0;
            uint before = 0;
            uint offEpoch = 0;
            string client = Started.WithClientFrom(AppContext.BaseDirectory, new[] { "seconds 30", "status" }, joined =>
            {
                id = joined;
                WaitForHello(id);
                Started.Run("frames 2");
                before = BloodFXNet.Policy.Epoch;
                Started.Run(GoreDeaths + "Off", "frames 1");
                offEpoch = BloodFXNet.Policy.Epoch;
                Started.Run("seconds 2", GoreDeaths + "Standard", "frames 1", "seconds 2");
            });
            WaitUntilGone(id);

            // Turning Gore Deaths Off raises the epoch by exactly one.
            Assert.Equal(before + 1, offEpoch);
            Assert.Contains($"Policy epoch {offEpoch}: gib deaths off ('Blood Effects Enabled' is off or 'Gore Deaths' is Off on the host)", Started.Log);
            int off = client.IndexOf($"Host policy epoch {offEpoch}: gib deaths off", StringComparison.Ordinal);
            int back = client.IndexOf($"Host policy epoch {offEpoch + 1}: gib deaths allowed", StringComparison.Ordinal);
            // Passing the client log as the message shows it if the order check fails.
            Assert.True(off >= 0 && back > off, client);
            Assert.Contains($"policy: epoch={offEpoch + 1}, gibAllowed=True", client);
        }

        [Fact]
        public void HostPolicyFollowsEachGoreSetting()
        {
            try
            {
                // Explosions Only still allows bursts but turns off impact tearing.
                Started.Run(GoreDeaths + "\"Explosions Only\"", "frames 1");
                BloodFXPolicy explosions = BloodFXNet.Policy;
                Assert.True(explosions.GibAllowed);
                Assert.False(explosions.Impact.IsOn);

                // The list mixes a known cause with entries the policy does not turn into causes,
                // and the log names the rejected one.
                string custom = Started.Run(GoreDeaths + "Custom",
                    "set \"2 - Gore Deaths\" \"Deaths That Burst The Body\" \"Gunshots, Fan, Nonsense\"",
                    "set \"2 - Gore Deaths\" \"Body Piece Lifetime\" 120",
                    "set \"2 - Gore Deaths\" \"Burst Chance\" 50",
                    "set \"3 - Gore By Killer\" \"Jester Death Chance\" 40",
                    "set \"2 - Gore Deaths\" \"Max Limbs Torn\" 1",
                    "set \"6 - Footprints\" \"Bloody Footprints Enabled\" false", "frames 1");
                BloodFXPolicy policy = BloodFXNet.Policy;
                // Only the Gunshots bit is set: 1u shifted left by its cause number, with nothing
                // added for the other entries.
                Assert.Equal(1u << (int)CauseOfDeath.Gunshots, policy.CauseMask);
                Assert.Equal(120f, policy.GibPieceLifetimeSeconds);
                Assert.False(policy.HostRelaysFootprints);
                Assert.Contains("'Deaths That Burst The Body' lists", custom);
                Assert.Contains("Nonsense", custom);
                Assert.Contains("death chance 50%", custom);
                Assert.Contains("sources Jester Full 40%", custom);
                Assert.Contains("impact tears from 14 m/s within 2 s, at most 1 limb,", custom);
                // Settings changed together give one publish.
                Assert.Single(Regex.Matches(custom, "Policy epoch \\d+:"));

                Started.Run("set \"1 - General\" \"Blood Effects Enabled\" false", "frames 1");
                Assert.False(BloodFXNet.Policy.GibAllowed);
            }
            finally
            {
                // Puts back every value changed above in one batch before checking that the host
                // policy is allowed again.
                Started.Run("set \"1 - General\" \"Blood Effects Enabled\" true", GoreDeaths + "Standard",
                    "set \"2 - Gore Deaths\" \"Deaths That Burst The Body\" Blast",
                    "set \"2 - Gore Deaths\" \"Body Piece Lifetime\" 60",
                    "set \"2 - Gore Deaths\" \"Burst Chance\" 100",
                    "set \"3 - Gore By Killer\" \"Jester Death Chance\" 100",
                    "set \"2 - Gore Deaths\" \"Max Limbs Torn\" 2",
                    "set \"6 - Footprints\" \"Bloody Footprints Enabled\" true", "frames 1");
            }
            Assert.True(BloodFXNet.Policy.GibAllowed);
            Assert.True(BloodFXNet.Policy.HostRelaysFootprints);
        }

        [Fact]
        public void OlderConfigFileIsMigratedAtStartAndShowsInTheReadyLine()
        {
            // A unique temporary root gives the process a config folder of its own.
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-old-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // The file uses the old layout, with the old section and the old gib switch.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.zenririx.bloodfx.cfg"),
                "[08 - Blood FX]\nWorld Decal Cap = 12\nGib Deaths Enabled = false\n");
            using Process process = Started.Example(AppContext.BaseDirectory, $"--host {Started.FreePort()} --root \"{root}\"", "status");
            // The output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("Config schema v1 migration: moved=1, removed=1, goreDeaths=Off", output);
            Assert.Contains("Ready: worldDecalCap=12,", output);
            Assert.Contains("goreDeaths='Off'", output);
            Assert.Contains("gibAllowed=False", output);
        }

        [Fact]
        public void TweaksPluginLoadedBesideGivesItsWarningOnTheFirstSceneLoad()
        {
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-tweaks-" + Guid.NewGuid().ToString("N"));
            string tweaks = Path.Combine(root, "BepInEx", "plugins", "BloodVFXTweaks");
            Directory.CreateDirectory(tweaks);
            // Copies the assembly holding TweaksPluginStandIn into the plugins folder under the
            // tweaks file name, so the example finds a plugin there.
            File.Copy(typeof(TweaksPluginStandIn).Assembly.Location, Path.Combine(tweaks, "BloodVFXTweaks.dll"));
            using Process process = Started.Example(AppContext.BaseDirectory, $"--host {Started.FreePort()} --root \"{root}\"");
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("[Warning:  BloodVFX] [TelviVia.BloodFX] BloodVFXTweaks is loaded. Its settings no longer change BloodVFX", output);
            Assert.Contains("BloodVFX's own settings are in BepInEx/config/com.zenririx.bloodfx.cfg.", output);
            // The warning appears only in that separate process, never in the shared host's log.
            Assert.DoesNotContain("BloodVFXTweaks is loaded", Started.Log);
        }

        [Fact]
        public void HelloIsRetriedAndGivenUpAfterFifteenWhenTheHostNeverAnswers()
        {
            // A host whose BloodVFX is disabled answers no Hello.
            int port = Started.FreePort();
            string hostRoot = Path.Combine(Path.GetTempPath(), "bloodfx-mute-" + Guid.NewGuid().ToString("N"));
            string clientRoot = hostRoot + "-client";
            Directory.CreateDirectory(Path.Combine(hostRoot, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(clientRoot, "BepInEx", "config"));
            // The host's blood effects are off, so it never answers a Hello.
            File.WriteAllText(Path.Combine(hostRoot, "BepInEx", "config", "com.zenririx.bloodfx.cfg"),
                "[1 - General]\nBlood Effects Enabled = false\n");
            File.WriteAllText(Path.Combine(clientRoot, "BepInEx", "config", "com.zenririx.bloodfx.cfg"),
                "[9 - Advanced]\nDebug Logging = true\n");
            using Process host = Started.Example(AppContext.BaseDirectory, $"--host {port} --root \"{hostRoot}\"", "wait-clients 1", "seconds 120");
            // Reading the host's output asynchronously keeps its pipe drained while only the
            // client's output is read to the end.
            host.BeginOutputReadLine();
            using Process client = Started.Example(AppContext.BaseDirectory, $"--client {port} --root \"{clientRoot}\"", "seconds 40", "status");
            string output = client.StandardOutput.ReadToEnd();
            client.WaitForExit();
            // The host's script is still running when the client exits, so it is killed.
            host.Kill();

            Assert.Contains("Hello sent (attempt 2/15", output);
            Assert.Contains("Hello sent (attempt 15/15", output);
            Assert.DoesNotContain("attempt 16/", output);
            Assert.Contains("The host did not answer 15 Hellos (vanilla, an older BloodVFX, or BloodFX disabled there); gib deaths and footprint relay stay off.", output);
            // Epoch 0 shows that no policy ever arrived.
            Assert.Contains("policy: epoch=0, gibAllowed=False, hostRelaysFootprints=False", output);
        }

        [Fact]
        public void MalformedOrMisdirectedMessagesAreDroppedWithAWarning()
        {
            NetworkManager network = Started.Host.Network;
            ulong id = 0;
            string dropped = null;
            string client = Started.WithClientFrom(AppContext.BaseDirectory, new[] { DebugLog + "true", "seconds 15", "status" }, joined =>
            {
                id = joined;
                WaitForHello(id);
                // Marks where the host's log lines for these bad messages begin.
                int from = Started.Log.Length;
                // Time for the client to turn on its own debug log.
                Started.Run(DebugLog + "true", "seconds 5");
                // A Hello through the transport under the host's own id, a truncated Policy.v8, a
                // policy of an older epoch and a cut footprint to the client, a print for the
                // client's slot from the host's player.
                Send(network, BloodFXWire.HelloName, NetworkManager.ServerClientId, new byte[] { BloodFXWire.Hello.Schema, 1 });
                // A three-byte payload is too short to be a complete Policy.v8.
                Send(network, BloodFXWire.PolicyV8.Name, id, new byte[] { BloodFXWire.PolicyV8.Schema, 1, 0 });
                // Looks up an epoch the host has already issued, so it is older than what the
                // client holds.
                Assert.True(BloodFXNet.TryGetIssuedPolicy(BloodFXNet.Policy.Epoch - 1, out BloodFXPolicy older));
                var writer = new BloodFXWireWriter(BloodFXWire.PolicyV8.MaxPayloadBytes);
                older.WriteV8(writer);
                // Only the bytes actually written are sent, not the whole buffer.
                Send(network, BloodFXWire.PolicyV8.Name, id, writer.Buffer[..writer.Length]);
                // A three-byte footprint is cut short and cannot be read as a contact.
                Send(network, BloodFXWire.Footprint.Name, id, new byte[] { BloodFXWire.Footprint.Schema, 1, 2 });
                var print = new BloodFXWireWriter(BloodFXWire.Footprint.MaxPayloadBytes);
                // A well-formed contact, but for the client's slot, sent from the host's own
                // player, which does not own that slot.
                BloodFXFootprintWire.WriteContact(print, new BloodFXFootprintContact(
                    slot: (byte)id, serial: 1, foot: BloodFXFoot.Left, parent: BloodFXFootprintParent.World, networkObjectId: 0,
                    positionX: 0f, positionY: 0f, positionZ: 0f, rotationX: 0f, rotationY: 0f, rotationZ: 0f, rotationW: 1f,
                    intensity: 255));
                Assert.True(BloodFXNet.SendToServer(BloodFXWire.Footprint.Name, print));
                Started.Run("seconds 2", DebugLog + "false");
                dropped = Started.Log.Substring(from);
            });
            WaitUntilGone(id);

            Assert.Contains($"Dropped {BloodFXWire.HelloName} from client 0: wrong direction for this machine's role.", dropped);
            Assert.Contains($"Dropped a footprint from client 0 for slot {id} it does not own.", dropped);
            Assert.Contains($"Dropped {BloodFXWire.PolicyV8.Name} from client 0: malformed Policy.v8.", client);
            Assert.Matches(@"Ignored policy epoch \d+ v8 \(holding epoch \d+ v8\)", client);
            Assert.Contains("Dropped a malformed footprint contact from client 0.", client);
            Assert.Contains("status t=", client);
            // None of the bad input may surface as an exception on the client.
            Assert.DoesNotContain("Exception", client);
        }

        private static void Send(NetworkManager network, string name, ulong clientId, byte[] payload)
        {
            // The buffer is sized to the payload, and it is disposed right after the send.
            var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
            writer.WriteBytesSafe(payload, payload.Length);
            network.CustomMessagingManager.SendNamedMessage(name, clientId, writer);
            writer.Dispose();
        }
    }
}
