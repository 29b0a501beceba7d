namespace VikingColonies.Core
{
    /// <summary>What a house's put-back report says happened to a piece.</summary>
    public enum HouseBackResult
    {
        Unknown,
        Back,
        Claim,
        Failed,
        Needs,
        Release
    }
}
