// Stand-in for RocketMod (Rocket.API, Rocket.Core, Rocket.Unturned): only the members the plug-in calls, plus the
// host's LoadPlugin/UnloadPlugin, so the plug-in can run without the game server.
using System;
using System.IO;
using System.Xml.Serialization;
using Rocket.API;
using Rocket.Unturned.Events;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;
using UnityEngine;

namespace Rocket.API
{
    public interface IRocketPluginConfiguration
    {
        void LoadDefaults();
    }
}

namespace Rocket.Core.Logging
{
    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine("[info] " + message);
        }

        public static void LogWarning(string message)
        {
            Console.WriteLine("[warning] " + message);
        }
    }
}

namespace Rocket.Core.Plugins
{
    public class PluginConfiguration<TConfiguration>
    {
        public TConfiguration Instance { get; set; }
    }

    /// <summary>
    /// Reads {plug-in class}.configuration.xml from the working folder, or writes it from
    /// LoadDefaults when there is none.
    /// </summary>
    public class RocketPlugin<TConfiguration> : MonoBehaviour
        where TConfiguration : class, IRocketPluginConfiguration, new()
    {
        public RocketPlugin()
        {
            // Here the file sits in the working folder; RocketMod itself keeps it in the plug-in's
            // own folder under Plugins.
            var path = Path.Combine(Directory.GetCurrentDirectory(), GetType().Name + ".configuration.xml");
            var serializer = new XmlSerializer(typeof(TConfiguration));
            TConfiguration instance;
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    instance = (TConfiguration)serializer.Deserialize(stream);
                }
            }
            else
            {
                instance = new TConfiguration();
                instance.LoadDefaults();
                using (var stream = File.Create(path))
                {
                    serializer.Serialize(stream, instance);
                }
            }

            Configuration = new PluginConfiguration<TConfiguration> { Instance = instance };
        }

        public PluginConfiguration<TConfiguration> Configuration { get; }

        protected virtual void Load()
        {
        }

        protected virtual void Unload()
        {
        }

        public void LoadPlugin()
        {
            Load();
        }

        public void UnloadPlugin()
        {
            Unload();
        }
    }
}

namespace Rocket.Unturned
{
    public static class U
    {
        public static UnturnedEvents Events { get; } = new UnturnedEvents();
    }
}

namespace Rocket.Unturned.Events
{
    public delegate void PlayerConnectionEvent(UnturnedPlayer player);

    public class UnturnedEvents
    {
        public event PlayerConnectionEvent OnPlayerConnected;
        public event PlayerConnectionEvent OnPlayerDisconnected;

        internal void RaisePlayerConnected(UnturnedPlayer player)
        {
            OnPlayerConnected?.Invoke(player);
        }

        internal void RaisePlayerDisconnected(UnturnedPlayer player)
        {
            OnPlayerDisconnected?.Invoke(player);
        }
    }
}

namespace Rocket.Unturned.Player
{
    public class UnturnedPlayer
    {
        private readonly SteamPlayer _steamPlayer;

        private UnturnedPlayer(SteamPlayer steamPlayer)
        {
            _steamPlayer = steamPlayer;
        }

        public static UnturnedPlayer FromSteamPlayer(SteamPlayer steamPlayer)
        {
            return steamPlayer == null ? null : new UnturnedPlayer(steamPlayer);
        }

        public string DisplayName => _steamPlayer.playerID.characterName;

        public CSteamID CSteamID => _steamPlayer.playerID.steamID;

        public float Ping => _steamPlayer.ping;

        public SDG.Unturned.Player Player => _steamPlayer.player;
    }
}

namespace Rocket.Unturned.Chat
{
    public static class UnturnedChat
    {
        /// <summary>Prints the chat line with its colour as #rrggbb, and in that colour on a terminal.</summary>
        public static void Say(string message, Color color)
        {
            // This stub only writes the line to standard output; RocketMod's Say sends it to every
            // player's chat.
            var line = "[chat " + ToHex(color) + "] " + message;
            Console.WriteLine(Console.IsOutputRedirected
                ? line
                : "\u001b[38;2;" + ToByte(color.r) + ";" + ToByte(color.g) + ";" + ToByte(color.b) + "m" + line + "\u001b[0m");
        }

        /// <summary>Parses #rrggbb; anything else gives null.</summary>
        public static Color? GetColorFromHex(string hex)
        {
            int value;
            if (hex == null || hex.Length != 7 || hex[0] != '#' ||
                !int.TryParse(hex.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value))
            {
                return null;
            }

            return new Color(((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f, 1f);
        }

        public static Color GetColorFromName(string name, Color fallback)
        {
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "black": return new Color(0f, 0f, 0f, 1f);
                case "white": return new Color(1f, 1f, 1f, 1f);
                case "red": return new Color(1f, 0f, 0f, 1f);
                case "green": return new Color(0f, 1f, 0f, 1f);
                case "blue": return new Color(0f, 0f, 1f, 1f);
                case "yellow": return new Color(1f, 0.92f, 0.016f, 1f);
                case "cyan": return new Color(0f, 1f, 1f, 1f);
                case "magenta": return new Color(1f, 0f, 1f, 1f);
                case "gray":
                case "grey": return new Color(0.5f, 0.5f, 0.5f, 1f);
                default: return fallback;
            }
        }

        private static string ToHex(Color color)
        {
            return "#" + ToByte(color.r).ToString("x2") + ToByte(color.g).ToString("x2") + ToByte(color.b).ToString("x2");
        }

        private static int ToByte(float channel)
        {
            return (int)Math.Round(Math.Max(0f, Math.Min(1f, channel)) * 255f);
        }
    }
}
