// Stand-in for UnityEngine.AnimatorControllerParameterType: the kind of an animator parameter.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }
}
