/*
 * Answers a stand search's questions about the game world: ground and solid heights, the sea
 * level, room for a body, walls between two points and whether a way reaches. It also supplies the
 * fire rings, door positions and other bodies that a stand request carries. A StandWorld is built
 * around one citizen's AI, and optionally around one object whose colliders it ignores, and Pick
 * and TryPick pass it to StandPlace.Rank as its IStandWorld. Fires are cached per colony for half
 * a second and doors once per frame, so callers in that window share the same list. Walls casts
 * knee-height rays against structure pieces, and WalkingMapQuery reads each navmesh agent type's
 * query filter and keeps it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.AI
{
    /// <summary>
    /// The world a stand search is allowed to look at, answered from the game: the ground's height,
    /// its height to an eye's height, the sea, room for a body, walls in the way, whether a way
    /// reaches, the fires, the doors.
    /// </summary>
    internal sealed class StandWorld : IStandWorld
    {
        /// <summary>
        /// The AI may be null, as in NoWays; then every way counts as reaching and no reason is
        /// ever logged. When given, the object's own colliders and those of its children never
        /// block in Room.
        /// </summary>
        internal StandWorld(CitizenAI ai, GameObject without = null)
        {
            _ai = ai;
            _without = without;
        }

        private readonly CitizenAI _ai;
        private readonly GameObject _without;

        /// <summary>
        /// Returns a new world with the same AI that ignores the target, and leaves this one
        /// unchanged.
        /// </summary>
        internal StandWorld Without(GameObject target) { return new StandWorld(_ai, target); }

        /// <summary>
        /// Gives false with a height of 0 when there is no zone system or the column's zone isn't
        /// loaded, so only loaded ground yields a height.
        /// </summary>
        public bool Terrain(float x, float z, out float height)
        {
            height = 0f;
            if (ZoneSystem.instance == null) return false;
            Vector3 ask = new Vector3(x, 0f, z);
            if (!ZoneSystem.instance.IsZoneLoaded(ask)) return false;
            height = ZoneSystem.instance.GetGroundHeight(ask);
            return true;
        }

        /// <summary>
        /// With no zone system this returns false and leaves the height at the spot's own Y;
        /// lookFrom goes straight to the game's solid-height query.
        /// </summary>
        public bool Solid(Vec3 at, int lookFrom, out float height)
        {
            height = at.Y;
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(at.U(), out height, lookFrom);
        }

        public float WaterLevel
        {
            // Gives float.MinValue when there is no zone system, so every height counts as above
            // the sea; for example, TryPick's old.y >= WaterLevel then always holds.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue; }
        }

        // The kinds a citizen's body meets: pieces, the static world, small objects, vehicles.
        private static int s_roomMask;
        public bool Room(Vec3 at, StandBody body)
        {
            // The mask is built on the first call, and zero stands for not built yet.
            if (s_roomMask == 0)
                s_roomMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default",
                    "static_solid", "Default_small", "vehicle");
            Vector3 p = at.U();
            bool amongFurniture = body == StandBody.AmongFurniture;
            // The body capsule runs from 0.5 to 1.6 m with a 0.4 m radius, so its shape spans 0.1
            // to 2.0 m above the spot. Among furniture it starts at 0.65 with a 0.35 radius, which
            // puts its bottom at 0.3 m, so low pieces under about 0.3 m don't block there.
            Vector3 from = p + Vector3.up * (amongFurniture ? FurnitureFrom : BodyFrom);
            Vector3 to = p + Vector3.up * BodyTo;
            float radius = amongFurniture ? FurnitureRadius : BodyRadius;
            // With nothing to ignore, one CheckCapsule gives the answer. Otherwise the overlaps
            // are listed, and any collider outside the ignored object's hierarchy blocks.
            if (_without == null)
                return !Physics.CheckCapsule(from, to, radius, s_roomMask, QueryTriggerInteraction.Ignore);

            // The shared static buffer holds 32 colliders, so at most 32 overlaps are looked at
            // per call.
            int hits = Physics.OverlapCapsuleNonAlloc(from, to, radius, OverlapBuffer, s_roomMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
                if (OverlapBuffer[i] != null && !OverlapBuffer[i].transform.IsChildOf(_without.transform))
                    return false;
            return true;
        }

        private static readonly Collider[] OverlapBuffer = new Collider[32];

        private const float BodyFrom = 0.5f;
        private const float BodyTo = 1.6f;
        private const float BodyRadius = 0.4f;
        private const float FurnitureFrom = 0.65f;
        private const float FurnitureRadius = 0.35f;

        // How long a citizen waits before telling again why it found no spot.
        private const float WhyNoneSeconds = 10f;

        /// <summary>The spot the search picks, else <paramref name="here"/>.</summary>
        internal Vector3 Pick(StandAsk ask, Vector3 old, Vector3 here)
        {
            // Falls back to here only when TryPick gives null.
            return TryPick(ask, old).GetValueOrDefault(here);
        }

        /// <summary>
        /// The spot the search finds, else its open spot, else the old place when it is clear of
        /// the fires and above the sea - null when none of those.
        /// </summary>
        internal Vector3? TryPick(StandAsk ask, Vector3 old)
        {
            // Tries three things in order: the ranked spot, then the search's open spot, then the
            // old place. The reason for failing is logged only once both found results are
            // missing.
            StandResult found = StandPlace.Rank(ask, this);
            if (found.Found) return found.Spot.U();
            if (found.Open) return found.OpenSpot.U();
            TellWhyNone(found);
            // The old place is kept only when it is clear of every fire ring by the fire gap and
            // not below the water. For example, old.y 29 against a water level of 30 gives null
            // even when it is clear of fires.
            if (StandPlace.ClearOfFires(old.x, old.z, ask.Fires, ask.FireGap) && old.y >= WaterLevel)
                return old;
            return null;
        }

        private void TellWhyNone(StandResult found)
        {
            // The reason is logged at most once every 10 s per AI, timed by StandWhyAt stored on
            // the AI itself; an AI-less world never logs.
            if (_ai == null || Time.time < _ai.StandWhyAt) return;
            _ai.StandWhyAt = Time.time + WhyNoneSeconds;
            // With no Citizen component the name is null, and the line starts with ": ".
            Log.Info(_ai.GetComponent<Citizen>()?.CitizenName + ": " + WhyNone(found));
        }

        public bool WallBetween(Vec3 from, Vec3 to)
        {
            // Passes skipAtTo as true, so a structure standing within 0.5 m of the target doesn't
            // count as in the way.
            return Walls.StructureBetween(from.U(), to.U(), true);
        }

        public bool Reaches(Vec3 from, Vec3 to)
        {
            // With no AI every pair reaches, which GetUpSpot relies on through NoWays.
            return _ai == null || _ai.WayReaches(from.U(), to.U());
        }

        // The fire rings - the colony's own fires and the game's burning areas - kept for half
        // a second per colony.
        private const float FiresKeptSeconds = 0.5f;
        /// <summary>
        /// Each colony key keeps one list that is refilled in place, so a list a caller already
        /// holds changes when the next fill happens.
        /// </summary>
        private static readonly Dictionary<string, List<FireRing>> s_fires
            = new Dictionary<string, List<FireRing>>();
        /// <summary>
        /// Holds the Time.time of each key's last fill.
        /// </summary>
        private static readonly Dictionary<string, float> s_firesAt = new Dictionary<string, float>();
        // The colony's own Fireplaces made themselves rings already - a burning area under one
        // of those fires is that fire, not another.
        private static readonly HashSet<Fireplace> s_colonyFires = new HashSet<Fireplace>();

        internal static List<FireRing> Fires(string colony)
        {
            // A null colony uses the key "" and gets only the world's burning areas.
            string key = colony ?? "";
            float now = Time.time;
            List<FireRing> keptRings;
            // The cached list is reused only while 0 <= now - filledAt < 0.5. For example, a list
            // filled at 10.0 is reused at 10.3 and refilled at 10.5, and a fill time later than
            // now also forces a refill.
            if (s_fires.TryGetValue(key, out keptRings) && now >= s_firesAt[key]
                && now - s_firesAt[key] < FiresKeptSeconds)
                return keptRings;
            // The list is made once per key and is only cleared and refilled after that.
            if (keptRings == null) s_fires[key] = keptRings = new List<FireRing>();
            s_firesAt[key] = now;
            // An empty colony name means no colony fires are passed, only burning areas.
            Fill(keptRings, string.IsNullOrEmpty(colony) ? null : ColonyPlaces.Fires(colony));
            return keptRings;
        }

        /// <summary>
        /// The fire rings of the given colony fires and the world's burning areas - nothing cached.
        /// </summary>
        internal static List<FireRing> FiresOf(IEnumerable<FirePlace> colonyFires)
        {
            // Makes a fresh list each call, yet still resets the shared set of colony fireplaces.
            List<FireRing> rings = new List<FireRing>();
            Fill(rings, colonyFires);
            return rings;
        }

        private static void Fill(List<FireRing> fires, IEnumerable<FirePlace> colonyFires)
        {
            // Both are cleared first, so a fill never keeps rings or fireplaces from an earlier
            // call.
            fires.Clear();
            s_colonyFires.Clear();
            if (colonyFires != null)
                foreach (FirePlace f in colonyFires)
                {
                    // An invalid colony fire adds no ring and isn't marked as the colony's, so a
                    // burning area under it is counted below as a foreign one.
                    if (f == null || !f.Valid) continue;
                    fires.Add(new FireRing(f.Position.x, f.Position.z, f.Radius));
                    s_colonyFires.Add(f.Fire);
                }

            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                // Skips null, non-burning and inactive areas, and any area inside a Fireplace that
                // one of the colony's valid fires already turned into a ring.
                if (area == null || (area.m_type & EffectArea.Type.Burning) == 0
                    || !area.isActiveAndEnabled || s_colonyFires.Contains(area.GetComponentInParent<Fireplace>()))
                    continue;

                Vector3 pos = area.transform.position;
                Collider box = area.GetComponent<Collider>();
                // The centre takes the collider bounds' x and z with the transform's y. The reach
                // is the larger horizontal half-extent, so extents of 1.5 by 0.8 give 1.5, and
                // with no collider it is the area's radius.
                Vector3 c = box != null ? new Vector3(box.bounds.center.x, pos.y, box.bounds.center.z) : pos;
                float reach = box != null ? Mathf.Max(box.bounds.extents.x, box.bounds.extents.z)
                                          : area.GetRadius();
                // A burning area on a piece reaches at least as far as the colonies' reach for that piece.
                Piece owner = area.GetComponentInParent<Piece>();
                // For example, a piece whose colony reach is 2 m, sitting 0.5 m from the area's
                // centre, raises the ring's reach to at least 2.5 m.
                if (owner != null)
                    reach = Mathf.Max(reach, ColonyPlaces.Reach(owner) + Utils.DistanceXZ(owner.transform.position, c));
                fires.Add(new FireRing(c.x, c.z, reach));
                // Told once per area.
                if (s_toldAreas.Add(area.GetInstanceID()))
                    Log.Info("The stand rule counts a burning area not the colony's: "
                        + (owner != null ? Utils.GetPrefabName(owner.gameObject) : area.name) + " "
                        + string.Format("at ({0:0.0}, {1:0.0}), reaching {2:0.0} m (type {3})", c.x, c.z, reach, area.m_type));
            }
        }

        private static readonly HashSet<int> s_toldAreas = new HashSet<int>();

        // The doors, read once a frame.
        private static int s_doorsFrame = -1;
        private static readonly List<Vec3> s_doors = new List<Vec3>();

        internal static List<Vec3> Doors()
        {
            // Rebuilt on the first call in a frame and shared after that; the same list is cleared
            // on the next frame, so callers shouldn't hold it across frames.
            if (s_doorsFrame == Time.frameCount) return s_doors;
            s_doorsFrame = Time.frameCount;
            s_doors.Clear();
            foreach (Door d in WorldScan.Doors())
                if (d != null) s_doors.Add(d.transform.position.V());
            return s_doors;
        }

        // The bodies a stand keeps clear of - every character when asked, else the other
        // citizens and the players.
        internal static List<Vec3> Bodies(Citizen me, bool everyCharacter = false, Citizen alsoNot = null)
        {
            // Makes a new list on every call.
            List<Vec3> bodies = new List<Vec3>();
            // In every-character mode all characters, creatures and players included, count as
            // bodies, except me and alsoNot, matched by game object.
            if (everyCharacter)
            {
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && (me == null || c.gameObject != me.gameObject)
                        && (alsoNot == null || c.gameObject != alsoNot.gameObject))
                        bodies.Add(c.transform.position.V());
                return bodies;
            }
            // Otherwise it takes every citizen except me and alsoNot, compared by reference, and
            // then every player.
            foreach (Citizen other in Citizen.All)
                if (other != null && other != me && other != alsoNot)
                    bodies.Add(other.transform.position.V());
            foreach (Player p in Player.GetAllPlayers())
                if (p != null) bodies.Add(p.transform.position.V());
            return bodies;
        }

        // The chair piece right under a spot, if any - one raycast down.
        private static int s_seatMask;
        /// <summary>
        /// The ray starts 0.3 m above the spot and reaches 0.6 m down, so it finds piece colliders
        /// from 0.3 m above to 0.3 m below. A hit counts only if its Piece, or a child of it, holds
        /// a Chair.
        /// </summary>
        internal static Piece SeatPieceUnder(Vector3 at)
        {
            if (s_seatMask == 0) s_seatMask = LayerMask.GetMask("piece");
            RaycastHit hit;
            if (!Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out hit, 0.6f,
                    s_seatMask, QueryTriggerInteraction.Ignore))
                return null;
            // A collider on a child part resolves to its parent Piece.
            Piece p = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            return p != null && p.GetComponentInChildren<Chair>() != null ? p : null;
        }

        /// <summary>
        /// Where a body stands when it gets up from a seat - off any chair, clear of the fires and
        /// the doors, with no wall between it and the seat. Null when there is none.
        /// </summary>
        internal static Vector3? GetUpSpot(Transform point, string colony)
        {
            // Ranks SeatHold's spots around the seat's position and facing. It keeps 1.2 m from
            // doors, rejects any spot with a chair under it and checks walls from the seat itself.
            // NoWays means there is no path check and no logging.
            StandResult found = StandPlace.Rank(new StandAsk
            {
                Anchor = point.position.V(),
                LookFrom = 1,
                Candidates = SeatHold.GetUpSpots(point.position.V(), point.forward.V()),
                Fires = Fires(colony),
                Doors = Doors(),
                DoorGap = GetUpDoorGap,
                Own = at => SeatPieceUnder(at.U()) == null,
                WallFrom = point.position.V()
            }, NoWays);
            // Only a found spot counts here; unlike TryPick, the open spot and the seat's own
            // place are never used.
            return found.Found ? found.Spot.U() : (Vector3?)null;
        }

        /// <summary>The outcome's one-line form, for the log.</summary>
        internal static string WhyNone(StandResult result) { return "no spot to stand: " + result.Tally(); }

        /// <summary>
        /// One shared AI-less world, where every way reaches.
        /// </summary>
        internal static readonly StandWorld NoWays = new StandWorld(null);

        // The gap a getting-up spot keeps from the doors.
        private const float GetUpDoorGap = 1.2f;
    }

    /// <summary>
    /// Walls in the way - the structure pieces between two points, looked for at knee height.
    /// </summary>
    internal static class Walls
    {
        private const float KneeHeight = 0.4f;

        /// <summary>
        /// Both ends are raised to 0.4 m. Points under 1 cm apart never have a wall between them.
        /// </summary>
        public static bool StructureBetween(Vector3 from, Vector3 to, bool skipAtTo = true)
        {
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece");
            Vector3 a = from + Vector3.up * KneeHeight;
            Vector3 delta = to + Vector3.up * KneeHeight - a;
            float dist = delta.magnitude;
            if (dist < 0.01f) return false;

            // Hits go into a shared 16-slot buffer and aren't sorted, so any blocking hit ends the
            // check, whatever its distance.
            int hits = Physics.RaycastNonAlloc(a, delta / dist, Hits, dist, s_mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Piece p = Hits[i].collider.GetComponentInParent<Piece>();
                // A collider on the piece layer with no Piece above it always counts as a wall.
                if (p == null) return true;
                // With skipAtTo, a structure whose position lies within 0.5 m of the target on the
                // ground plane is ignored. For example, one centred 0.3 m from the target is
                // skipped, while one at 0.6 m blocks.
                if (IsStructure(p) && !(skipAtTo && Utils.DistanceXZ(p.transform.position, to) <= 0.5f))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a piece counts as a wall in the way - every piece but misc pieces, crafting
        /// stations, furniture, food and meads.
        /// </summary>
        internal static bool IsStructure(Piece piece)
        {
            switch (piece.m_category)
            {
                case Piece.PieceCategory.Misc:
                case Piece.PieceCategory.Crafting:
                case Piece.PieceCategory.Furniture:
                case Piece.PieceCategory.Food:
                case Piece.PieceCategory.Meads:
                case Piece.PieceCategory.Max:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The mask is built on first use, and zero stands for not built yet.
        /// </summary>
        private static int s_mask;
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
    }

    /// <summary>
    /// Stand points off the game's navmesh for an agent type, with the agent's query filter
    /// read from the game once per agent type and kept.
    /// </summary>
    internal static class WalkingMapQuery
    {
        // The game's private lookup of an agent type's settings.
        private static readonly MethodInfo s_agentSettings = HarmonyLib.AccessTools.Method(
            typeof(Pathfinding), "GetSettings");

        /// <summary>
        /// Each agent type's filter is kept for the Pathfinding instance held in s_filtersOf.
        /// </summary>
        private static readonly Dictionary<Pathfinding.AgentType, NavMeshQueryFilter> s_filters
            = new Dictionary<Pathfinding.AgentType, NavMeshQueryFilter>();
        private static Pathfinding s_filtersOf;

        public static bool Filter(Pathfinding.AgentType agent, out NavMeshQueryFilter filter)
        {
            filter = default(NavMeshQueryFilter);
            // Gives false when there is no pathfinding or the game's private settings method
            // wasn't found.
            if (Pathfinding.instance == null || s_agentSettings == null) return false;
            // A new Pathfinding instance drops every kept filter, so filters are read again from
            // the current one.
            if (s_filtersOf != Pathfinding.instance) { s_filters.Clear(); s_filtersOf = Pathfinding.instance; }
            if (s_filters.TryGetValue(agent, out filter)) return true;
            // Calls the game's private settings lookup for this agent type and reads the agent
            // type ID and area mask from the object it returns.
            var internals = HarmonyLib.Traverse.Create(s_agentSettings.Invoke(Pathfinding.instance, new object[] { agent }));
            filter = new NavMeshQueryFilter
            {
                agentTypeID = internals.Field("m_build").GetValue<NavMeshBuildSettings>().agentTypeID,
                areaMask = internals.Field("m_areaMask").GetValue<int>()
            };
            s_filters[agent] = filter;
            return true;
        }

        /// <summary>
        /// A stand point near a wanted one for an agent type - the game's answer first, else the
        /// nearest navmesh point under the agent's filter.
        /// </summary>
        public static bool ValidPoint(out Vector3 point, Vector3 center, float range,
            Pathfinding.AgentType agent)
        {
            // The point starts at the centre, and without a filter the method gives false before
            // any query runs.
            point = center;
            NavMeshQueryFilter filter;
            if (!Filter(agent, out filter)) return false;
            // Tries the game's own search first. If that fails, the point is reset to the centre
            // before the navmesh is sampled within range under the agent's filter.
            if (Pathfinding.instance.FindValidPoint(out point, center, range, agent))
                return true;
            point = center;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(center, out hit, range, filter)) return false;
            point = hit.position;
            return true;
        }
    }
}
