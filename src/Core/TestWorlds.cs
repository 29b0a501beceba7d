/*
 * Recognises test worlds by a case-insensitive name prefix. The flat name itself starts with
 * NameStart, so every flat test world is also a test world; "vctestflat2" is both.
 */
using System;

namespace VikingColonies.Core
{
    // The worlds the integration tests run in, recognised by their name.
    public static class TestWorlds
    {
        public const string NameStart = "VCTest";
        public const string FlatTestWorldName = "VCTestFlat";

        public static bool IsTestWorld(string name)
            => !string.IsNullOrEmpty(name) && name.StartsWith(NameStart, StringComparison.OrdinalIgnoreCase);

        public static bool IsFlatTestWorld(string name)
            => !string.IsNullOrEmpty(name) && name.StartsWith(FlatTestWorldName, StringComparison.OrdinalIgnoreCase);
    }
}
