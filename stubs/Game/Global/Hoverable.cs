// Stand-in for the game's Hoverable: something that shows a name and a text when looked at.
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
