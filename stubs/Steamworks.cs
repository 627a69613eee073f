// Stand-in for Steamworks.NET, which no registry serves: the signed-in user's Steam ID, which the
// host sets (0: Steam is not running).
namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;
    public CSteamID(ulong id) => m_SteamID = id;
    public override string ToString() => m_SteamID.ToString();
}

public static class SteamUser
{
    public static ulong SignedInAs;
    public static CSteamID GetSteamID() => new CSteamID(SignedInAs);
}
