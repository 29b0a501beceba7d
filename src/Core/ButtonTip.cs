namespace VikingColonies.Core
{
    /// <summary>
    /// One entry of ButtonHelp.All: the button's id, the words it shows, the token of its tip, the
    /// heading of the tip (the shown words when none is given) and the words it wears once pressed.
    /// </summary>
    public sealed class ButtonTip
    {
        public ButtonTip(string id, string words, string token, string topic = null, string[] pressedTokens = null)
        {
            Id = id;
            Words = words;
            Token = token;
            Topic = topic ?? words;
            PressedTokens = pressedTokens ?? new string[0];
        }

        public string Id { get; }
        public string Words { get; }
        public string Token { get; }
        public string Topic { get; }
        public string[] PressedTokens { get; }
    }
}
