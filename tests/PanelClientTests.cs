/*
 * Tests PanelClient against a FakePanel. A post to "events" must carry the plug-in key header and
 * a camel-case JSON body that leaves out unset properties, and a 404 answer must surface as an
 * InvalidOperationException whose message is the response body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanrarex.RocketMod.Tests
{
    public class PanelClientTests
    {
        [Fact]
        public async Task PostsCamelCaseWithoutNullsAndThrowsTheErrorBody()
        {
            using (var panel = new FakePanel())
            using (var client = new PanelClient(new LanrarexConfiguration { ApiBaseUrl = panel.BaseUrl + "/", PluginKey = "k" }))
            {
                await client.PostAsync<JObject>("events", new PanelEvent { Type = "player_join", SteamId = "1" }, CancellationToken.None);
                var posted = panel.WaitFor("/events");
                Assert.Equal("k", posted.Key);
                Assert.Equal(new JObject { ["type"] = "player_join", ["steamId"] = "1" }, posted.Body, JToken.EqualityComparer);

                // The base URL ends in a slash and this path starts with one, so the expected
                // "Unknown path /missing" rather than "//missing" requires the client to join them
                // with a single slash.
                var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => client.PostAsync<object>("/missing", new { }, CancellationToken.None));
                Assert.Equal("Unknown path /missing", failure.Message);
            }
        }
    }
}
