// Stand-in for the Unturned dedicated server (SDG.Unturned): only the members the plug-in calls, plus the host's
// Connect/Disconnect, so the plug-in can run without the game server.
using System;
using System.Collections.Generic;
using Rocket.Unturned;
using Rocket.Unturned.Player;
using Steamworks;

namespace SDG.Unturned
{
    public static class Provider
    {
        public static List<SteamPlayer> clients { get; set; } = new List<SteamPlayer>();
        public static string serverName { get; set; }
        public static int maxPlayers { get; set; }

        /// <summary>The host's side of a join: adds the client and raises U.Events.OnPlayerConnected.</summary>
        public static void Connect(SteamPlayer client)
        {
            clients.Add(client);
            U.Events.RaisePlayerConnected(UnturnedPlayer.FromSteamPlayer(client));
        }

        /// <summary>The host's side of a leave: removes the client and raises U.Events.OnPlayerDisconnected.</summary>
        public static void Disconnect(CSteamID steamId)
        {
            var client = clients.Find(candidate => candidate.playerID.steamID.m_SteamID == steamId.m_SteamID);
            if (client == null)
            {
                return;
            }

            clients.Remove(client);
            U.Events.RaisePlayerDisconnected(UnturnedPlayer.FromSteamPlayer(client));
        }
    }

    public class SteamPlayer
    {
        public SteamPlayer(CSteamID steamId, string characterName, float ping)
        {
            playerID = new SteamPlayerID { steamID = steamId, characterName = characterName, group = CSteamID.Nil };
            this.ping = ping;
            player = new Player { channel = new SteamChannel { owner = this } };
        }

        public float ping { get; set; }
        public SteamPlayerID playerID { get; }
        public Player player { get; }
    }

    public class SteamPlayerID
    {
        public CSteamID steamID { get; set; }
        public string characterName { get; set; }
        public CSteamID group { get; set; }
    }

    public class Player
    {
        public SteamChannel channel { get; set; }
    }

    public class SteamChannel
    {
        public SteamPlayer owner { get; set; }
    }

    public class LevelInfo
    {
        public string name { get; set; }
    }

    public static class Level
    {
        public static LevelInfo info { get; set; }
    }

    public static class Commander
    {
        /// <summary>Prints the console line it runs.</summary>
        public static bool execute(CSteamID executorID, string command)
        {
            Console.WriteLine("[console] " + command);
            return true;
        }
    }

    /// <summary>The console window; Commander answers first, so nothing of it is called here.</summary>
    public class CommandWindow
    {
    }
}
