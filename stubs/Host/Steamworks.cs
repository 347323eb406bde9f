// Stand-in for Steamworks' CSteamID, so the plug-in's code can run without Steam.
namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong steamId)
        {
            m_SteamID = steamId;
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }
    }
}
