namespace VikingColonies.Core
{
    /// <summary>Why a guard's round ended (None while it goes on).</summary>
    public enum RoundEnd
    {
        None,
        Done,
        Alarm,
        Hurt,
        Unarmed,
        GuardsOff,
        HoldPost,
        BackOnDuty,
        NothingInReach,
        Skips,
        Stalled,
        TooLong
    }
}
