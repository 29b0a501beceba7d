/*
 * The vc_standmeasure console command refuses to run off a test world, then either tallies prop
 * spots through ColonyPlaces or measures one hut. For a hut, it gathers the hut's fires once. It
 * builds shelter spots by walking IndoorRules.Room from the chest toward the door, and bed spots
 * from each planned bed's candidates. Each list goes to Tally, which keeps the spots with no
 * structure between them and the chest. Tally then counts those spots for each body, at each fire
 * gap, using Room for the body fit and StandPlace.ClearOfFires for the gaps. Results go to
 * Log.Event, and refusals go to BuildCommand.Print.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // Measures hut spots for the nearest hut of the given word. It counts how many of the hut's
    // shelter and bed spots fit each of three settler bodies: today's shelter body, today's sleep
    // body and the stand rule's body. It also counts how many spots are inside the walls, and how
    // many of those are clear of every fire with no gap, with a 0.8 m gap and with a 1.5 m gap.
    // "props" instead counts the nearest colony's prop spots before the rule and under it.
    // Results go to the log.
    internal sealed class StandMeasureCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_standmeasure"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds): vc_standmeasure <hut word> | props: the nearest such hut's shelter and bed spots under the three settler bodies (today's for shelter, today's for beds, the stand rule's), with no fire and with its fires at both gaps; props: the nearest colony's prop spots before the rule and under it."; }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// The hut must lie within 40 m of the player, and the refusal message quotes this same
        /// value.
        /// </summary>
        private const float Range = 40f;
        // Fireplaces within 15 m of a hut's chest count among its fires.
        private const float FireLook = 15f;
        private enum Body { Shelter, Sleep, Rule }
        /// <summary>
        /// The order of these two arrays fixes the order of Tally's output: each gap gives one
        /// shelter/sleep/rule triple, and the null gap comes first, meaning fires are ignored.
        /// </summary>
        private static readonly Body[] s_bodies = { Body.Shelter, Body.Sleep, Body.Rule };
        private static readonly float?[] s_gaps = { null, 0.8f, 1.5f };
        /// <summary>
        /// Scratch list shared between calls; FiresAround clears it before each fill.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();
        /// <summary>
        /// The layer mask for today's capsules, worked out on first use in Room; zero means it has
        /// not been worked out yet.
        /// </summary>
        private static int s_solidMask;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_standmeasure: test worlds only");
                return;
            }
            // "props" is tested before any hut lookup, so it is never read as a hut word.
            if (args.Length != 0 && args[0] == "props") { Props(player); return; }
            // With no arguments, site stays null and the same "no such hut" message is printed.
            ConstructionModule site = (args.Length == 0) ? null : BuildCommand.Named(player, args[0], Range);
            if (site == null || site.Building == null) { BuildCommand.Print("vc_standmeasure: no such hut within " + Range + " m"); return; }
            Vector3 chest = site.transform.position;
            // One fire list serves both the shelter tally and the bed tally, so both count the
            // same fires.
            List<FireRing> withFires = FiresAround(site, chest);
            string name = args[0] + " level " + site.Building.Level;
            Door door = HutDoors.DoorOf(site);
            // Without a door there is no second point for IndoorRules.Room, so shelter spots are
            // skipped, but beds are still measured below.
            if (door == null) { Log.Event("vc_standmeasure: " + name + " shelter: no door, no spots"); }
            else
            {
                List<Vector3> shelter = new List<Vector3>();
                GroundPoint pole = new GroundPoint(chest.x, chest.z);
                GroundPoint port = new GroundPoint(door.transform.position.x, door.transform.position.z);
                // Each ground point the walk gives is set at the chest's height, so every shelter
                // spot is tested at chest level; the callback returns true for every point.
                IndoorRules.Room(pole, port, p => { shelter.Add(new Vector3(p.X, chest.y, p.Z)); return true; });
                Log.Event("vc_standmeasure: " + name + " shelter: " + Tally(shelter, chest, withFires, Body.Shelter) +
                          ", " + withFires.Count + " fires");
            }
            // Only huts with a ResidenceModule have their beds measured.
            if (site.GetComponent<ResidenceModule>() == null) return;
            // The ?. makes a prefab that PiecePlacer.Prefab cannot give count as no bed, not as an
            // error.
            List<PlannedPiece> beds = site.Plan.Where(b => b.IsValid &&
                PiecePlacer.Prefab(b.Prefab)?.GetComponent<Bed>() != null).ToList();
            // All beds' candidates are flattened into one pool, so a bed with three candidates
            // adds three spots to the tally.
            List<Vector3> spots = beds.SelectMany(b => BedSpot.Candidates(
                b.Position, b.Rotation, CoreVectors.V(chest)).Select(CoreVectors.U)).ToList();
            // The beds with no spot inside the walls that the stand rule's body fits.
            int gained = beds.Count(b => !BedSpot.Candidates(b.Position, b.Rotation, CoreVectors.V(chest))
                .Select(CoreVectors.U).Any(s => Inside(s, chest) && Room(s, Body.Rule)));
            // Beds are tallied with the sleep body as today's body, while shelter spots use the
            // shelter body.
            Log.Event("vc_standmeasure: " + name + " beds: " + beds.Count + " beds, " + gained +
                      " with no spot under the rule's body; " + Tally(spots, chest, withFires, Body.Sleep) +
                      ", " + withFires.Count + " fires");
        }

        // Prop spots for the nearest colony. Turns on ColonyPlaces's tally and forgets its
        // memorised places so they are worked out anew. Afterwards it turns the tally off and
        // forgets those places again.
        private static void Props(Player player)
        {
            // Only Town Halls count. The nearest is picked by straight-line distance with no range
            // limit, so a colony anywhere in the loaded world can be chosen.
            ColonyBuilding base_ = ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == BuildingTypes.TownHall.Id)
                .OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position))
                .FirstOrDefault();
            if (base_ == null) { BuildCommand.Print("vc_standmeasure: no colony near"); return; }
            // Each tally entry holds three counts: [0] spots before the rule, [1] spots under it
            // and [2] dropped, as the log lines read them.
            ColonyPlaces.MeasureTally = new Dictionary<string, int[]>();
            try
            {
                ColonyPlaces.Forget();
                IReadOnlyList<PropPlace> props = ColonyPlaces.Props(base_.ColonyId);
                int total = 0, gained = 0, dropped = 0;
                // Sorting by key keeps the log order the same from run to run.
                foreach (KeyValuePair<string, int[]> kv in ColonyPlaces.MeasureTally.OrderBy(k => k.Key))
                {
                    total += kv.Value[0]; gained += kv.Value[1]; dropped += kv.Value[2];
                    Log.Event("vc_standmeasure: props " + kv.Key + ": " + kv.Value[0] + " spots before the rule, " +
                              kv.Value[1] + " under it, " + kv.Value[2] + " dropped");
                }
                // props.Count counts the places returned, while the three totals are sums of the
                // spot counts over every tally entry.
                Log.Event("vc_standmeasure: props in all: " + props.Count + " props, " + total +
                          " spots before the rule, " + gained + " under it, " + dropped + " dropped");
            }
            finally { ColonyPlaces.MeasureTally = null; ColonyPlaces.Forget(); }
        }

        // The fires around this hut: its colony's stand fires, plus every fireplace within
        // FireLook of the chest with the reach ColonyPlaces gives it.
        private static List<FireRing> FiresAround(ConstructionModule site, Vector3 chest)
        {
            // Copying into a new list means the fireplaces added below do not change the list
            // StandWorld returned.
            List<FireRing> rings = new List<FireRing>(StandWorld.Fires(site.Building.ColonyId));
            s_near.Clear();
            Piece.GetAllPiecesInRadius(chest, FireLook, s_near);
            foreach (Piece p in s_near)
                if (p != null && p.GetComponent<Fireplace>() != null)
                    rings.Add(new FireRing(p.transform.position.x, p.transform.position.z, ColonyPlaces.Reach(p)));
            return rings;
        }

        private static string Tally(List<Vector3> spots, Vector3 chest, List<FireRing> fires, Body today)
        {
            // Every count below is taken over the inside spots only; spots.Count is reported just
            // for comparison.
            List<Vector3> inside = spots.Where(s => Inside(s, chest)).ToList();
            List<string> clear = new List<string>();
            foreach (float? gap in s_gaps)
            {
                // Each gap gives three counts, one per body. A spot counts when that body fits and
                // either the gap is null or the spot is clear of every fire by that gap. For
                // example, "gap 0.8 11/9/8" means 11, 9 and 8 spots for the shelter, sleep and
                // rule bodies.
                IEnumerable<int> under = s_bodies.Select(b => inside.Count(s => Room(s, b)
                    && (gap == null || StandPlace.ClearOfFires(s.x, s.z, fires, gap.Value))));
                clear.Add((gap == null ? "no fire" : "gap " + gap.Value.ToString("0.0")) + " " + string.Join("/", under));
            }
            // The spots today's body fits and the rule's body doesn't: what the rule costs.
            int gained = inside.Count(s => Room(s, today) && !Room(s, Body.Rule));
            return spots.Count + " spots, " + inside.Count + " inside the walls; shelter/sleep/rule body: "
                + string.Join("; ", clear) + "; lost to the rule's body " + gained;
        }

        // Inside the hut itself: no structure between the chest and the spot.
        private static bool Inside(Vector3 spot, Vector3 chest)
        {
            // The true argument is passed straight to Walls.StructureBetween.
            return !Walls.StructureBetween(chest, spot, true);
        }

        // Whether a settler's body of this kind fits at this spot. The rule's body uses the stand
        // rule's own room check. Today's bodies use a capsule that must be clear of pieces and
        // solids.
        private static bool Room(Vector3 spot, Body body)
        {
            // The rule's body returns here, before the layer mask is needed.
            if (body == Body.Rule) return StandWorld.NoWays.Room(CoreVectors.V(spot), StandBody.Standing);
            if (s_solidMask == 0)
                s_solidMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
            if (body == Body.Shelter)
            {
                // The shelter capsule's lower centre sits 0.65 m up, so with a 0.35 m radius it
                // spans 0.3 m to 1.95 m above the spot.
                Vector3 feet = spot + Vector3.up * 0.65f;
                return !Physics.CheckCapsule(feet, feet + Vector3.up * 0.95f, 0.35f, s_solidMask, QueryTriggerInteraction.Ignore);
            }
            // The sleep capsule spans 0.2 m to 1.7 m (centres at 0.5 and 1.4, radius 0.3), lower
            // and narrower than the shelter one. Triggers are ignored, so only solid colliders
            // block it.
            return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.4f, 0.3f, s_solidMask,
                QueryTriggerInteraction.Ignore);
        }
    }
}
