/*
 * Pairs a set-out decision with the index of the chosen camp in the list it was planned from, or
 * -1 when none was chosen.
 */
namespace VikingColonies.Core
{
    /// <summary>When a body sets out, and for which camp (an index, or -1 for none).</summary>
    public struct SetOutPlan
    {
        public SetOutPlan(SetOutWhen when, int camp)
        {
            When = when;
            Camp = camp;
        }

        public SetOutWhen When { get; }
        public int Camp { get; }
    }
}
