/*
 * Shapes sent to the panel: one entry per live player in each heartbeat, keyed by SteamId, and one
 * buffered event per join or leave.
 */
namespace Lanrarex.RocketMod
{
    public class PanelPlayer
    {
        public string SteamId { get; set; }
        public string Name { get; set; }
        public int? Ping { get; set; }
        public string Group { get; set; }
    }

    public class PanelEvent
    {
        public string Type { get; set; }
        public string Actor { get; set; }
        public string Message { get; set; }
        public string SteamId { get; set; }
    }
}
