namespace VikingColonies.Core
{
    /// <summary>What raising every hut still costs the player: all in hand, one or some things to bring, or none in the chests.</summary>
    public enum RaiseAllCost
    {
        InHand,
        OneToBring,
        SomeToBring,
        NoneInChests
    }
}
