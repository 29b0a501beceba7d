/*
 * Lists the subjects a settler's talk can have; None, being first with value 0, is what an unset
 * ChatTopic holds.
 */
namespace VikingColonies.Core
{
    /// <summary>What a settler's talk is about.</summary>
    public enum ChatTopic
    {
        None,
        Everyday,
        Mourn,
        NewHere,
        Newcomer,
        Back,
        Yule,
        Byname,
        Built,
        Grown,
        FirstJob,
        Raid,
        Boss,
        Hungry,
        Weather,
        Waiting,
        NoJob,
        Trade,
        Grumble,
        Cheer
    }
}
