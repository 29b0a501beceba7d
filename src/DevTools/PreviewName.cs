/*
 * Decides whether a design name given to vc_preview may become part of a file path.
 */
namespace VikingColonies.DevTools
{
    /// <summary>
    /// A preview's name is a plain file name: letters, digits, _ and - only, so it can never
    /// climb out of the preview folder or name another drive.
    /// </summary>
    internal static class PreviewName
    {
        public static bool IsSafe(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            }
            return true;
        }
    }
}
