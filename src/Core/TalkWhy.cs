/*
 * Chat topics and the context facts a topic is chosen from; unset strings are null, bools are
 * false, and the nullable trait and mood are absent.
 */
namespace VikingColonies.Core
{
    public enum TalkTopic { Mourn, Hungry, Weather, NewHere, Newcomer, Built, Wait, Jobless, General, Evening, Cheerful, Grumpy, Trade, Repelled, Boss, Pastime, Yule }

    public struct TalkContext
    {
        public string DeadName;
        public bool Hungry;
        public bool Wet;
        public bool IsNewToday;
        public string NewcomerName;
        public string BuiltToken;
        public string WaitStatus;
        public bool Jobless;
        public bool Evening;
        public bool Yule;
        /// <summary>
        /// Nullable, so an absent trait differs from Hardworking, the zero Trait value.
        /// </summary>
        public Trait? Trait;
        public MoodLevel? Mood;
        public string Job;
        public bool RepelledLately;
        public string BossToken;
        public Pastime Pastime;
        public bool Listening;
        public string PastimeWith;
    }
}
