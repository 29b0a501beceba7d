/*
 * Lists why a settler stands idle; None comes first, so it is the enum's default value.
 */
namespace VikingColonies.Core
{
    /// <summary>Why a settler stands idle.</summary>
    public enum IdleReason
    {
        None,
        Jobless,
        Unclaimed,
        NothingToDo,
        NeedsTool,
        NeedsSomething,
        WaitingForMaterials,
        Stuck,
        StoppedEnough
    }
}
