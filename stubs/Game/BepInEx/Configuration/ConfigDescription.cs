// Stand-in for BepInEx.Configuration.ConfigDescription: a setting's description text, its allowed values and free tags.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
