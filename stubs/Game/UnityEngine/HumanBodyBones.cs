// Stand-in for UnityEngine.HumanBodyBones: a bone of a humanoid rig.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 1,
        Chest = 2,
        Neck = 3,
        Head = 4,
        LeftHand = 5,
        RightHand = 6,
        LeftFoot = 7,
        RightFoot = 8,
    }
}
