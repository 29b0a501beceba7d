// Stand-in for the game's ZSteamMatchmaking: the platform's server list (no platform here: no servers).
public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance;

    private static bool VerifySessionTicket(byte[] ticket, object steamID) => false;
}
