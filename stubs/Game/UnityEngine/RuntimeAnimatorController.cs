// Stand-in for UnityEngine.RuntimeAnimatorController: an animator's controller, holding its clips.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
