namespace VikingColonies.Core
{
    /// <summary>What the conversation picker knows about one settler of a chat.</summary>
    public sealed class ChatSpeaker
    {
        public string Id;
        public string Name;
        public Trait Trait;
        /// <summary>No value when mood is switched off.</summary>
        public MoodLevel? Mood;
        public bool Hungry;
        public bool ShowsMoodWords;
        public string Status;
        public string Job;
        public SagaLog Saga;
        public bool Yule;
    }
}
