/*
 * Chooses, for each armour slot, the single strongest piece among the options a guard is offered.
 * Pieces walks the options once, keeps the current leader of each slot, and replaces it only when
 * GearOrder.Before ranks the newcomer first. Best reduces that result to prefab names, so the
 * arrival order of the options does not change which prefab a slot gets.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One piece of armour a guard could wear.</summary>
    /// <remarks>The prefab, its slot, its armour value and the item's quality.</remarks>
    public struct ArmourOption
    {
        public ArmourOption(string prefab, string slot, float armour, int quality = 1)
        {
            // Null names become empty strings here, so Pieces can test their length and skip them
            // instead of failing; quality is floored at 1.
            Prefab = prefab ?? "";
            Slot = slot ?? "";
            Armour = armour;
            Quality = System.Math.Max(1, quality);
        }

        public string Prefab { get; }
        public string Slot { get; }
        public float Armour { get; }
        public int Quality { get; }
    }

    /// <summary>Picks what a guard wears: the best of every slot he is offered.</summary>
    /// <remarks>Best is the armour value; tie, the lowest name code; tie, the quality -
    /// so the same boxes always dress a guard the same way. Options without a slot or
    /// a prefab are skipped; a slot with nothing offered stays empty.</remarks>
    public static class ArmourChoice
    {
        /// <summary>The chosen prefab of each slot.</summary>
        public static Dictionary<string, string> Best(IReadOnlyList<ArmourOption> options)
        {
            return Pieces(options).ToDictionary(kv => kv.Key, kv => kv.Value.Prefab);
        }

        /// <summary>The chosen piece of each slot, the quality too.</summary>
        public static Dictionary<string, ArmourOption> Pieces(IReadOnlyList<ArmourOption> options)
        {
            var best = new Dictionary<string, ArmourOption>();
            foreach (ArmourOption o in options ?? System.Array.Empty<ArmourOption>())
            {
                if (o.Slot.Length == 0 || o.Prefab.Length == 0) { continue; }
                // Example: two helmets of armour 10, 'HelmetB' then 'HelmetA', and the second wins
                // on its lower ordinal name; the same prefab at quality 2 beats quality 1. An
                // exact duplicate never replaces the first.
                if (!best.TryGetValue(o.Slot, out ArmourOption cur)
                    || GearOrder.Before(o.Armour, o.Prefab, o.Quality, cur.Armour, cur.Prefab, cur.Quality))
                {
                    best[o.Slot] = o;
                }
            }
            return best;
        }
    }
}
