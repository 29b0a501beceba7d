/*
 * Turns a player id into a display name, used for a hut record's builder.
 */
namespace VikingColonies.Construction;

using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

// The name of a player by id: from the player when loaded, otherwise from the player list. Empty when unknown.
internal static class HouseNames
{
    public static string Of(long creator)
    {
        // Id 0 is never looked up and gives an empty name.
        Player p = creator != 0 ? Player.GetPlayer(creator) : null;
        if (p != null) return p.GetPlayerName();
        if (creator != 0 && ZNet.instance != null && ZDOMan.instance != null)
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Players whose character has no ZDO are skipped. The id stored on the character's
                // ZDO is what gets matched.
                ZDO z = info.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(info.m_characterID);
                // A null name in the list gives an empty string.
                if (z != null && z.GetLong(ZDOVars.s_playerID, 0) == creator) return info.m_name ?? "";
            }
        return "";
    }
}
