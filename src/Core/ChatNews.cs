namespace VikingColonies.Core
{
    /// <summary>
    /// The news two settlers can talk about, read from the saga: names are empty and flags false
    /// when there is nothing of that kind to tell.
    /// </summary>
    public sealed class ChatNews
    {
        public string Dead;
        public string Newcomer;
        public bool OpenerNewHere;
        public string Back;
        public string Byname;
        public string BynameId;
        public string Built;
        public bool Grown;
        public string FirstJobName;
        public string FirstJobHut;
        public bool Raid;
        public string Boss;
        public bool BossHome;
    }
}
