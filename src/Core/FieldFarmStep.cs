namespace VikingColonies.Core
{
    /// <summary>What a field does about its farm: keep it, choose one, wait, leave it, or let go of a farm that is gone.</summary>
    public enum FieldFarmStep
    {
        Keep,
        Choose,
        Wait,
        Leave,
        FarmGone,
        Carry,
        Release,
        ReleaseFull,
        Drop,
        Detach,
        Relate
    }
}
