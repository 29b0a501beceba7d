namespace VikingColonies.Core
{
    /// <summary>What a settler does in free time.</summary>
    public enum Pastime
    {
        None,
        Archery,
        WeaponPractice,
        BoardGame,
        Toast,
        PoleDance,
        Story,
        FireDance,
        Admire,
        Map,
        Nap,
        Spar,
        Stretch,
        PetTame
    }
}
