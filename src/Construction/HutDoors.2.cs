using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Which door a hut is entered by.
    /// </summary>
    internal static class HutDoors
    {
        /// <summary>
        /// The first door in the site's plan that is standing, or null.
        /// </summary>
        public static Door DoorOf(ConstructionModule site)
        {
            // Scans the plan in order, so the first door piece that has been built wins.
            if ((Object)site == null) return null;
            foreach (var planned in site.Plan)
            {
                var prefab = planned.IsValid ? PiecePlacer.Prefab(planned.Prefab) : null;
                if ((Object)prefab == null || (Object)prefab.GetComponent<Door>() == null) continue;
                var piece = PiecePlacer.FindStanding(planned);
                // A planned door that has not been put up yet is skipped, and the search moves on
                // to the next one.
                if ((Object)piece != null) return piece.GetComponent<Door>();
            }
            return null;
        }
    }
}
