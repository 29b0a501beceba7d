/*
 * A read-only record of what the colony has to pass the time with and the conditions around it;
 * Has answers for props only.
 */
namespace VikingColonies.Core
{
    // The colony's idle hour: which props are there to pass the time with, and the conditions
    // around them.
    public struct PastimeChoices
    {
        /// <summary>
        /// All twelve flags are set here and never change afterwards.
        /// </summary>
        public PastimeChoices(bool target, bool dummy, bool table, bool pole, bool fire, bool trophy, bool mapTable, bool tame, bool partner, bool wet, bool roofedProps, bool evening)
        { Target = target; Dummy = dummy; Table = table; Pole = pole; Fire = fire; Trophy = trophy; MapTable = mapTable; Tame = tame; Partner = partner; Wet = wet; RoofedProps = roofedProps; Evening = evening; }

        public bool Target { get; }
        public bool Dummy { get; }
        public bool Table { get; }
        public bool Pole { get; }
        public bool Fire { get; }
        public bool Trophy { get; }
        public bool MapTable { get; }
        public bool Tame { get; }
        public bool Partner { get; }
        public bool Wet { get; }
        public bool RoofedProps { get; }
        public bool Evening { get; }

        /// <summary>
        /// Eight props map to their own flags. Partner, Wet, RoofedProps and Evening are not
        /// consulted here.
        /// </summary>
        public bool Has(Prop prop)
        {
            switch (prop)
            {
                case Prop.Target: return Target;
                case Prop.Dummy: return Dummy;
                case Prop.Table: return Table;
                case Prop.Pole: return Pole;
                case Prop.Fire: return Fire;
                case Prop.Trophy: return Trophy;
                case Prop.MapTable: return MapTable;
                case Prop.Tame: return Tame;
            }
            // Any Prop value not listed above counts as present, so a new Prop member without its
            // own case is always available.
            return true;
        }
    }
}
