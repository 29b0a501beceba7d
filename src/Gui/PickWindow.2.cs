using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Tells the foresters which kinds to forage: one row per kind a forester
    /// hunts here, with the biomes it grows in and whether it is food. Any
    /// number may be ticked; only a member who may manage the building can
    /// change the ticks.
    /// </summary>
    internal sealed class PickWindow : TickListWindow
    {
        protected override string Title => "$vc_pick_title";
        protected override float Width => 520f;
        protected override string HintToken => "$vc_pick_hint";
        protected override float HintHeight => 56f;
        protected override float LineHeight => 30f;

        protected override List<TickRow> Rows()
        {
            // Rows stay visible to everyone; only whether the ticks can be changed depends on
            // rights.
            bool mayManage = ColonyPermissions.LocalMayManage(Building);
            return ForageList.For(Building)
                .Select(line =>
                {
                    // A kind with no biome bits set is described by the shared "spots" phrase
                    // instead of an empty biome list.
                    string sights = line.Kind.Biomes != 0
                        ? BiomeText.Names(line.Kind.Biomes)
                        : L("$vc_pick_spots");
                    string food = line.Kind.IsFood ? ", " + L("$vc_pick_food") : "";
                    return new TickRow
                    {
                        Key = line.Kind.Item,
                        Ticked = line.Ticked,
                        Enabled = mayManage,
                        Text = L(line.Kind.Name) + " <color=#bbbbbb>— " + sights + food + "</color>",
                    };
                })
                .ToList();
        }

        protected override void SetTicked(string item, bool on)
        {
            // The change goes as a request through the worker module; the row's tick follows the
            // building's state when the rows are next built.
            WorkerModule workers = Building != null ? Building.GetComponent<WorkerModule>() : null;
            if (workers != null) workers.RequestSetPickTicked(item, on);
        }
    }
}
