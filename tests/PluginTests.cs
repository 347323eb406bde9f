using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SDG.Unturned;
using Steamworks;
using Xunit;

namespace Lanrarex.RocketMod.Tests
{
    public class PluginTests
    {
        private static SteamPlayer NewPlayer(ulong steamId, string name, float ping)
        {
            return new SteamPlayer(new CSteamID(steamId), name, ping);
        }

        [Fact]
        public void LoadSendsHeartbeatsWithServerStateAndUnloadStopsThem()
        {
            using (var panel = new FakePanel())
            using (var host = new TestHost(panel, 1, NewPlayer(76561198000000001, "Alice", 40), NewPlayer(76561198000000002, "Bob", 61)))
            {
                var heartbeat = panel.WaitFor("/heartbeat");
                var body = heartbeat.Body;

                Assert.Equal("POST", heartbeat.Method);
                Assert.Equal("test-key", heartbeat.Key);
                Assert.Equal("srv-1", (string)body["serverId"]);
                Assert.Equal("rocketmod", (string)body["platform"]);
                Assert.Equal("Test Server", (string)body["server"]["name"]);
                Assert.Equal("PEI", (string)body["server"]["map"]);
                Assert.Equal(24, (int)body["server"]["maxPlayers"]);
                Assert.Equal(2, (int)body["server"]["playerCount"]);
                var players = body["players"].OrderBy(player => (string)player["name"]).ToList();
                Assert.Equal(new[] { "76561198000000001", "76561198000000002" }, players.Select(player => (string)player["steamId"]));
                Assert.Equal(new[] { "Alice", "Bob" }, players.Select(player => (string)player["name"]));
                Assert.Equal(new[] { 40, 61 }, players.Select(player => (int)player["ping"]));
                Assert.False((bool)body["config"]["chatBridge"]);
                Assert.True((bool)body["config"]["reports"]);
                Assert.False((bool)body["config"]["playerStats"]);

                panel.WaitFor("/heartbeat", since: panel.Count);
                host.Unload();
                Thread.Sleep(300);
                var sent = panel.CountOf("/heartbeat");
                Thread.Sleep(1500);
                Assert.Equal(sent, panel.CountOf("/heartbeat"));
            }
        }

        [Fact]
        public void IntervalsOfZeroFallBackInsteadOfSpinning()
        {
            using (var panel = new FakePanel())
            using (new TestHost(panel, 0))
            {
                panel.WaitFor("/heartbeat");
                panel.WaitFor("/commands");
                Thread.Sleep(1500);

                Assert.Equal(1, panel.CountOf("/heartbeat"));
                Assert.Equal(1, panel.CountOf("/commands"));
            }
        }
    }
}
