/*
 * Holds the settings the plugin reads: the panel endpoint and credentials handed to the panel
 * client, the heartbeat and command-poll intervals (zero or negative falls back to 10 and 2
 * seconds), feature flags echoed in every heartbeat, and a local command allow-list.
 */
using System.Collections.Generic;
using Rocket.API;

namespace Lanrarex.RocketMod
{
    public class LanrarexConfiguration : IRocketPluginConfiguration
    {
        public string ApiBaseUrl { get; set; }
        public string ServerId { get; set; }
        public string PluginKey { get; set; }
        public int HeartbeatIntervalSeconds { get; set; }
        public int CommandPollIntervalSeconds { get; set; }
        public bool EnableChatBridge { get; set; }
        public bool EnableReports { get; set; }
        public bool EnablePlayerStats { get; set; }
        /// <summary>
        /// Consulted only while the panel's last heartbeat reply has supplied no non-empty
        /// allowed-command list; matched case-insensitively.
        /// </summary>
        public List<string> EnabledCommands { get; set; }

        public void LoadDefaults()
        {
            ApiBaseUrl = "http://localhost:3000/api/plugin";
            ServerId = "";
            PluginKey = "";
            HeartbeatIntervalSeconds = 10;
            CommandPollIntervalSeconds = 2;
            EnableChatBridge = false;
            EnableReports = true;
            EnablePlayerStats = false;
            EnabledCommands = new List<string> { "say", "broadcast", "kick" };
        }
    }
}
