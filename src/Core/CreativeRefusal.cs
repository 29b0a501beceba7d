namespace VikingColonies.Core
{
    /// <summary>Why a creative-mode request is refused (None: it is not).</summary>
    public enum CreativeRefusal
    {
        None,
        Off,
        NotManager,
        AdminUnknown,
        NotCreative
    }
}
