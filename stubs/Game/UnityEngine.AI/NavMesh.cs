// Stand-in for UnityEngine.AI.NavMesh: queries of the walking map the game's Pathfinding builds (WalkingGrid), for the
// agent type a filter names (a humanoid's for an area mask alone).
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static float RadiusOf(int agentTypeID) => global::WalkingGrid.RadiusOf((global::Pathfinding.AgentType)agentTypeID);

        private static readonly int s_humanoid = (int)global::Pathfinding.AgentType.Humanoid;

        /// <summary>The walkable point nearest the source within the distance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
            => Sample(sourcePosition, out hit, maxDistance, areaMask, s_humanoid);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => Sample(sourcePosition, out hit, maxDistance, filter.areaMask, filter.agentTypeID);

        private static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask, int agent)
        {
            bool found = global::WalkingGrid.ValidPoint(source, maxDistance, RadiusOf(agent), out Vector3 point);
            hit = new NavMeshHit
            {
                position = found ? point : source,
                normal = Vector3.up,
                distance = found ? Vector3.Distance(source, point) : float.PositiveInfinity,
                mask = areaMask,
                hit = found
            };
            return found;
        }

        /// <summary>True when an edge of the map stands between the two points, with the hit where the line stops.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
            => Cast(sourcePosition, targetPosition, out hit, areaMask, s_humanoid);

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
            => Cast(sourcePosition, targetPosition, out hit, filter.areaMask, filter.agentTypeID);

        private static bool Cast(Vector3 source, Vector3 target, out NavMeshHit hit, int areaMask, int agent)
        {
            bool clear = global::WalkingGrid.Straight(source, target, RadiusOf(agent), out Vector3 stop);
            hit = new NavMeshHit
            {
                position = stop,
                normal = Vector3.zero,
                distance = Vector3.Distance(source, stop),
                mask = areaMask,
                hit = !clear
            };
            return !clear;
        }

        /// <summary>The path's corners over the map; partial when the target can't be reached.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
            => Calculate(sourcePosition, targetPosition, path, s_humanoid);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => Calculate(sourcePosition, targetPosition, path, filter.agentTypeID);

        private static bool Calculate(Vector3 source, Vector3 target, NavMeshPath path, int agent)
        {
            path.ClearCorners();
            if (!global::WalkingGrid.Path(source, target, RadiusOf(agent), false, path.m_Corners)) return false;
            bool full = global::WalkingGrid.Path(source, target, RadiusOf(agent), true, null);
            path.status = full ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }
}
