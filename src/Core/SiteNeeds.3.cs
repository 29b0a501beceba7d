namespace VikingColonies.Core
{
    // The text of what a site needs: the first tool need, and the need for the
    // highest hut level, joined by a comma when there are both.
    public sealed class SiteNeeds
    {
        string _tool;
        string _level;
        public int Level { get; private set; }
        public string Text
        {
            get
            {
                // With only one of the two set, that one is returned alone. With neither set, the
                // result is null.
                if (_tool == null || _level == null)
                    return _tool ?? _level;
                return _tool + ", " + _level;
            }
        }

        public void Add(string text, int level)
        {
            // A level of zero or less marks a tool need, and only the first one is kept.
            if (level <= 0)
            {
                if (_tool == null) _tool = text;
                return;
            }
            // Only a strictly higher level replaces the text, so the first text at a given level
            // wins.
            if (level <= Level) return;
            Level = level;
            _level = text;
        }
    }
}
