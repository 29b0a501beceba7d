namespace VikingColonies.Core
{
    /// <summary>What a settler died of: a token and its argument.</summary>
    public struct DeathCause
    {
        public DeathCause(string token, string arg = "")
        {
            Token = token;
            // Arg is never null, so a missing argument becomes an empty string.
            Arg = arg ?? "";
        }

        public string Token { get; }
        public string Arg { get; }
    }
}
