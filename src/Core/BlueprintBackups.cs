/*
 * Saves a design's lines through an IDesignFolder so that a failed write does not destroy the
 * design saved before. Save writes fileName.tmp, copies a differing old file to the next .bak name
 * from CopyName, then deletes the old file and moves the temp into place. DesignSave reports the
 * outcome and where the old copy went. Only IOException and UnauthorizedAccessException are
 * caught; each failure removes the temp unless the new design is left in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VikingColonies.Core
{
    // What saving a design came to: whether it was saved, where the earlier design was kept, and what went wrong.
    public sealed class DesignSave
    {
        public DesignSave(bool saved, string kept, string problem)
        {
            Saved = saved; Kept = kept; Problem = problem;
        }

        /// <summary>
        /// Saved is also true when nothing was written because the design had not changed.
        /// </summary>
        public bool   Saved   { get; }
        public string Kept    { get; }
        public string Problem { get; }
    }

    // A design is written to a temporary file first, and a design saved before under the same name is kept as a
    // numbered .bak copy.
    public static class BlueprintBackups
    {
        /// <summary>
        /// Once a copy numbered this high exists, CopyName gives up.
        /// </summary>
        public const int MaxCopies = 9999;

        // The name of the next copy: name.bak, then name.bak2, name.bak3 and so on; null when there are too many.
        public static string CopyName(string fileName, IEnumerable<string> existing)
        {
            var prefix = fileName + ".bak";
            var highest = 0;
            foreach (var name in existing ?? Enumerable.Empty<string>())
            {
                // Matching ignores case, so plan.BAK2 counts toward plan.
                if (name == null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

                var rest = name.Substring(prefix.Length);
                int number;
                // The plain .bak counts as 1, and a suffix of up to nine digits counts as its
                // value, which int.Parse can always hold. Anything else, such as .bak.old, is
                // ignored.
                if (rest.Length == 0) number = 1;
                else if (rest.Length <= 9 && rest.All(c => c >= '0' && c <= '9'))
                    number = int.Parse(rest, CultureInfo.InvariantCulture);
                else continue;

                highest = Math.Max(highest, number);
            }

            if (highest >= MaxCopies) return null;
            // With no copies, the first is name.bak; with name.bak and name.bak3 present, the next
            // is name.bak4. Gaps are never filled.
            return highest == 0 ? prefix : prefix + (highest + 1).ToString(CultureInfo.InvariantCulture);
        }

        // The old design is worth a copy unless it could not be read or is the same as the new one.
        public static bool KeepOld(IList<string> oldLines, IList<string> newLines)
        {
            // A null old list means it could not be read, so a copy is kept.
            return oldLines == null || !oldLines.SequenceEqual(newLines);
        }

        public static DesignSave Save(IDesignFolder folder, string fileName, IList<string> lines)
        {
            var existed = folder.Exists(fileName);
            // An unchanged design reports saved, with nothing written and no copy made.
            if (existed && !KeepOld(TryRead(folder, fileName), lines))
                return new DesignSave(true, null, null);

            var temp = fileName + ".tmp";
            try
            {
                // The temp is written first, so the old design is untouched if writing fails.
                folder.WriteLines(temp, lines);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                TryDelete(folder, temp);
                return new DesignSave(false, null, fileName + " couldn't be written (" + e.Message + "), so nothing was saved");
            }

            string kept = null;
            if (existed)
            {
                try
                {
                    kept = CopyName(fileName, folder.Names());
                    if (kept == null)
                    {
                        TryDelete(folder, temp);
                        return new DesignSave(false, null, string.Format(
                            "there are already {0} copies of {1}, so a copy of the design saved before couldn't be kept and nothing was saved",
                            MaxCopies, fileName));
                    }
                    // The old file is copied, not moved, so it stays in place until the new one is
                    // ready to replace it.
                    folder.Copy(fileName, kept);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    TryDelete(folder, temp);
                    return new DesignSave(false, null, "a copy of the design saved before couldn't be kept (" + e.Message + "), so nothing was saved");
                }
            }

            try
            {
                // The old file is deleted before the move; if the move then fails, the temp and
                // the .bak hold the two designs, and the message names both.
                if (existed) folder.Delete(fileName);
                folder.Move(temp, fileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The temp is not deleted here, since it holds the only copy of the new design.
                return new DesignSave(false, kept, "the new design couldn't take the place of " + fileName + " (" + e.Message + "): it is in " + temp
                                                   + (kept != null ? ", and the design saved before is in " + kept : ""));
            }

            return new DesignSave(true, kept, null);
        }

        private static IList<string> TryRead(IDesignFolder folder, string name)
        {
            try
            {
                return folder.ReadLines(name);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A read failure returns null, which KeepOld treats as worth a copy.
                return null;
            }
        }

        private static void TryDelete(IDesignFolder folder, string name)
        {
            try
            {
                // Failures while clearing up are swallowed, so the problem that caused the cleanup
                // is the one reported.
                if (folder.Exists(name)) folder.Delete(name);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
    }
}
