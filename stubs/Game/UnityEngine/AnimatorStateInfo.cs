// Stand-in for UnityEngine.AnimatorStateInfo: an animator state; no animation plays, so it is the empty state.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int fullPathHash => 0;
        public int shortNameHash => 0;
        public int nameHash => 0;
        public int tagHash => 0;
        public float normalizedTime => 0f;
        public float length => 0f;
        public float speed => 1f;
        public float speedMultiplier => 1f;
        public bool loop => false;

        public bool IsName(string name) => false;
        public bool IsTag(string tag) => false;
    }
}
