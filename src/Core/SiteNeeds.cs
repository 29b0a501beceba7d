/*
 * Keeps the first note added with no level, and the note with the highest positive level; a tie
 * keeps the earlier one. Text joins the two with ", ", or gives whichever exists, or null if there
 * are none.
 */
namespace VikingColonies.Core
{
    public sealed class SiteNeeds
    {
        private string _tool;
        private string _level;

        public int Level { get; private set; }

        public string Text
        {
            get
            {
                return _tool == null || _level == null ? _tool ?? _level : _tool + ", " + _level;
            }
        }

        public void Add(string text, int level)
        {
            if (level <= 0)
            {
                _tool = _tool ?? text;
                return;
            }
            if (level <= Level) return;
            Level = level;
            _level = text;
        }
    }
}
