/*
 * Checks a design's name and contents before a save and maps a type and level to a file name.
 * SaveProblem and EmptyProblem return a message for the user, or null when the save may go on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A design's name is checked before any file is written, so that a name which cannot be a design saves nothing.
    public static class BlueprintNames
    {
        public static string SaveProblem(string name, string chestTypeId, IEnumerable<string> hutTypeIds)
        {
            // The name is quoted in the message so the refused characters show.
            if (!IsPlainName(name)) return "a design's name may hold only letters, digits, _ and - ('" + name + "'): nothing was saved.";
            // A name equal to the chest's own type is accepted before the hut list is consulted.
            if (name == chestTypeId) return null;
            // A plain name that is not a hut type is free to use.
            if (!hutTypeIds.Contains(name)) return null;

            return "this was built around a " + chestTypeId + " chest, so it can't be "
                 + "the " + name + " design (that needs a " + name + " chest). Nothing was saved; use the name " + chestTypeId + " or another name.";
        }

        // A spot with nothing built in it is not a design.
        public static string EmptyProblem(int buildingPieces, float radius)
        {
            // The radius is shown to whole metres: 12.6 gives "within 13 m".
            return buildingPieces <= 0 ? string.Format("nothing is built within {0:0} m of the chest, so nothing was saved.", radius) : null;
        }

        public static bool IsPlainName(string name)
        {
            // Only ASCII letters and digits pass, so accented letters are refused.
            return !string.IsNullOrEmpty(name) && name.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-');
        }

        // A level above the first carries its number in the file's name; the first level's file is the plain name.
        public static string FileName(string typeId, int level)
        {
            level = HutLevels.Clamp(level);
            // Level 1 gives the bare typeId, and level 3 gives typeId_3.
            return level > 1 ? typeId + "_" + level : typeId;
        }
    }
}
