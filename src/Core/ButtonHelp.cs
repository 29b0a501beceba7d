/*
 * Keeps one table of help tips for the mod's buttons and the look-ups that read it, so the words a
 * button shows and the tip that explains it are changed in one place. Every entry is keyed by a
 * string id from the constants below, and callers ask by id rather than by the words on the
 * button. Several buttons share the same shown words, so an id is the only key that tells them
 * apart. The take-down helpers pick both the tip id and the words a twice-pressed take-down button
 * wears, so the button and its tip stay in step.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// One long tip for each button that needs explaining. The name the player sees goes in <paramref name="Token"/>;
    /// the place in the book that says the same thing in full goes in <paramref name="Topic"/>. Kept here together so
    /// the two cannot drift: when a button changes, its tip changes beside it.
    ///
    /// <paramref name="PressedTokens"/> names the words the button wears after it has been pressed once. A button this
    /// mod twice-presses to carry out - <c>takedown</c>, <c>house_stop</c>, <c>send_away</c>, <c>recall_settler</c> -
    /// puts those words on the button itself. So those <em>button</em> tips are not simply the name
    /// the player sees, because by the time there is anything to tip over the name has changed: the same button says
    /// <c>$vc_takedown</c> as often as it says <c>$vc_takedown_sure</c>, and lists every word here - armed or not.
    /// </summary>
    public static class ButtonHelp
    {
        public const int MostCharacters = 140;

        public const int MostHeadingCharacters = 24;

        public const string Alarm = "alarm";
        public const string HandOver = "handover";
        public const string HandOverHut = "handover_hut";
        public const string RecallSettler = "recall_settler";
        public const string SendAway = "send_away";
        public const string DoFirst = "do_first";
        public const string SetAside = "set_aside";
        public const string Hire = "hire";
        public const string Fire = "fire";
        public const string AutoHire = "autohire";
        public const string RecallHut = "recall_hut";
        public const string TakeRest = "take_rest";
        public const string WoodLimit = "wood_limit";
        public const string Post = "post";
        public const string PostNext = "post_next";
        public const string Orders = "orders";
        public const string Role = "role";
        public const string TakeDown = "takedown";
        public const string HouseStop = "house_stop";
        public const string StockStep = "stock_step";
        public const string StockRemove = "stock_remove";
        public const string FieldLeave = "field_leave";
        public const string FeastLay = "feast_lay";
        public const string FeastCancel = "feast_cancel";
        public const string ShowMe = "show_me";
        public const string YoursHugin = "yours_hugin";
        public const string YoursWords = "yours_words";
        public const string YoursTalk = "yours_talk";
        public const string YoursDeath = "yours_death";
        public const string YoursSize = "yours_size";
        public const string YoursLanguage = "yours_language";

        /// <summary>The tip id of a take-down button, by whether it stands on a house.</summary>
        public static string TakeDownTip(bool house)
        {
            // A take-down on a house uses the house_stop entry and any other uses takedown. Both
            // entries list their armed "_sure" words, so the tip still applies after the first
            // press has changed the button.
            return house ? HouseStop : TakeDown;
        }

        /// <summary>
        /// The words a take-down button wears, by what it is and what the player has last done to it. One place, so a
        /// renamed command changes its button and the tip that describes it together.
        /// </summary>
        public static string TakeDownLabel(bool house, bool armed)
        {
            // The label follows the same split as the tip id, with the "$" catalogue prefix and
            // "_sure" once armed. For example, house true and armed true gives
            // "$vc_house_stop_sure", which is the pressed word of the house_stop entry in All.
            if (!house)
                return armed ? "$vc_takedown_sure" : "$vc_takedown";
            return armed ? "$vc_house_stop_sure" : "$vc_house_stop";
        }

        /// <summary>
        /// Ids are unique in this list, but shown words are not. HandOver and HandOverHut both show
        /// vc_handover, RecallSettler and RecallHut both show vc_recall, and StockStep and
        /// YoursSize both show "+". That is why look-ups go by id. The trailing arrays hold the
        /// other words a button can wear once it has been pressed or switched.
        /// </summary>
        public static readonly IReadOnlyList<ButtonTip> All = new[]
        {
            new ButtonTip(Alarm, "vc_alarm_sound", "vc_tip_alarm", "vc_tip_alarm_topic",
                new[] { "vc_alarm_clear" }),
            new ButtonTip(HandOver, "vc_handover", "vc_tip_handover"),
            new ButtonTip(HandOverHut, "vc_handover", "vc_tip_handover_hut"),
            new ButtonTip(RecallSettler, "vc_recall", "vc_tip_recall_settler", "vc_recall",
                new[] { "vc_recall_who", "vc_bring_back_who" }),
            new ButtonTip(SendAway, "vc_send_away", "vc_tip_send_away", "vc_send_away",
                new[] { "vc_send_away_sure" }),
            new ButtonTip(ShowMe, "vc_showme", "vc_tip_showme"),
            new ButtonTip(DoFirst, "vc_order_do_first", "vc_tip_do_first"),
            new ButtonTip(SetAside, "vc_order_set_aside", "vc_tip_set_aside", "vc_tip_set_aside_topic",
                new[] { "vc_order_resume" }),
            new ButtonTip(Hire, "vc_hire", "vc_tip_hire"),
            new ButtonTip(Fire, "vc_fire", "vc_tip_fire"),
            new ButtonTip(AutoHire, "vc_autohire_on", "vc_tip_autohire", "vc_tip_autohire_topic",
                new[] { "vc_autohire_off" }),
            new ButtonTip(RecallHut, "vc_recall", "vc_tip_recall_hut"),
            new ButtonTip(TakeRest, "vc_stock_take_rest_on", "vc_tip_take_rest", "vc_tip_take_rest_topic",
                new[] { "vc_stock_take_rest_off" }),
            new ButtonTip(WoodLimit, "vc_wood_limit_none", "vc_tip_wood_limit", "vc_tip_wood_limit_topic",
                new[] { "vc_wood_limit" }),
            new ButtonTip(Post, "vc_post_back", "vc_tip_post", "vc_tip_post_topic"),
            new ButtonTip(PostNext, "vc_gpost_next", "vc_tip_gpost_next"),
            new ButtonTip(Orders, "vc_orders_patrol", "vc_tip_orders", "vc_tip_orders_topic",
                new[] { "vc_orders_hold" }),
            new ButtonTip(Role, "vc_role_warrior", "vc_tip_role", "vc_tip_role_topic",
                new[] { "vc_role_archer" }),
            new ButtonTip(TakeDown, "vc_takedown", "vc_tip_takedown", "vc_takedown",
                new[] { "vc_takedown_sure" }),
            new ButtonTip(HouseStop, "vc_house_stop", "vc_tip_house_stop", "vc_house_stop",
                new[] { "vc_house_stop_sure" }),
            new ButtonTip(StockStep, "+", "vc_tip_stock_step", "vc_tip_stock_step_topic"),
            new ButtonTip(StockRemove, "×", "vc_tip_stock_remove", "vc_tip_stock_remove_topic"),
            new ButtonTip(FieldLeave, "vc_field_leave", "vc_tip_field_leave", "vc_tip_field_leave_topic"),
            new ButtonTip(FeastLay, "vc_feast_lay", "vc_tip_feast_lay"),
            new ButtonTip(FeastCancel, "vc_feast_cancel", "vc_tip_feast_cancel", "vc_tip_feast_cancel_topic"),
            new ButtonTip(YoursHugin, "vc_yours_hugin", "vc_tip_yours_hugin"),
            new ButtonTip(YoursWords, "vc_yours_words", "vc_tip_yours_words"),
            new ButtonTip(YoursTalk, "vc_yours_talk", "vc_tip_yours_talk"),
            new ButtonTip(YoursDeath, "vc_yours_death_screen", "vc_tip_yours_death", "vc_yours_death",
                new[] { "vc_yours_death_chat" }),
            new ButtonTip(YoursSize, "+", "vc_tip_yours_size", "vc_yours_size"),
            new ButtonTip(YoursLanguage, "vc_yours_game", "vc_tip_yours_language", "vc_yours_language"),
        };

        /// <summary>Looked up by id rather than casting a button to find its own text.</summary>
        public static string TokenFor(string id)
        {
            // This is a linear search that returns the first entry with the id. Because ids are
            // unique in All, that entry is the only match. An unknown or null id matches no entry
            // and returns null, so callers must handle a missing token.
            foreach (var button in All)
                if (button.Id == id) return button.Token;
            return null;
        }

        public static string TopicFor(string id)
        {
            // This works the same way as TokenFor, walking All by id and returning null when no
            // entry carries the id.
            foreach (var button in All)
                if (button.Id == id) return button.Topic;
            return null;
        }
    }
}
