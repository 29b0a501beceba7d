/*
 * Chooses which status sign a hut shows and how that sign is drawn. The caller fills a
 * HutSignFacts. For scores worker statuses, site needs and a missing worker, and keeps the highest
 * kind through Worse. The remaining statics place and size signs: RoofSpots gives cells to probe,
 * SignHeight sets the height from roof hits, Scale and Alpha shrink and fade by distance, Nearest
 * picks which signs stand, and Hidden hides them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What is known about a hut for choosing its status sign, decided apart from the game so
    /// the rules can be tested without a session.
    /// </summary>
    public sealed class HutSignFacts
    {
        public bool JobHut;
        /// <summary>The idle statuses the hut's workers are speaking.</summary>
        public List<string> WorkerStatuses = new List<string>();
        public bool Finished;
        /// <summary>
        /// A site sign needs this flag and a non-empty SiteNeeds.
        /// </summary>
        public bool SiteNeedsHeld;
        /// <summary>
        /// A Mark for a missing worker needs JobHut, Finished, this flag and ColonyHasFreeSettler
        /// all true.
        /// </summary>
        public bool NoWorkerHeld;
        public bool ColonyHasFreeSettler;

        /// <summary>Whether the hut's work is for other huts; its workers' "needs" statuses then
        /// put up no sign.</summary>
        public bool BuildsForOthers;

        public string SiteNeeds = "";
    }

    /// <summary>One hut status sign: its kind, the prefab it shows, and the item it names.</summary>
    public struct HutSign
    {
        public HutSignKind Kind;
        public string Prefab;
        public string ItemName;

        /// <summary>
        /// None uses empty strings, not null, for its prefab and item.
        /// </summary>
        public static readonly HutSign None = new HutSign { Kind = HutSignKind.None, Prefab = "", ItemName = "" };
    }

    /// <summary>
    /// The rules for hut status signs: which sign a hut shows, where it stands, and how it
    /// shrinks and fades with distance. Decided apart from the game so the table is pinned in a test.
    /// </summary>
    public static class HutSigns
    {
        /// <summary>Every distance up to this shows the sign at full size.</summary>
        public const float FullSizeWithin = 20f;
        /// <summary>The distance at which the sign reaches its smallest size.</summary>
        public const float SmallestAt = 50f;
        /// <summary>That size as a scale: two thirds of one.</summary>
        public const float SmallestScale = 2f / 3f;
        /// <summary>Gone from here.</summary>
        public const float GoneAt = 60f;
        /// <summary>The most signs shown at once.</summary>
        public const int MostAtOnce = 6;

        /// <summary>The prefab a chest-full sign shows.</summary>
        public const string ChestPiece = "piece_chest_wood";
        /// <summary>How far above the highest roof hit a sign stands.</summary>
        public const float AboveTop = 1f;
        /// <summary>How far above its foot a sign stands where nothing overhead was hit.</summary>
        public const float NoRoof = 4f;

        /// <summary>The worst sign among the hut's worker statuses, its site's needs and a job hut
        /// left without a worker.</summary>
        public static HutSign For(HutSignFacts hut)
        {
            if (hut == null) return HutSign.None;
            HutSign sign = HutSign.None;
            // A null status list counts as empty and a null status as "".
            foreach (string status in hut.WorkerStatuses ?? new List<string>())
            {
                // The prefix ends in a space, so "$vc_status_needs_cultivator_farm" passes this
                // filter and still shows its tool sign.
                if (hut.BuildsForOthers && (status ?? "").StartsWith("$vc_status_needs ", StringComparison.Ordinal)) continue;
                sign = Worse(sign, FromStatus(status ?? ""));
            }
            if (hut.SiteNeedsHeld && !string.IsNullOrEmpty(hut.SiteNeeds))
            {
                // Example: needs "$item_wood 10, $item_stone 5" shows a SiteItem sign for
                // "$item_wood". Needs that name no item show a Mark.
                string piece = FirstItem(hut.SiteNeeds);
                sign = Worse(sign, piece.Length > 0
                    ? new HutSign { Kind = HutSignKind.SiteItem, Prefab = "", ItemName = piece }
                    : new HutSign { Kind = HutSignKind.Mark, Prefab = "", ItemName = "" });
            }
            if (hut.JobHut && hut.Finished && hut.NoWorkerHeld && hut.ColonyHasFreeSettler)
                sign = Worse(sign, new HutSign { Kind = HutSignKind.Mark, Prefab = "", ItemName = "" });
            return sign;
        }

        private static HutSign FromStatus(string status)
        {
            IdleReason reason = IdleReasons.Of(status);
            if (reason == IdleReason.NeedsTool)
            {
                string piece;
                // The tool lookup uses the trimmed status. A tool status not in the table still
                // gives a Tool sign, with an empty prefab.
                return new HutSign { Kind = HutSignKind.Tool, Prefab = s_toolIcons.TryGetValue(status.Trim(), out piece) ? piece : "", ItemName = "" };
            }
            if (reason != IdleReason.NeedsSomething) return HutSign.None;
            if (status.StartsWith("$vc_status_storage_full", StringComparison.Ordinal)
                || status.StartsWith("$vc_status_courier_holding", StringComparison.Ordinal))
                return new HutSign { Kind = HutSignKind.ChestFull, Prefab = ChestPiece, ItemName = "" };
            return new HutSign { Kind = HutSignKind.Mark, Prefab = "", ItemName = "" };
        }

        /// <summary>The sign of the higher kind; on a tie the first one stands.</summary>
        private static HutSign Worse(HutSign a, HutSign b)
        {
            // Kinds rank by their enum integer value, so reordering HutSignKind changes which sign
            // wins.
            return b.Kind <= a.Kind ? a : b;
        }

        /// <summary>
        /// One spot per whole-metre cell the pieces stand in, at height 0, in the order the cells
        /// are first met.
        /// </summary>
        public static List<Vec3> RoofSpots(IEnumerable<Vec3> pieces)
        {
            HashSet<long> cells = new HashSet<long>();
            List<Vec3> spots = new List<Vec3>();
            foreach (Vec3 p in pieces)
            {
                // Math.Round rounds halves to even, so 0.5 goes to 0 and 1.5 to 2. The key puts x
                // in the high 32 bits and z as unsigned low bits, so a negative z cannot spill
                // into x. Example: (1.4, y, -0.6) gives the spot (1, 0, -1).
                int x = (int)Math.Round(p.X), z = (int)Math.Round(p.Z);
                if (cells.Add(((long)x << 32) ^ (uint)z)) spots.Add(new Vec3(x, 0, z));
            }
            return spots;
        }

        public static string FirstItem(string needs)
        {
            if (string.IsNullOrEmpty(needs)) return "";
            // Parts are split on spaces and commas, and the first one starting with "$item_" is
            // returned.
            foreach (string part in needs.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (part.StartsWith("$item_", StringComparison.Ordinal)) return part;
            return "";
        }

        /// <summary>
        /// Where a sign stands: <see cref="AboveTop"/> over the highest roof hit (never below its
        /// foot), or <see cref="NoRoof"/> over its foot where nothing overhead was hit.
        /// </summary>
        public static float SignHeight(float footY, IReadOnlyList<float> roofHits)
        {
            // Example: foot 10 with hits 12 and 15 gives 16; a single hit at 8 gives 11, since the
            // foot is higher; no hits gives 14.
            if (roofHits == null || roofHits.Count == 0) return footY + NoRoof;
            return Math.Max(footY, roofHits.Max()) + AboveTop;
        }

        /// <summary>The sign's size at a distance.</summary>
        public static float Scale(float metres)
        {
            if (metres <= FullSizeWithin) return 1f;
            if (metres >= SmallestAt) return SmallestScale;
            // A straight line from 1 at 20 m to two thirds at 50 m over the 30 m between: 35 m
            // gives 1 - (1/3)(15/30), about 0.83.
            return 1f - (1f / 3f) * (metres - FullSizeWithin) / 30f;
        }

        /// <summary>Fully shown up to <see cref="SmallestAt"/>, then fading out by <see cref="GoneAt"/>.</summary>
        public static float Alpha(float metres)
        {
            if (metres <= SmallestAt) return 1f;
            if (metres >= GoneAt) return 0f;
            // A straight line over the last 10 m: 55 m gives 0.5.
            return (GoneAt - metres) / (GoneAt - SmallestAt);
        }

        /// <summary>Hidden while the screen is covered, or while placing unless words are open.</summary>
        public static bool Hidden(bool screenCovered, bool placing, bool words)
        {
            return screenCovered || (placing && !words);
        }

        /// <summary>
        /// Which hut signs stand, given each one's distance from the player: the nearest
        /// <see cref="MostAtOnce"/> closer than <see cref="GoneAt"/>, nearest first, with index as
        /// the tiebreak so the choice is deterministic.
        /// </summary>
        public static List<int> Nearest(IReadOnlyList<float> metres)
        {
            // Distances at or past GoneAt, and NaN, are left out. Example: [70, 5, 5, 30] gives
            // [1, 2, 3].
            return Enumerable.Range(0, metres.Count)
                .Where(i => metres[i] < GoneAt)
                .OrderBy(i => metres[i]).ThenBy(i => i)
                .Take(MostAtOnce).ToList();
        }

        // The prefab a tool sign shows, by the status that asks for the tool.
        private static readonly Dictionary<string, string> s_toolIcons = new Dictionary<string, string>
        {
            { "$vc_status_needs $vc_a_bow", "Bow" },
            { "$vc_status_needs $vc_a_weapon", "SwordBronze" },
            { "$vc_status_needs_cultivator_farm", "Cultivator" },
        };
    }
}
