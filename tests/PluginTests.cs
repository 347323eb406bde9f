/*
 * Runs the plug-in inside a TestHost against a FakePanel and checks only what reaches the panel.
 * The tests cover the heartbeat contents and how unloading stops them, zero intervals, and join
 * and leave events. They also cover the local command allow list and its replacement by a
 * heartbeat answer, and the broadcast command's colour and argument checks. Every test shares the
 * static Provider state and the configuration file in the working folder, which is why TestHost.cs
 * turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SDG.Unturned;
using Steamworks;
using Xunit;

namespace Lanrarex.RocketMod.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The stub's SteamPlayer constructor gives the player the Nil group, so a test that needs
        /// a group sets it afterwards.
        /// </summary>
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
                // TestHost sets 24 as maxPlayers, and playerCount 2 counts the two players passed
                // in as Provider.clients.
                Assert.Equal(24, (int)body["server"]["maxPlayers"]);
                Assert.Equal(2, (int)body["server"]["playerCount"]);
                // The players are sorted by name first, so the assertions don't depend on the
                // order in which the plug-in lists them.
                var players = body["players"].OrderBy(player => (string)player["name"]).ToList();
                Assert.Equal(new[] { "76561198000000001", "76561198000000002" }, players.Select(player => (string)player["steamId"]));
                Assert.Equal(new[] { "Alice", "Bob" }, players.Select(player => (string)player["name"]));
                Assert.Equal(new[] { 40, 61 }, players.Select(player => (int)player["ping"]));
                // These flags come from the configuration defaults, because TestHost deletes the
                // file and sets only the URL, server id, key and intervals.
                Assert.False((bool)body["config"]["chatBridge"]);
                Assert.True((bool)body["config"]["reports"]);
                Assert.False((bool)body["config"]["playerStats"]);

                // Waiting for one more heartbeat shows that the timer is still running before
                // Unload is called.
                panel.WaitFor("/heartbeat", since: panel.Count);
                host.Unload();
                // The 300 ms lets a heartbeat already on its way land. The following 1.5 s is
                // longer than the 1-second interval, so it would catch any heartbeat sent after
                // unloading.
                Thread.Sleep(300);
                var sent = panel.CountOf("/heartbeat");
                Thread.Sleep(1500);
                Assert.Equal(sent, panel.CountOf("/heartbeat"));
            }
        }

        /// <summary>
        /// With both intervals set to 0, exactly one heartbeat and one poll may arrive within 1.5
        /// s. So zero must not mean "as often as possible", and whatever interval replaces it must
        /// be longer than this wait.
        /// </summary>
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

        [Fact]
        public void JoinsAndLeavesReachHeartbeatsAndEvents()
        {
            var bob = NewPlayer(76561198000000002, "Bob", 0);
            // Bob gets a non-Nil group so that the heartbeat must show it as the id's decimal
            // string.
            bob.playerID.group = new CSteamID(103582791429521412);
            using (var panel = new FakePanel())
            using (var host = new TestHost(panel, 1, NewPlayer(76561198000000001, "Alice", 40), bob))
            {
                panel.WaitFor("/heartbeat");
                // since holds the number of requests recorded so far. Later WaitFor calls skip
                // those requests, so the earlier heartbeat without Carol can't match.
                var since = panel.Count;
                // Run performs the join on the game thread and returns only once it has happened
                // there.
                host.Run(() => Provider.Connect(NewPlayer(76561198000000003, "Carol", 61)));

                var joined = panel.WaitFor("/heartbeat", body => body["players"].Any(player => (string)player["name"] == "Carol"), since).Body;
                // 50 matches the mean of the non-zero pings, (40 + 61) / 2 = 50.5 taken as a whole
                // number. Counting Bob's 0 as well would give about 33.
                Assert.Equal(50, (int)joined["server"]["pingMs"]);
                Assert.Equal("103582791429521412", (string)joined["players"].Single(player => (string)player["name"] == "Bob")["group"]);
                // Single makes the test fail unless the first events request after the join holds
                // exactly one event.
                var join = panel.WaitFor("/events", since: since).Body["events"].Single();
                Assert.Equal("player_join", (string)join["type"]);
                Assert.Equal("Carol", (string)join["actor"]);
                Assert.Equal("76561198000000003", (string)join["steamId"]);

                since = panel.Count;
                host.Run(() => Provider.Disconnect(new CSteamID(76561198000000003)));

                // The first heartbeat after the leave must already leave Carol out.
                var left = panel.WaitFor("/heartbeat", since: since).Body;
                Assert.DoesNotContain(left["players"], player => (string)player["name"] == "Carol");
                var leave = panel.WaitFor("/events", since: since).Body["events"].Single();
                Assert.Equal("player_leave", (string)leave["type"]);
                Assert.Equal("76561198000000003", (string)leave["steamId"]);
            }
        }

        [Fact]
        public void RemoteCommandsFollowTheLocalListUntilThePanelSendsOne()
        {
            using (var panel = new FakePanel())
            using (new TestHost(panel, 1))
            {
                // The expected "Executed kick bob" shows that the command name is trimmed and
                // lower-cased and the args are trimmed. It also shows that kick is on the default
                // local list while ban is not.
                panel.QueueJob("1", " KICK ", "  bob ");
                panel.QueueJob("2", "ban", "bob");

                var kick = panel.WaitFor("/commands/1/result").Body;
                Assert.True((bool)kick["success"]);
                Assert.Equal("Executed kick bob", (string)kick["message"]);
                Assert.Equal("srv-1", (string)kick["serverId"]);
                var ban = panel.WaitFor("/commands/2/result").Body;
                Assert.False((bool)ban["success"]);
                Assert.Equal("Command is disabled in the website or local plugin config.", (string)ban["message"]);

                // A heartbeat answer carrying config.allowedCommands replaces the local list. Here
                // it allows only say, so kick, which was accepted before, must now be refused.
                panel.HeartbeatAnswer = "{\"ok\":true,\"config\":{\"allowedCommands\":[\"say\"]}}";
                // The second heartbeat after the change is sent only once the first answer has been read.
                panel.WaitFor("/heartbeat", since: panel.Count);
                panel.WaitFor("/heartbeat", since: panel.Count);
                panel.QueueJob("3", "kick", "bob");

                var refused = panel.WaitFor("/commands/3/result").Body;
                Assert.False((bool)refused["success"]);
            }
        }

        [Fact]
        public void BroadcastPicksItsColourAndRejectsMissingMessages()
        {
            // Console.Out is swapped for a capture writer and restored in finally, so later tests
            // print to the real output again.
            var console = new StringWriter();
            var original = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                using (var panel = new FakePanel())
                using (new TestHost(panel, 1))
                {
                    // The first word "red" picks the colour and the rest is the message. The
                    // expected #ff4d4f differs from the #ff0000 that the stub's GetColorFromName
                    // gives for red.
                    panel.QueueJob("1", "broadcast", "red Hello");
                    // "Hi" is not a colour, so the whole text is the message, and it is expected
                    // in the colour #f4c400.
                    panel.QueueJob("2", "broadcast", "Hi all");
                    // A colour with nothing after it fails with its own message, unlike the empty
                    // args in job 4.
                    panel.QueueJob("3", "broadcast", "red");
                    panel.QueueJob("4", "broadcast", "");

                    Assert.Equal("Executed broadcast Hello", (string)panel.WaitFor("/commands/1/result").Body["message"]);
                    Assert.Equal("Executed broadcast Hi all", (string)panel.WaitFor("/commands/2/result").Body["message"]);
                    var noMessage = panel.WaitFor("/commands/3/result").Body;
                    Assert.False((bool)noMessage["success"]);
                    Assert.Equal("Broadcast requires a message after the color.", (string)noMessage["message"]);
                    var empty = panel.WaitFor("/commands/4/result").Body;
                    Assert.False((bool)empty["success"]);
                    Assert.Equal("Broadcast requires a message.", (string)empty["message"]);
                }
            }
            finally
            {
                Console.SetOut(original);
            }

            // Contains is used rather than an exact match because, on a terminal, the stub wraps
            // each chat line in colour escape codes.
            Assert.Contains("[chat #ff4d4f] Hello", console.ToString());
            Assert.Contains("[chat #f4c400] Hi all", console.ToString());
        }
    }
}
