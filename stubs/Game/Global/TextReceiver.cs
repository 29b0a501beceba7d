// Stand-in for the game's TextReceiver: something that takes a typed text (a sign, a tag).
public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}
