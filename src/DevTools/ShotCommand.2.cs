using System;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// vc_shot, for investigating test worlds: save a screenshot of the game, so a look at the world is a
    /// file to open rather than a moment to catch. The pictures go in a folder of their own and only the
    /// newest are kept.
    internal sealed class ShotCommand : ConsoleCommand
    {
        public override string Name => "vc_shot";
        public override string Help => "VikingColonies (test worlds): 'vc_shot [label]' saves a screenshot "
                                      + "into BepInEx/VikingColonies/shots (the newest 60 are kept, and "
                                      + "every one of the last day), without the test-run banner ('vc_shot "
                                      + "banner [label]' keeps it in, to check the banner itself); "
                                      + "'vc_shot keep <count>' keeps more until the game closes (a long "
                                      + "picture run; at most 500)";
        public override bool IsCheat => true;

        /// How many pictures are kept; 'vc_shot keep <count>' changes it until the game closes. Which ones
        /// go is in logic (ShotFile).
        private static int s_keep = 60;

        /// The folder the pictures go into (created when the first one's saved).
        public static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies", "shots");

        public override void Run(string[] args)
        {
            // Only exactly "keep" and a whole number; "keep" with anything else is taken as a
            // label.
            if (args != null && args.Length == 2 && args[0].ToLowerInvariant() == "keep"
                && int.TryParse(args[1], out var asked))
            {
                s_keep = ShotFile.ClampKeep(asked);
                BuildCommand.Print($"vc_shot: the newest {s_keep} pictures are kept until the game closes");
                return;
            }
            var banner = args != null && args.Length > 0 && string.Equals(args[0], "banner", StringComparison.OrdinalIgnoreCase);
            // The words become one label joined by dashes; "banner" stays in it too.
            var label = args != null && args.Length > 0 ? string.Join("-", args) : null;
            Save(label, banner);
        }

        /// Saves one screenshot now and returns where, or null when it failed (and says why).
        internal static string Save(string label, bool banner = false)
        {
            try
            {
                // Created here, so the folder only exists once a first picture has been asked for.
                Directory.CreateDirectory(Folder);
                // The one being saved is the extra one.
                foreach (var name in ShotFile.Oldest(Directory.GetFiles(Folder, "*.png").Select(Path.GetFileName),
                                                     s_keep - 1, DateTime.Now))
                    File.Delete(Path.Combine(Folder, name));
                var path = Path.Combine(Folder, ShotFile.Name(DateTime.Now, label));
                // The test-run banner is shown only when asked for (banner = true), else hidden for the picture.
                if (banner) RunBanner.ShowForPicture(); else RunBanner.HideForPicture();
                // Unity writes the file at the end of the frame, so the path is returned before it
                // exists, and a later write failure isn't caught here.
                ScreenCapture.CaptureScreenshot(path);
                BuildCommand.Print("vc_shot: saving " + path);
                return path;
            }
            catch (Exception e)
            {
                BuildCommand.Print("vc_shot: couldn't save a screenshot: " + e.Message);
                return null;
            }
        }

        /// Raises the number of pictures kept (clamped), never lowers it.
        internal static void KeepAtLeast(int keep) { s_keep = Math.Max(s_keep, ShotFile.ClampKeep(keep)); }
    }
}
