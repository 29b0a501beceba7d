/*
 * Runs a coroutine check of the camp-site warning for four kinds of site: forest, nest, water and
 * meadow. For each kind it finds a fitting spot, teleports the player beside it and waits for the
 * area to load. It then checks that the survey's warning line is right and stays the same a metre
 * over. Next it places a town hall and checks that the founded camp saves the same site facts.
 * Pass and fail counts live in static fields that Run resets and reports, and CampSiteSurvey is
 * cleared at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

/// <summary>
/// The ghost's warning about the site: what is there to warn about, walked up to by made camps, and the warning carried into what they founded.
/// On a freshly loaded map the area may not be ready yet, so each check waits for it.
/// </summary>
internal static class CampWarnTest
{
    /// <summary>
    /// Shared by Check and Run; reset at the start of every Run so one run's tally never adds to
    /// the last.
    /// </summary>
    private static int s_pass, s_fail;
    /// <summary>
    /// Find's search radius in metres, also quoted in its failure message.
    /// </summary>
    private const float Within = 800f;

    public static IEnumerator Run(Player player)
    {
        s_pass = s_fail = 0;
        Log.Event("vc_campwarntest: starting");
        // God mode is switched on here and left on after the run.
        if (!player.InGodMode()) player.SetGodMode(true);
        // Taken before any teleport, so every Find searches around the starting point, not around
        // the last camp visited.
        Vector3 origin = player.transform.position;
        try
        {
            foreach (string kind in new[] { "forest", "nest", "water", "meadow" })
            {
                Vector3? spot;
                if (kind == "nest")
                {
                    // Picks the loaded spawn area nearest the player's current position whose
                    // prefab list holds a name starting with Greydwarf; forest runs first, so this
                    // is measured from the forest spot.
                    SpawnArea area = UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None)
                        .Where(a => a != null && a.m_prefabs != null &&
                            System.Linq.Enumerable.Any(a.m_prefabs, d => d?.m_prefab != null && d.m_prefab.name.StartsWith("Greydwarf")))
                        .OrderBy(a => Vector3.Distance(a.transform.position, player.transform.position)).FirstOrDefault();
                    // Ring returns dry ground 40 to 60 m from the nest, or null.
                    spot = area != null ? Ring(area.transform.position, 40f, 60f) : null;
                    if (spot.HasValue) yield return Camp(player, spot.Value, kind);
                    else Log.Event("vc_campwarntest: no Greydwarf nest loaded near the forest's edge, the nest check skipped");
                    // A missing nest is only logged and counts neither pass nor fail, unlike the
                    // other kinds.
                    continue;
                }
                spot = Find(origin, kind);
                // Finding no spot for forest, water or meadow counts as a failure.
                if (!spot.HasValue) Check(string.Format("A {0} spot within {1:0} m of ({2:0}, {3:0})", kind, Within, origin.x, origin.z), false);
                else yield return Camp(player, spot.Value, kind);
            }
        }
        finally
        {
            // Runs whether the loop ends normally or throws, so the survey state is cleared and
            // the tally is always logged.
            CampSiteSurvey.Clear();
            Log.Event(string.Format("vc_campwarntest: done, {0} passed, {1} failed", s_pass, s_fail));
        }
    }

    private static IEnumerator Camp(Player player, Vector3 spot, string kind)
    {
        // Stands 2 m up and 6 m toward negative z from the spot.
        Vector3 stand = spot + Vector3.up * 2f - Vector3.forward * 6f; // never on top of it
        bool far = Vector3.Distance(player.transform.position, stand) > 50f;
        // TeleportTo is retried up to 20 times, half a second apart, while it returns false.
        for (int tries = 0; player != null && !player.TeleportTo(stand, player.transform.rotation, far) && tries < 20; tries++)
            yield return new WaitForSecondsRealtime(0.5f);
        float waited = 0f;
        // Waits up to 30 s of real time for the teleport to finish.
        while (player != null && player.IsTeleporting() && waited < 30f) { yield return new WaitForSecondsRealtime(0.5f); waited += 0.5f; }
        if (player == null) yield break;
        waited = 0f;
        // Waits up to 20 s for the area to be ready, then carries on either way.
        while (waited < 20f && !ZNetScene.instance.IsAreaReady(spot)) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }

        yield return new WaitForSeconds(2f); // let the ground settle before reading its height
        // Find and Ring return y = 0, so the real ground height is filled in here.
        spot.y = ZoneSystem.instance.GetGroundHeight(spot);

        // What the ghost says about here, and a metre over: it must be the same line.
        CampSiteSurvey.Update(spot);
        string line = CampSiteSurvey.Line;
        CampSiteSurvey.Update(spot + Vector3.right * 1f);
        bool steady = CampSiteSurvey.Line == line;

        CampSiteFacts measured = CampSiteSurvey.Look(spot);
        bool expectsWarning = kind != "meadow";
        // Anything that is not forest or water maps to Nest; meadow never uses this value.
        CampDanger expected = kind == "forest" ? CampDanger.Forest : kind == "water" ? CampDanger.Water : CampDanger.Nest;
        // The category's name, and the line says what is near and how far.
        string name = Localization.instance.Localize("$vc_campwarn_" + kind).Split('{')[0];
        string measuredName = Localization.instance.Localize("$vc_campwarn_kind_" + kind);
        // A warning kind needs a finite measured distance to its danger and a line naming it.
        // Meadow needs nothing measured and an empty line.
        bool right = expectsWarning
            ? !float.IsPositiveInfinity(measured.Distance(expected)) && (line.Contains(name) || (line.Contains("(") && line.Contains(measuredName)))
            : !measured.Any && line.Length == 0;
        Check(string.Format("The ghost's line by {0} ({1:0}, {2:0}): \"{3}\" ({4}; kept under 2 m {5})",
            kind, spot.x, spot.z, line, CampWarning.LogLine(measured), steady), right && steady);

        // A camp made here carries the site.
        ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, spot, Quaternion.identity,
            player.GetPlayerID(), 0f);
        TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
        waited = 0f;
        while (townHall != null && !townHall.Founded && waited < 45f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
        // Reads the site that the founded hall saved in its ZDO and compares it with the
        // measurement by LogLine text, not field by field.
        CampSiteFacts founded = hall != null ? CampSiteFacts.Decode(hall.GetComponent<ZNetView>().GetZDO().GetString("vc_camp_site", "")) : new CampSiteFacts();
        bool carried = townHall != null && townHall.Founded &&
            CampWarning.LogLine(founded) == CampWarning.LogLine(measured);
        Check("A camp founded by " + kind + " saves its site (" + CampWarning.LogLine(founded) + ")", carried);
        // The hall is removed so the next kind starts without this camp nearby.
        if (hall != null) ZNetScene.instance.Destroy(hall.gameObject);
        yield return new WaitForSeconds(2f);
    }

    /// <summary>The nearest meadow ground of the wanted kind within reach.</summary>
    private static Vector3? Find(Vector3 from, string kind)
    {
        // Rings are 20 m apart out to Within, with about one point every 20 m around each ring. At
        // r = 20, 2π·20/20 ≈ 6 points, raised to the minimum of 8. At r = 100 there are 31 points.
        for (float r = 20f; r <= Within; r += 20f)
        {
            int steps = Mathf.Max(8, (int)(2f * Mathf.PI * r / 20f));
            for (int s = 0; s < steps; s++)
            {
                float a = s * 2f * Mathf.PI / steps;
                Vector3 at = new Vector3(from.x + Mathf.Sin(a) * r, 0f, from.z + Mathf.Cos(a) * r);
                // Only Meadows ground at least 1 m above water level is considered.
                if (WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) != Heightmap.Biome.Meadows) continue;
                if (WorldGenerator.instance.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel + 1f) continue;
                CampSiteFacts land = OfLand(at);
                bool forest = !float.IsPositiveInfinity(land.Distance(CampDanger.Forest));
                bool water = !float.IsPositiveInfinity(land.Distance(CampDanger.Water));
                // Forest must be at least 20 m off with no water near; water must be at least 15 m
                // off with no forest.
                if (kind == "forest" && forest && !water && land.Distance(CampDanger.Forest) >= 20f) return at;
                if (kind == "water" && water && !forest && land.Distance(CampDanger.Water) >= 15f) return at;
                if (kind == "meadow" && !forest && !water) return at;
            }
        }
        return null;
    }

    /// <summary>What the site survey finds of the land around a point, by the same readings.</summary>
    private static CampSiteFacts OfLand(Vector3 at)
    {
        CampSiteFacts facts = new CampSiteFacts();
        // Uses CampWarning's own sample offsets, so the prediction reads the same points the
        // survey does.
        foreach (float[] spot in CampWarning.Samples())
        {
            if (WorldGenerator.instance.GetBiome(at.x + spot[0], at.z + spot[1], 0.02f, false) == Heightmap.Biome.BlackForest) facts.Note(CampDanger.Forest, spot[0], spot[1]);
            if (WorldGenerator.instance.GetHeight(at.x + spot[0], at.z + spot[1]) < ZoneSystem.instance.m_waterLevel) facts.Note(CampDanger.Water, spot[0], spot[1]);
        }
        return facts;
    }

    /// <summary>
    /// Tries radii from min to max in 5 m steps, 16 directions 22.5° apart, starting toward +z. It
    /// returns the first point at least 1 m above water.
    /// </summary>
    private static Vector3? Ring(Vector3 from, float min, float max)
    {
        for (float r = min; r <= max; r += 5f)
            for (int s = 0; s < 16; s++)
            {
                float a = s * Mathf.PI / 8f;
                Vector3 at = new Vector3(from.x + Mathf.Sin(a) * r, 0f, from.z + Mathf.Cos(a) * r);
                if (WorldGenerator.instance.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel + 1f) continue;
                return at;
            }
        return null;
    }

    private static void Check(string what, bool ok)
    {
        if (ok) s_pass++; else s_fail++;
        Log.Event("vc_campwarntest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }
}
