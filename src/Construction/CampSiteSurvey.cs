/*
 * Builds a coloured warning for a planned settlement spot. Update takes a fresh reading on the
 * first call after Clear, or once the ghost has moved far enough, and keeps the line between
 * readings. Each reading samples biome and terrain height at fixed offsets, collects greydwarf
 * spawn areas, and hands the facts to CampWarning for wording.
 */
using System.Linq;
using UnityEngine;

namespace VikingColonies.Construction
{
    /// <summary>
    /// A warning line for the spot a settlement ghost stands on: forest and water around it and greydwarf
    /// spawn areas, sampled again whenever the ghost has moved far enough.
    /// </summary>
    internal static class CampSiteSurvey
    {
        /// <summary>
        /// s_active means Update has run since the last Clear; s_has means s_at and s_line hold a
        /// reading.
        /// </summary>
        private static bool s_active;
        private static bool s_has;
        private static Vector3 s_at;
        private static string s_line = "";

        /// <summary>The warning line to show, or "" when inactive or there is nothing worth saying.</summary>
        internal static string Line => s_active ? s_line : "";

        /// <summary>Samples again when the ghost has moved far enough from the last reading.</summary>
        internal static void Update(Vector3 ghostAt)
        {
            s_active = true;
            // Only horizontal distance is measured, so a change in height alone never forces a new
            // reading.
            if (s_has && VikingColonies.Core.CampWarning.SampleAgain(Utils.DistanceXZ(ghostAt, s_at)) == false)
            {
                return;
            }
            s_has = true;
            s_at = ghostAt;
            s_line = Text(Look(ghostAt));
        }

        internal static void Clear()
        {
            // Resetting s_has makes the next Update sample at once. The old line stays stored, but
            // Line hides it.
            s_active = false;
            s_has = false;
        }

        /// <summary>
        /// Samples the world around a spot for forest and water below sea level, and notes every greydwarf spawn
        /// area by its offset from the spot.
        /// </summary>
        internal static VikingColonies.Core.CampSiteFacts Look(Vector3 at)
        {
            var facts = new VikingColonies.Core.CampSiteFacts();
            // Without a world generator or a zone system no samples are taken and the facts stay
            // empty.
            if (WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                return facts;
            }

            float water = ZoneSystem.instance.m_waterLevel;
            foreach (float[] sample in VikingColonies.Core.CampWarning.Samples())
            {
                // Each sample is an x and z offset from the spot, and facts are noted by that
                // offset rather than by world position.
                float x = at.x + sample[0], z = at.z + sample[1];
                if (WorldGenerator.instance.GetBiome(x, z, 0.02f, false)
                    == Heightmap.Biome.BlackForest)
                {
                    facts.Note(VikingColonies.Core.CampDanger.Forest, sample[0], sample[1]);
                }
                if (WorldGenerator.instance.GetHeight(x, z) < water)
                {
                    facts.Note(VikingColonies.Core.CampDanger.Water, sample[0], sample[1]);
                }
            }

            // Every spawn area found in the scene is considered, whatever its distance; only its x
            // and z offset from the spot is recorded.
            foreach (SpawnArea area in Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
            {
                if (area != null && SpawnsGreydwarfs(area))
                {
                    facts.Note(VikingColonies.Core.CampDanger.Nest, area.transform.position.x - at.x, area.transform.position.z - at.z);
                }
            }
            return facts;
        }

        /// <summary>Whether an area spawns greydwarfs.</summary>
        private static bool SpawnsGreydwarfs(SpawnArea area)
        {
            // This is a name prefix match, so any prefab whose name starts that way counts.
            return area.m_prefabs != null
                && area.m_prefabs.Any(p => p != null && p.m_prefab != null
                    && p.m_prefab.name.StartsWith("Greydwarf"));
        }

        /// <summary>The warning sentence for the facts, localized and coloured, or "" when there are none.</summary>
        internal static string Text(VikingColonies.Core.CampSiteFacts facts)
        {
            string[][] lines = VikingColonies.Core.CampWarning.Line(facts);
            if (lines.Length == 0)
            {
                return "";
            }
            Localization loc = Localization.instance;
            // In each line the first entry is a format token and the rest are words. All of them
            // are localized before formatting, and the lines are joined with spaces.
            string body = string.Join(" ", lines.Select(p => VikingColonies.Core.SafeText.Format(
                loc.Localize(p[0]), p.Skip(1).Select(w => (object)loc.Localize(w)).ToArray())));

            return "<color=#d08a3c>" + body + "</color>";
        }
    }
}
