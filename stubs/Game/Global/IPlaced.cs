// Stand-in for the game's IPlaced: a component told once its piece has been placed.
public interface IPlaced
{
    void OnPlaced();
}
