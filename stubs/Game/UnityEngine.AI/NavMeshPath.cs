// Stand-in for UnityEngine.AI.NavMeshPath: the corners of a path over the walking map.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshPath
    {
        internal readonly List<Vector3> m_Corners = new List<Vector3>();

        public Vector3[] corners => m_Corners.ToArray();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = System.Math.Min(results.Length, m_Corners.Count);
            for (int i = 0; i < count; i++) results[i] = m_Corners[i];
            return count;
        }

        public void ClearCorners()
        {
            m_Corners.Clear();
            status = NavMeshPathStatus.PathInvalid;
        }
    }
}
