// Stand-in for the game's LiquidType: the kinds of liquid a body can float in.
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
