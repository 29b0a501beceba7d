/*
 * Lists the trophy placement outcomes, with None as the default value.
 */
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Buildings
{
    public enum TrophyPlace
    {
        None,
        Chest,
        Stand,
        Beaten
    }
}
