/*
 * Picks, from a list the game supplies, the local entry whose folder is named after the wanted
 * test world, so that renaming that entry makes the wanted world load as a copy of it. On both
 * sides only test-world names count, judged by TestWorlds.IsTestWorld.
 */
namespace VikingColonies.Core
{
    using System.Collections.Generic;
    using System.Linq;

    // Choosing which saved world a named test world is made from, out of the game's own list of
    // the worlds on this game instance: the list entry to rename so that loading the named world
    // yields a copy of a world this mod's tools saved.
    public static class WorldCopy
    {
        // One world the game offers, as far as making a copy of one needs to know of it.
        public sealed class Entry
        {
            public Entry(string name, string folder, bool local)
            {
                Name = name;
                Folder = folder;
                Local = local;
            }

            public string Name { get; }

            // The folder the world's own list entry names ("" when it names none).
            public string Folder { get; }

            // Whether the world is this game instance's own save (rather than one from a server).
            public bool Local { get; }
        }

        // The index, in the given list, of the entry to rename so that making the named world
        // yields a copy of a world this mod's tools saved - or -1 when there is nothing to
        // rename (the wanted world is not a test world, it exists already, or no local entry
        // with a test world's name names the wanted world's folder).
        public static int CopyFor(string wanted, IList<Entry> worlds)
        {
            // A name that is not a test world, or a null list, gives -1 at once, so only runner
            // worlds are ever made this way.
            if (!TestWorlds.IsTestWorld(wanted) || worlds == null)
            {
                return -1;
            }

            // The wanted world exists already: nothing to copy from.
            if (worlds.Any(w => w != null && w.Name == wanted))
            {
                return -1;
            }

            for (int i = 0; i < worlds.Count; i++)
            {
                Entry e = worlds[i];
                // Names and folders are compared exactly, case included. Null entries are skipped,
                // and the first fitting entry in list order wins: if entries 0 and 1 both fit, the
                // result is 0.
                if (e != null && e.Local && e.Folder == wanted && TestWorlds.IsTestWorld(e.Name))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
