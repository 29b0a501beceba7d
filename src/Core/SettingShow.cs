/*
 * Visibility tiers for a setting; an unset value falls to Shown, the zero member.
 */
namespace VikingColonies.Core
{
    public enum SettingShow { Shown, Advanced, Hidden }
}
