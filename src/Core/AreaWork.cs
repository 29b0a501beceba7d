/*
 * Decides, from plain flags and counts, how a hut's job uses the areas drawn for it and which
 * trees or plants it may take. AreasOnly.For matches the given area ids against the areas loaded
 * here, counts the worked and the waiting ones, and fills the caller's shape list. It then hands
 * those counts to Mode, whose AreaWork result in turn drives WoodPick.Takes and WoodPick.Status.
 * GardenPick asks Foraging.IsHis first and applies its area rules only after that. Nothing here
 * keeps state between calls; apart from return values, the only output is the `worked` list, which
 * For clears on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Whether a job on a hut's work area keeps to the areas drawn for it.
    public static class AreasOnly
    {
        // Is this job done only on its areas? A saved setting wins; without one only the
        // lumberjack starts on his areas.
        // `saved` is the stored setting, or null when there is none.
        public static bool Works(string jobId, bool? saved)
        {
            // A null saved value means the setting was never stored, so the job's default applies;
            // an explicit false overrides even the lumberjack's default.
            if (!saved.HasValue)
            {
                return jobId == "lumberjack";
            }
            return saved.Value;
        }

        // What the job does at all. `given` counts the areas the hut has for this job;
        // `only` is the setting; `loaded` those loaded here and worked; `waiting` those
        // loaded here but waiting. No areas -> round the whole work area; otherwise the
        // areas and then the round when not `only`, the areas alone when any is worked,
        // and else waiting.
        public static AreaWork Mode(bool only, int given, int loaded, int waiting)
        {
            // Checked first, so with no areas given `only` is ignored: Mode(true, 0, 0, 0) still
            // gives Round.
            if (given <= 0)
            {
                return AreaWork.Round;
            }
            if (!only)
            {
                return AreaWork.AreasThenRound;
            }
            if (loaded > 0)
            {
                return AreaWork.AreasOnly;
            }
            // Example: `only` with 2 given, 0 worked and 1 waiting gives WaitNoCorner; with 0
            // waiting it gives WaitNotLoaded, which also covers areas that are not loaded here at
            // all.
            return waiting > 0 ? AreaWork.WaitNoCorner : AreaWork.WaitNotLoaded;
        }

        // Whether the hut-wide area ring is drawn for a selected hut: when the job has no
        // areas or does not keep to them.
        public static bool RingShows(int given, bool only)
        {
            return given <= 0 || !only;
        }

        // The work mode of a hut's job, from the area ids it was given and the areas loaded
        // here. The shapes of the areas it works are gathered into `worked`.
        public static AreaWork For(string hutId, AreaUse use, bool only, IEnumerable<string> given,
            IEnumerable<AreaInfo> loadedHere, List<Footprint> worked)
        {
            // The list belongs to the caller and is refilled here, so shapes from an earlier call
            // never linger.
            worked.Clear();
            // Null entries and areas without a shape are dropped first, so the lookups below may
            // read Id, HutId and Shape without further checks.
            List<AreaInfo> loaded = (loadedHere ?? Enumerable.Empty<AreaInfo>())
                .Where(a => (a != null ? a.Shape : null) != null).ToList();
            int count = 0;
            int working = 0;
            int waiting = 0;
            foreach (string id in given ?? Enumerable.Empty<string>())
            {
                // Every given id counts, even one not loaded here or owned by another hut or use;
                // this keeps `given` above zero, so Mode does not fall back to Round just because
                // the areas are out of reach.
                count++;
                // Only the first loaded area with this id is considered; a duplicate id in `given`
                // is counted, and possibly worked, twice.
                AreaInfo area = loaded.FirstOrDefault(a => a.Id == id);
                // An area with this id but owned by another hut or set for another use counts
                // toward `given` but is neither worked nor waiting.
                if (area != null && area.HutId == hutId && area.Use == use)
                {
                    if (area.Waiting)
                    {
                        waiting++;
                    }
                    else
                    {
                        working++;
                        worked.Add(area.Shape);
                    }
                }
            }
            return Mode(only, count, working, waiting);
        }
    }

    // Which plants a gardener takes.
    public static class GardenPick
    {
        // Only what foraging counts as his, never on kept ground, on a garden only when it
        // is his own, and otherwise within reach or in his own garden.
        public static bool Picks(bool growsBack, bool ticked, bool ripe, bool planted, bool onField,
            bool inReach, bool inOwnGarden, AreaUse ground)
        {
            // Foraging's own rules decide first; the area checks below can only narrow that
            // answer.
            if (!Foraging.IsHis(growsBack, ticked, ripe, planted, onField))
            {
                return false;
            }
            if (ground == AreaUse.Kept)
            {
                return false;
            }
            if (ground == AreaUse.Garden && !inOwnGarden)
            {
                return false;
            }
            // On unmarked ground or on an area of another use, reach decides; being in his own
            // garden also admits plants out of reach.
            return inReach || inOwnGarden;
        }
    }

    // Which trees a lumberjack takes.
    public static class WoodPick
    {
        // The keep-off distance inside the job's own wood, and the most a setting may ask there.
        public const float KeepOffInWood = 1.5F;

        // Whether the job may cut this one: leftovers lying on the ground always, anything
        // in its own wood always, otherwise only on ground of no area, within reach, and
        // while the job goes round its work area.
        public static bool Takes(bool isTree, bool leftover, bool inReach, bool inOwnWood, AreaUse ground, AreaWork mode)
        {
            // Leftovers need no reach or area check, even on kept ground or while the job waits.
            if (!isTree && leftover)
            {
                return true;
            }
            if (inOwnWood)
            {
                return true;
            }
            // In AreasOnly and in both wait modes only the job's own wood counts, so nothing
            // outside it is taken.
            return ground == AreaUse.None && inReach
                && (mode == AreaWork.Round || mode == AreaWork.AreasThenRound);
        }

        // The keep-off distance that applies somewhere: inside the own wood the setting is
        // capped at KeepOffInWood, and a setting of 0 or less gives KeepOffInWood there;
        // elsewhere the setting stands.
        public static float KeepOff(bool inOwnWood, float setting)
        {
            // Example: inside the wood a setting of 3 gives 1.5, 1 gives 1 and 0 gives 1.5;
            // outside it a setting of 0 stays 0.
            return inOwnWood ? (setting > 0 ? Math.Min(setting, KeepOffInWood) : KeepOffInWood) : setting;
        }

        // The way two trees are ranked: leftovers first, then the wood's own, then the rest.
        public static int Rank(bool leftover, bool inOwnWood)
        {
            // Lower ranks are taken first; a leftover inside the own wood still ranks 0.
            return leftover ? 0 : inOwnWood ? 1 : 2;
        }

        // The status key shown while the job finds nothing to cut. `mode` is the job's work
        // mode, `why` the reason no tree is left, `growing` whether trees are still growing
        // in the wood.
        public static string Status(AreaWork mode, TreesLeft why, bool growing = false)
        {
            // The wait modes report themselves before any tree reason, since no area is being
            // worked.
            if (mode == AreaWork.WaitNotLoaded)
            {
                return "$vc_status_area_not_loaded";
            }
            if (mode == AreaWork.WaitNoCorner)
            {
                return "$vc_status_area_no_corner";
            }
            // Growing trees are reported only when no tree is left at all and the job works areas;
            // in Round mode growth is not mentioned.
            if ((mode == AreaWork.AreasOnly || mode == AreaWork.AreasThenRound)
                && why == TreesLeft.None && growing)
            {
                return "$vc_status_wood_growing";
            }
            if (mode == AreaWork.AreasOnly && why == TreesLeft.None)
            {
                return "$vc_status_no_trees_in_wood";
            }
            // Every other case, Round included, falls through to the general reasons.
            return TreesLeftRules.Status(why);
        }
    }
}
