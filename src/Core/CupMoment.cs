namespace VikingColonies.Core
{
    /// <summary>The moment of a toast a settler is at while drinking.</summary>
    public enum CupMoment
    {
        None,
        FirstCup,
        SecondCup,
        Cheer,
        Stand
    }
}
