// Stand-in for UnityEngine.AnimationClip: a named clip with a length; nothing plays.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
    }
}
