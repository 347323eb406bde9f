// The host's part, as the game server plays it: sets the server state, loads the plug-in, calls its Update every
// ~20 ms on this thread, and turns the lines of standard input into player joins and leaves.
using System.Collections.Concurrent;
using System.Globalization;
using Lanrarex.RocketMod;
using SDG.Unturned;
using Steamworks;

Provider.serverName = "Example Server";
Level.info = new LevelInfo { name = "PEI" };
Provider.maxPlayers = 24;

// Reads LanrarexRocketPlugin.configuration.xml in the working folder, or writes it from the defaults.
var plugin = new LanrarexRocketPlugin();
plugin.LoadPlugin();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        lines.Add(line);
    }

    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!lines.IsCompleted)
{
    while (lines.TryTake(out var line))
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 4 && parts[0] == "join" && ulong.TryParse(parts[1], out var joinId) &&
            float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ping))
        {
            Provider.Connect(new SteamPlayer(new CSteamID(joinId), parts[2], ping));
        }
        else if (parts.Length == 2 && parts[0] == "leave" && ulong.TryParse(parts[1], out var leaveId))
        {
            Provider.Disconnect(new CSteamID(leaveId));
        }
        else if (parts.Length > 0)
        {
            Console.WriteLine("usage: join <steamId> <name> <ping> | leave <steamId>");
        }
    }

    plugin.SendMessage("Update");
    Thread.Sleep(20);
}

plugin.UnloadPlugin();
