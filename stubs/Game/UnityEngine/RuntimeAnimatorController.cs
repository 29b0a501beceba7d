// Stand-in for UnityEngine.RuntimeAnimatorController: an animator's controller, holding its clips and the parameters its
// states use (as the editor's AnimatorController lists them).
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }
}
