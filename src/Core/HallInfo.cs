/*
 * Two immutable carriers that pair a colony id with a ground position: HallInfo for a hall, and
 * CitizenInfo for a settler with a workplace and a calling. Every value is set once in the
 * constructor and exposed through get-only properties.
 */
namespace VikingColonies.Core
{
    // Minimal adapters that tie Core data to the thin Valheim layer.
    public sealed class HallInfo
    {
        public HallInfo(string colonyId, GroundPoint pos)
        {
            this.ColonyId = colonyId;
            this.Pos = pos;
        }

        public string ColonyId { get; }
        public GroundPoint Pos { get; }
    }

    public sealed class CitizenInfo
    {
        public CitizenInfo(string id, string colonyId, string workplace, GroundPoint pos, string calling = "")
        {
            this.Id = id;
            this.ColonyId = colonyId;
            this.Workplace = workplace;
            this.Pos = pos;
            // The settler's calling; "" when none.
            this.Calling = calling ?? "";
        }

        public string Calling { get; }
        public string Id { get; }
        public string ColonyId { get; }
        public string Workplace { get; }
        public GroundPoint Pos { get; }
    }
}
