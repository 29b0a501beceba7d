// Stand-in for BepInEx.Configuration.KeyboardShortcut: a key setting's type (the mod only compares setting types with it).
namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
    }
}
