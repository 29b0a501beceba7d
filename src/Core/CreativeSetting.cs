namespace VikingColonies.Core
{
    /// <summary>The creative-mode setting: Auto turns it on in a world without build costs, Off never.</summary>
    public enum CreativeSetting
    {
        Auto,
        Off
    }
}
