/*
 * Builds the rich-text string a hut's door sign shows, using two lookups keyed by building type:
 * one gives the emoji mark and one gives the localization key of the name. For wraps the mark in
 * size and tint tags. It adds the name on a second line only when the name passes every check and
 * fits the byte room that NameBudget leaves after the tagged mark, so the whole sign stays within
 * MaxBytes. A building type with no mark gets an empty sign, and IsEmpty is how callers tell that
 * case apart.
 */
using System.Collections.Generic;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// The text a hut's door sign shows: the building's mark and, when a name is given, that name
    /// under the mark. With no usable name the sign shows the mark alone.
    ///
    /// The mark is rendered larger than the name. A name holding markup brackets or a line break,
    /// or one too long for the sign, is not shown.
    /// </summary>
    public static class DoorSignText
    {
        /// <summary>A sign is at most this many UTF-8 bytes.</summary>
        public const int MaxBytes = 50;

        /// <summary>The tint the mark is shown in.</summary>
        public const string TextColour = "#FFF";

        /// <summary>Building type to the emoji that is its mark.</summary>
        private static readonly Dictionary<string, string> s_marks = new Dictionary<string, string>
        {
            { "lumberjack_hut", "🪓" }, { "forager_hut", "🍄" }, { "farm", "🌾" },
            { "builder_hut", "🔨" }, { "watchtower", "🛡" }, { "storehouse", "📦" },
            { "meadhall", "🍖" }, { "longhouse", "🛏" }, { "miner_hut", "⛏" },
        };

        /// <summary>Building type to the localization key of its name.</summary>
        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>
        {
            { "lumberjack_hut", "$vc_door_sign_lumberjack" }, { "forager_hut", "$vc_door_sign_forager" },
            { "farm", "$vc_door_sign_farm" }, { "builder_hut", "$vc_door_sign_builder" },
            { "watchtower", "$vc_door_sign_watchtower" }, { "storehouse", "$vc_door_sign_storehouse" },
            { "meadhall", "$vc_door_sign_meadhall" }, { "longhouse", "$vc_door_sign_longhouse" },
            { "miner_hut", "$vc_door_sign_miner" },
        };

        /// <summary>The mark of a building type, or null for a building without one.</summary>
        public static string MarkOf(string hutType)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            // Lookups are case-sensitive, so "Farm" finds no mark.
            return hutType != null && s_marks.TryGetValue(hutType, out var mark) ? mark : null;
        }

        /// <summary>The localization key of a building's name, or null for a building without one.</summary>
        public static string NameKey(string hutType)
        {
            return hutType != null && s_names.TryGetValue(hutType, out var key) ? key : null;
        }

        /// <summary>The mark at a larger size, in the mark's tint.</summary>
        private static string MarkPart(string mark)
        {
            // The tags count toward the byte limit just as the emoji does. For a four-byte emoji
            // the part is 17 bytes of opening tags, 4 bytes of mark and 7 bytes of closing tag, 28
            // bytes in all.
            return "<size=150%><" + TextColour + ">" + mark + "</size>";
        }

        /// <summary>How many UTF-8 bytes a name under the mark may take. Zero when the building
        /// has no mark, so it has no name either.</summary>
        public static int NameBudget(string hutType)
        {
            var mark = MarkOf(hutType);
            // The tagged mark's bytes and two more single bytes come off MaxBytes; one of those
            // bytes matches the line break that For puts before the name. With the 28-byte part
            // above, 50 - 1 - 28 - 1 leaves 20 bytes for the name.
            return mark == null ? 0 : MaxBytes - 1 - Encoding.UTF8.GetByteCount(MarkPart(mark)) - 1;
        }

        /// <summary>The sign text of a building: its mark, and the name under it when one is given
        /// that holds no markup bracket or line break and fits the budget; empty for a building
        /// without a mark.</summary>
        /// <param name="hutType">The building's type.</param>
        /// <param name="name">The name to show under the mark, or null.</param>
        public static string For(string hutType, string name)
        {
            var mark = MarkOf(hutType);
            if (mark == null)
            {
                return "";
            }

            var mark2 = MarkPart(mark);
            // Trimming happens before the checks, so a name made only of spaces counts as none,
            // and the trimmed form is what gets measured and shown.
            var n = (name ?? "").Trim();
            // The budget is in UTF-8 bytes, not characters: a 20-byte budget takes twenty ASCII
            // letters but only ten two-byte letters such as "ø". A refused name is dropped without
            // notice, and the sign falls back to the mark alone.
            return n.Length > 0 && n.IndexOfAny(new[] { '<', '>', '\n', '\r' }) < 0
                   && Encoding.UTF8.GetByteCount(n) <= NameBudget(hutType)
                ? mark2 + "\n" + n
                : mark2;
        }

        /// <summary>True when the sign shows nothing (null, empty or only white space).</summary>
        public static bool IsEmpty(string signText)
        {
            return string.IsNullOrWhiteSpace(signText);
        }
    }
}
