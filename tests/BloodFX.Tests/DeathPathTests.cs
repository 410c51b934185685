using Xunit;

namespace BloodFX.Tests
{
    public class DeathPathTests
    {
        /// <summary>
        /// A client's player dies: owner -> server RPC -> every client's KillPlayerClientRpc -> a dead
        /// body on the host too, with the plugin's death blood on it.
        /// </summary>
        [Fact]
        public void ClientDeathReachesTheHostAsACorpseWithDeathBlood()
        {
            // Slot 1 starts without blood: an earlier test may have left wounds on its living player.
            Started.Run("revive");
            int from = Started.Log.Length;
            string client = Started.WithClient(new[] { "kill 1 Bludgeoning", "seconds 8", "status" }, "wait-dead 1", "seconds 1", "status");
            string host = Started.Log.Substring(from);
            Started.Run("revive", "seconds 1");

            Assert.Contains("(dead, corpse=yes)", client);
            Assert.Contains("bodyDecals[1]=1(dead, corpse=yes)", host);
            Assert.Contains("pools=1", host);
        }
    }
}
