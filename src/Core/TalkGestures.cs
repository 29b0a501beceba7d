/*
 * Maps a chat topic and the listener's tone to one of the game's emote names for the three moments
 * of a settler's talk. Opener is for the speaker, Answer is for the reply, and Reaction is for a
 * listener whose tone is None. Each returns "" when there is no gesture.
 */
namespace VikingColonies.Core
{
    /// <summary>The settlers' animated gestures in talk: the emote each raises as a sentence is opened, as it is
    /// answered, and as the answer lands. The names are the game's own emotes, the ones its players raise by hand;
    /// what the mod coins is only the choice of which of them a line's spirit answers to.</summary>
    public static class TalkGestures
    {
        public const string Wave = "emote_wave";
        public const string Point = "emote_point";
        public const string ThumbsUp = "emote_thumbsup";
        public const string Cheer = "emote_cheer";
        public const string Laugh = "emote_laugh";
        public const string Shrug = "emote_shrug";
        public const string NoNo = "emote_nonono";

        /// <summary>The gesture a topic's opening is raised with ("": none).</summary>
        public static string Opener(ChatTopic topic)
        {
            switch (topic)
            {
                case ChatTopic.Newcomer:
                case ChatTopic.Back: return Wave;
                case ChatTopic.NewHere:
                case ChatTopic.Built:
                case ChatTopic.Grown: return Point;
                case ChatTopic.Byname:
                case ChatTopic.FirstJob:
                case ChatTopic.Trade: return ThumbsUp;
                case ChatTopic.Raid:
                case ChatTopic.Boss:
                case ChatTopic.Cheer:
                case ChatTopic.Yule: return Cheer;
                case ChatTopic.Grumble: return NoNo;
                case ChatTopic.Hungry:
                case ChatTopic.Weather:
                case ChatTopic.Waiting:
                case ChatTopic.NoJob: return Shrug;
                // Topics not listed above, None among them, open with no gesture.
                default: return "";
            }
        }

        /// <summary>The gesture an answer is raised with.</summary>
        public static string Answer(ChatTopic topic, ChatTone tone)
        {
            // The topic None never gets an answer gesture, whatever the tone.
            if (topic == ChatTopic.None) { return ""; }
            switch (tone)
            {
                // A glad reply cheers only for good-news topics, so Raid cheers while Hungry
                // laughs.
                case ChatTone.Glad: return GoodNews(topic) ? Cheer : Laugh;
                case ChatTone.Plain: return ThumbsUp;
                // Every tone other than Glad and Plain shrugs, None included, except for Grumble,
                // which is answered with NoNo.
                default: return topic == ChatTopic.Grumble ? NoNo : Shrug;
            }
        }

        /// <summary>The gesture the opener gets back when its listener has nothing to say about it.</summary>
        public static string Reaction(ChatTopic topic, ChatTone tone)
        {
            // Laugh is returned only when there is a topic and the tone is None. Any tone, or no
            // topic, gives no gesture.
            return topic == ChatTopic.None || tone != ChatTone.None ? "" : Laugh;
        }

        private static bool GoodNews(ChatTopic topic)
        {
            // Trade, Yule, Newcomer and Back are not good news, so a glad answer to them laughs.
            return topic == ChatTopic.Raid || topic == ChatTopic.Boss || topic == ChatTopic.Cheer
                || topic == ChatTopic.FirstJob || topic == ChatTopic.Byname || topic == ChatTopic.Built
                || topic == ChatTopic.Grown;
        }
    }
}
