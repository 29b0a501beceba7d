/*
 * Decides one settler's visible gear from his outfit and his armour. Borrowed and own armour are
 * merged by slot, with own armour winning. A jobless settler wears the whole outfit and carries
 * all the armour. Any other settler wears the armour over the outfit, leaving off outfit pieces
 * whose slot the armour fills. The exception is the helmet: an outfit helmet stays on and pushes
 * the armour helmet into what is carried. Under shoulder armour, the chest piece becomes a plain
 * tunic.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>What a settler ends up wearing: outfit pieces, armour, and what he carries instead of wearing.</summary>
    public sealed class Worn
    {
        public List<OutfitPiece> Outfit = new List<OutfitPiece>();
        public List<string> Armour = new List<string>();
        public List<string> Carried = new List<string>();
    }

    /// <summary>What is on a settler's body: the outfit, with the armour he has laid on top.</summary>
    public static class WhatsWorn
    {
        /// <summary>Decides what a settler wears.</summary>
        /// <param name="outfit">What the settle would put on, by slot.</param>
        /// <param name="borrowedArmour">Borrowed armour paths, by slot.</param>
        /// <param name="ownArmour">The settler's own armour paths, by slot; these win over borrowed ones.</param>
        /// <param name="jobless">A settler with no workplace wears the whole outfit and carries all his armour.</param>
        /// <returns>What the settle puts on.</returns>
        public static Worn Decide(IReadOnlyList<OutfitPiece> outfit, IReadOnlyDictionary<string, string> borrowedArmour, IReadOnlyDictionary<string, string> ownArmour, bool jobless)
        {
            var worn = new Worn();
            // A null outfit is empty, and null pieces are dropped.
            var outfitList = (outfit ?? new List<OutfitPiece>()).Where(p => p != null).ToList();
            var settled = new Dictionary<string, string>();
            if (borrowedArmour != null)
            {
                foreach (var pair in borrowedArmour)
                {
                    settled[pair.Key] = pair.Value;
                }
            }
            // Own armour is applied second, so it overwrites a borrowed piece in the same slot.
            // Example: borrowed {Chest a, Legs b} and own {Chest c} give Chest c and Legs b.
            if (ownArmour != null)
            {
                foreach (var pair in ownArmour)
                {
                    settled[pair.Key] = pair.Value;
                }
            }
            if (jobless)
            {
                worn.Outfit.AddRange(outfitList);
                worn.Carried.AddRange(settled.Values);
                return worn;
            }

            // A helmet in the outfit puts the armour helmet among what is carried.
            bool helmetChosen = outfitList.Any(p => p.Slot == "Helmet");
            // An armour helmet is carried, not worn, whenever the outfit already has a helmet.
            foreach (var pair in settled)
            {
                if (pair.Key == "Helmet" && helmetChosen)
                {
                    worn.Carried.Add(pair.Value);
                }
                else
                {
                    worn.Armour.Add(pair.Value);
                }
            }

            // Where armour fills a slot the outfit piece for it is left off, bar the helmet; with shoulder armour on, the chest piece is its plain tunic.
            bool shoulderChosen = settled.ContainsKey("Shoulder");
            foreach (var piece in outfitList)
            {
                // A chest piece is also dropped here when chest armour fills the slot, before the
                // tunic swap below is reached.
                if (settled.ContainsKey(piece.Slot) && piece.Slot != "Helmet")
                {
                    continue;
                }
                if (shoulderChosen && piece.Slot == "Chest")
                {
                    // The dye is kept on the plain tunic.
                    worn.Outfit.Add(new OutfitPiece { Slot = piece.Slot, Prefab = Outfits.PlainTunicOf(piece.Prefab), Dye = piece.Dye });
                    continue;
                }
                worn.Outfit.Add(piece);
            }
            return worn;
        }
    }
}
