// Stand-in for UnityEngine.AI.NavMesh: the walking map, open everywhere: a point is on it where it stands, and a path runs straight.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The point itself is on the map.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = sourcePosition,
                normal = Vector3.up,
                distance = 0f,
                mask = areaMask,
                hit = true
            };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>
        /// True when an edge stands between the two points; the map has none, so false, with the
        /// hit at the end point.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = targetPosition,
                normal = Vector3.zero,
                distance = Vector3.Distance(sourcePosition, targetPosition),
                mask = areaMask,
                hit = false
            };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
            => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);

        /// <summary>The straight path: the start and the goal.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            path.m_Corners.Add(sourcePosition);
            path.m_Corners.Add(targetPosition);
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
    }
}
