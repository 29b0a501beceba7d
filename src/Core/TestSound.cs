namespace VikingColonies.Core
{
    // Whether the game's sound is switched off this launch: muted while the game runs in batch
    // mode under an automated renderer command file, which is how the test tools run it.
    public static class TestSound
    {
        // `commandFile` is whether the game is running under an automated renderer command file.
        public static bool Muted(bool batchMode, bool commandFile) => batchMode && commandFile;
    }
}
