/*
 * Fills a TickListWindow with the plants the window's building can forage, and sends tick changes
 * back as requests. Rows reads each plant's current tick from ForageList. SetTicked passes a
 * change to the building's WorkerModule and does not touch the row itself.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    // A small window for the gatherer's pick list: one tick box per plant it can gather.
    internal sealed class PickWindow : TickListWindow
    {
        protected override string Title { get { return "$vc_pick_title"; } }
        protected override float Width { get { return 520f; } }
        protected override string HintToken { get { return "$vc_pick_hint"; } }
        protected override float HintHeight { get { return 56f; } }
        protected override string HeadingToken { get { return "$vc_tick_plants"; } }
        protected override string ColumnToken { get { return "$vc_col_plant"; } }

        protected override List<TickRow> Rows()
        {
            // Asked once per Rows call. When the local player may not manage the building, every
            // box is still listed but disabled.
            bool mayManage = ColonyPermissions.LocalMayManage(Building);
            return ForageList.For(Building).Select(delegate (ForageLine line)
            {
                // A plant with no biome flags gets the generic "spots" wording instead of a list
                // of biomes, and food plants add a food note after it.
                string spots = line.Kind.Biomes == 0 ? L("$vc_pick_spots") : BiomeText.Names(line.Kind.Biomes);
                if (line.Kind.IsFood)
                {
                    spots = Words.Format("$vc_pick_line", spots, L("$vc_pick_food"));
                }
                return new TickRow
                {
                    Key = line.Kind.Item,
                    Ticked = line.Ticked,
                    Enabled = mayManage,
                    Text = L(line.Kind.Name) + " <color=#bbbbbb> ·  " + spots + "</color>",
                };
            }).ToList();
        }

        protected override void SetTicked(string item, bool on)
        {
            // A building without a WorkerModule ignores the tick without any message.
            WorkerModule crew = Building != null ? Building.GetComponent<WorkerModule>() : null;
            if (crew != null)
            {
                crew.RequestSetPickTicked(item, on);
            }
        }
    }
}
