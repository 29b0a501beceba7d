namespace VikingColonies.Core
{
    /// <summary>
    /// Where an answering fragment opens: over the window already standing open, otherwise in the
    /// corner the colony always talks from.
    /// </summary>
    public static class Replies
    {
        /// <summary>
        /// The hut window wins over the hall window when both are open.
        /// </summary>
        public static ReplyPlace Place(bool hutWindowOpen, bool hallWindowOpen) =>
            hutWindowOpen ? ReplyPlace.HutWindow :
            hallWindowOpen ? ReplyPlace.HallWindow :
            ReplyPlace.Corner;
    }
}
