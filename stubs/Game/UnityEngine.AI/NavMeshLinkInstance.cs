// Stand-in for UnityEngine.AI.NavMeshLinkInstance: a link added to the walking map; valid until it is removed.
namespace UnityEngine.AI
{
    public struct NavMeshLinkInstance
    {
        internal bool added;

        public bool valid => added;

        public void Remove() => added = false;
    }
}
