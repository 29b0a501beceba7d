// Stand-in for the game's SaveSystem: the running save number (saves are not written here).
public static class SaveSystem
{
    private static int s_saveNumber;

    public static void SetSaveNumber(int number) => s_saveNumber = number;

    public static int GetSaveNumber() => s_saveNumber;
}
