/*
 * Console command for testing the mod's texts in other languages: sets the game up in a language
 * as the Language setting does, puts pseudolocalized English in place of every text of the mod so
 * windows show what grows too long and what escaped translation, or runs Jotunn's own re-apply of
 * the mod's texts that the main menu makes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// The mod's texts in other languages.
    ///
    /// Usage:
    ///   vc_lang &lt;language&gt;                      the game set up in that language, as the Language setting does
    ///   vc_lang pseudo [accented|cyrillic|cjk]  every text of the mod in pseudolocalized English
    ///   vc_lang reapply                         Jotunn's re-apply of the mod's texts, as on the main menu
    /// </summary>
    internal sealed class LangCommand : ConsoleCommand
    {
        public override string Name => "vc_lang";

        public override string Help =>
            "VikingColonies: 'vc_lang <language>' sets the game up in that language (English, German, Spanish, Russian, " +
            "Chinese, ...); 'vc_lang pseudo [accented|cyrillic|cjk]' shows every text of the mod in pseudolocalized " +
            "English, longer, to find the texts cut or left untranslated; 'vc_lang reapply' runs Jotunn's re-apply of " +
            "the mod's texts that the main menu makes";

        public override bool IsCheat => true;

        public override List<string> CommandOptionList()
        {
            return new List<string>(Translations.Languages) { "pseudo", "reapply" };
        }

        public override void Run(string[] args)
        {
            var localization = Localization.instance;
            if (args == null || args.Length == 0 || localization == null)
            {
                BuildCommand.Print("vc_lang: <language> | pseudo [accented|cyrillic|cjk] | reapply");
                return;
            }
            string verb = args[0].ToLowerInvariant();
            if (verb == "pseudo")
            {
                var script = PseudoScript.Accented;
                if (args.Length > 1 && !Enum.TryParse(args[1], true, out script))
                {
                    BuildCommand.Print("vc_lang: pseudo takes accented, cyrillic or cjk");
                    return;
                }
                var english = Translations.EnglishTexts;
                if (english == null) { BuildCommand.Print("vc_lang: no English texts to make it from"); return; }
                foreach (var text in english) localization.AddWord(text.Key, PseudoText.Make(text.Value, script));
                BuildCommand.Print($"vc_lang: {english.Count} texts in pseudo {script.ToString().ToLowerInvariant()}");
                return;
            }
            if (verb == "reapply")
            {
                // Jotunn's own method, found by name as the start-up check names it.
                var manager = AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                var reapply = manager != null ? AccessTools.Method(manager, "LoadAndSetupModLanguages") : null;
                var instance = manager != null ? AccessTools.Property(manager, "Instance")?.GetValue(null) : null;
                if (reapply == null) { BuildCommand.Print("vc_lang: Jotunn's re-apply isn't there"); return; }
                reapply.Invoke(reapply.IsStatic ? null : instance, new object[reapply.GetParameters().Length]);
                BuildCommand.Print("vc_lang: Jotunn's texts applied again");
                return;
            }
            // Anything else is a language name, set up as the Language setting does.
            bool set = localization.SetupLanguage(args[0]);
            BuildCommand.Print(set ? "vc_lang: the game is in " + localization.GetSelectedLanguage() : "vc_lang: " + args[0] + " couldn't be set up");
        }
    }
}
