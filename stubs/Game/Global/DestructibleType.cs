// Stand-in for the game's DestructibleType: what kind of thing an IDestructible is.
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}
