namespace VikingColonies.Core
{
    /// <summary>Which line of a chat a settler says: the opener, the answer or the opener's last word.</summary>
    public enum ChatPart
    {
        Opener,
        Answer,
        LastWord
    }
}
