using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>A folder of design files, by bare file name: listing, reading and writing lines,
    /// copying, deleting and moving.</summary>
    public interface IDesignFolder
    {
        IEnumerable<string> Names();
        bool Exists(string name);
        IList<string> ReadLines(string name);
        void WriteLines(string name, IList<string> lines);
        void Copy(string from, string to);
        void Delete(string name);
        void Move(string from, string to);
    }
}
