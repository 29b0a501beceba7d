/*
 * Holds one instance of each of the mod's nine windows and answers questions that span them: where
 * a reply message should go, and whether any window is open.
 */
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>The mod's windows, one instance each.</summary>
    internal static class Windows
    {
        /// <summary>
        /// Created once with the class; each panel is built only on its window's first Open.
        /// </summary>
        public static readonly HutWindow Hut = new HutWindow();
        public static readonly TownHallWindow TownHall = new TownHallWindow();
        public static readonly TreesWindow Trees = new TreesWindow();
        public static readonly PickWindow Pick = new PickWindow();
        public static readonly GrowWindow Grow = new GrowWindow();
        public static readonly FieldWindow Field = new FieldWindow();
        public static readonly FieldCropWindow FieldCrop = new FieldCropWindow();
        public static readonly StockAddWindow StockAdd = new StockAddWindow();
        public static readonly FeedbackWindow Feedback = new FeedbackWindow();

        /// <summary>A verdict goes into whatever window asked, mid-conversation, rather than to the world behind it.</summary>
        public static void Reply(string text)
        {
            // Only the Hut and Town Hall windows are asked. A reply while any other window is open
            // goes to the player's message area.
            switch (Replies.Place(Hut.IsOpen, TownHall.IsOpen))
            {
                case ReplyPlace.HutWindow:
                    Hut.ShowMessage(text);
                    break;

                case ReplyPlace.HallWindow:
                    TownHall.ShowMessage(text);
                    break;

                // When neither window is open, the text goes to the top-left HUD. With no local
                // player, it is dropped.
                default:
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
                    }

                    break;
            }
        }

        public static bool AnyOpen()
        {
            // Lists all nine windows by hand, so a new window must be added here to count as open.
            return Hut.IsOpen || TownHall.IsOpen || Trees.IsOpen || Pick.IsOpen || Grow.IsOpen || Field.IsOpen || FieldCrop.IsOpen || StockAdd.IsOpen || Feedback.IsOpen;
        }
    }
}
