// Stand-in for BepInEx.Configuration.ConfigDescription: a setting's description text and its allowed values.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
