using System;

namespace VikingColonies.Core
{
    // Test worlds are recognised by their name.
    public static class TestWorlds
    {
        // Every test world's name starts with this.
        public const string NameStart = "VCTest";

        // The test world where the ground is flat.
        public const string FlatTestWorldName = "VCTestFlat";

        public static bool IsTestWorld(string name)
        {
            // Case is ignored, so "vctestfoo" is a test world too.
            return !string.IsNullOrEmpty(name) && name.StartsWith(NameStart, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFlatTestWorld(string name)
        {
            // A prefix match, so "VCTestFlat2" also counts as flat.
            return !string.IsNullOrEmpty(name) && name.StartsWith(FlatTestWorldName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
