/*
 * Saves screenshots for a run into a fixed folder under BepInEx and prunes that folder before each
 * one. ShotFile picks which old files go, given how many to keep and the current time, and it
 * names the new file from the time and a label. The keep count is a static field, so a raised
 * limit lasts until the game closes. Other code can raise it through KeepAtLeast but never lower
 * it.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_shot: a screenshot into BepInEx/VikingColonies/shots for a change to be
    /// checked against, without pressing a key in the game window. The newest 60 are
    /// kept - a long picture run passes 'vc_shot keep &lt;count&gt;' instead - and every
    /// shot of the last day besides.
    /// </summary>
    internal sealed class ShotCommand : ConsoleCommand
    {
        /// <summary>
        /// Not stored anywhere, so every launch starts again at 60.
        /// </summary>
        static int s_keep = 60;

        public override string Name => "vc_shot";

        public override string Help => "VikingColonies (test worlds): 'vc_shot [label]' saves a screenshot into BepInEx/VikingColonies/shots (the newest 60 are kept, and every "
            + "one of the last day), without the test-run banner ('vc_shot banner [label]' keeps it in, to check the banner itself); 'vc_shot keep <count>' keeps more until the game "
            + "closes (a long picture run; at most 500)";

        public override bool IsCheat => true;

        public static string Folder => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies", "shots");

        /// <summary>
        /// The words given become the file's label. The test-run banner is left out of
        /// the picture unless the first word is 'banner'.
        /// </summary>
        public override void Run(string[] args)
        {
            // Only exactly two words, the second a whole number, count as 'keep'; 'vc_shot keep
            // many' falls through and is saved as a shot labelled 'keep-many'.
            if (args != null && args.Length == 2 && args[0].ToLowerInvariant() == "keep" && int.TryParse(args[1], out var requested))
            {
                s_keep = Core.ShotFile.ClampKeep(requested);
                BuildCommand.Print("vc_shot: the newest " + s_keep + " pictures are kept until the game closes");
                return;
            }
            var withBanner = args != null && args.Length > 0 && string.Equals(args[0], "banner", StringComparison.OrdinalIgnoreCase);
            // All the words join with dashes into the label, 'banner' included: 'vc_shot banner
            // door check' keeps the banner and is labelled 'banner-door-check'.
            Save(args != null && args.Length > 0 ? string.Join("-", args) : null, withBanner);
        }

        internal static string Save(string label, bool banner = false)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Old shots are cleared before the capture, leaving room for this one.
                foreach (var dead in Core.ShotFile.Oldest(Directory.GetFiles(Folder, "*.png").Select(Path.GetFileName), s_keep - 1, DateTime.Now))
                {
                    File.Delete(Path.Combine(Folder, dead));
                }
                var file = Path.Combine(Folder, Core.ShotFile.Name(DateTime.Now, label));
                // The banner is shown or hidden before the capture so that this picture gets the
                // choice.
                if (banner)
                {
                    RunBanner.ShowForPicture();
                }
                else
                {
                    RunBanner.HideForPicture();
                }
                // Unity writes the file at the end of the frame, not inside this call, so the path
                // returned may not exist yet; that is why the message says 'saving'.
                UnityEngine.ScreenCapture.CaptureScreenshot(file);
                BuildCommand.Print("vc_shot: saving " + file);
                return file;
            }
            catch (Exception e)
            {
                // Any failure, from creating the folder to the capture call, is printed and
                // answered with null rather than thrown.
                BuildCommand.Print("vc_shot: couldn't save a screenshot: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Keep at least this many from now on.
        /// </summary>
        internal static void KeepAtLeast(int keep)
        {
            // This only raises the count: with 200 kept, KeepAtLeast(100) leaves it at 200.
            s_keep = Math.Max(s_keep, Core.ShotFile.ClampKeep(keep));
        }
    }
}
