/*
 * Plain data for how settlers are dressed: a single piece worn in a slot with its dye, and the
 * full look kept for each job.
 */
namespace VikingColonies.Core
{
    /// <summary>The colours: Blue, Green, Red, Yellow.</summary>
    public enum Dye { None, Default, Rags, Rust, Ochre, Leather, Woad, Undyed }

    /// <summary>One clothing piece a settler is wearing: what it is and in which colour.</summary>
    public sealed class OutfitPiece
    {
        public string Slot = "";
        public string Prefab = "";
        public Dye Dye;
    }

    /// <summary>A settler's look by job: a hat, its shape and colour, a tunic, a guard's cape, and legs.</summary>
    public sealed class TradeLook
    {
        public string Job = "";
        public string Hat = "";
        public Dye Dye;
        /// <summary>Which hat's shape he wears.</summary>
        public HatShape Shape;
        public string Tunic = "";
        public string TunicWithCape = "";   // a guard's own tunic, cape attached
        public bool GuardCape;
        public string Legs = "";
    }
}
