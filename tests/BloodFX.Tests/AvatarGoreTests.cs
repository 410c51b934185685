using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>
    /// A player whose body another mod replaces with an avatar, on a host and a client of their own (the
    /// avatar stays on its player): no wound on the hidden native body, the torn limb collapsed on the
    /// avatar's corpse, a burst into pieces cut from the avatar's mesh, and a player without an avatar
    /// still bursting into the authored pieces.
    /// </summary>
    public class AvatarGoreTests
    {
        private const string Gore = "\"2 - Gore Deaths\"";

        [Fact]
        public async Task BloodAndGoreFollowAPlayersReplacementAvatarOnHostAndClient()
        {
            int port = Started.FreePort();
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-avatar-" + Guid.NewGuid().ToString("N"));
            using Process host = Started.Example(AppContext.BaseDirectory, $"--host {port} --root \"{root}\"",
                $"set {Gore} \"Gore Deaths\" Custom", $"set {Gore} \"Limb Loss Deaths\" Bludgeoning",
                $"set {Gore} \"Limb Loss Chance\" 100", $"set {Gore} \"Limbs That Can Come Off\" arm",
                "avatar 0", "wait-clients 1", "wait-dead 1", "seconds 2", "status",
                "damage 0 20", "kill 0 Bludgeoning", "seconds 5", "status",
                "revive", "seconds 1", "kill 0 Blast", "seconds 2", "status", "seconds 10");
            Task<string> hostOutput = host.StandardOutput.ReadToEndAsync();
            using Process client = Started.Example(AppContext.BaseDirectory, $"--client {port} --root \"{root}-client\"",
                "avatar 0", "seconds 2", "kill 1 Blast", "seconds 2", "status",
                "wait-dead 0", "seconds 1", "status", "seconds 12", "status");
            string clientOutput = client.StandardOutput.ReadToEnd();
            client.WaitForExit();
            string hostText = await hostOutput;
            host.WaitForExit();

            foreach (string output in new[] { hostText, clientOutput })
            {
                string[] status = Regex.Split(output, "(?=status t=)");
                Assert.Equal(4, status.Length);
                // Player 1 wears no avatar: authored pieces and head only.
                Assert.Contains("bodyDecals[1]=0(dead, corpse=no)", status[1]);
                Assert.Matches(@"gibPieces=(\d+) .*\n.*\n  pieces: Gib_Cube=\1\n", status[1]);
                Assert.Contains("mesh=Gib_Cube", status[1]);
                // Player 0's hidden native body took no wound; its avatar's corpse lost the arm.
                Assert.Contains("bodyDecals[0]=0(dead, corpse=yes)", status[2]);
                Assert.Matches(@"avatar corpse of 'Player': collapsed=(Left|Right)UpperArm\n", status[2]);
                // Burst, player 0 falls into pieces of the avatar, and its head is the avatar's.
                Assert.Contains("bodyDecals[0]=0(dead, corpse=no)", status[3]);
                Assert.Matches(@"pieces: .*BloodFXSuitKit_(Torso|Pelvis|Arm|Leg)", status[3]);
                Assert.Contains("head: 'Head of Player #0'", status[3]);
                Assert.Contains("mesh=BloodFXSuitKit_Head", status[3]);
            }
        }
    }
}
