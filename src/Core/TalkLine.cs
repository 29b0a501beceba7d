namespace VikingColonies.Core
{
    // One thing for a speech bubble to say: a localization token and its
    // argument, resolved when it is said.
    public struct TalkLine
    {
        public TalkLine(string token, string arg)
        {
            // Null becomes an empty string, so readers never see null.
            Token = token ?? "";
            Arg = arg ?? "";
        }

        public string Token { get; }
        public string Arg { get; }
    }
}
