/*
 * Takes over the game camera from the console in test worlds. Run strips an optional last screen
 * word, then sends the arguments to one handler: hut spot, at, move or orbit, follow, guiscale or
 * off. Each handler fills the shared static pose fields and calls TurnOn, which hooks Place to
 * Camera.onPreCull once and sets the HUD state. Place also runs after GameCamera.LateUpdate, so
 * the game's own pose is overwritten every frame. Place reads whichever mode flag is set
 * (following, then moving, else the fixed s_at and s_look), and Off clears the flags and shows the
 * HUD again. All state is static, so only one camera mode runs at a time and a new command
 * replaces the last.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// "vc_cam &lt;hut&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt;": in test worlds, puts the camera at that spot of the nearest
    /// hut of that kind - metres from its chest - with the HUD hidden, for taking a screenshot.
    /// "vc_cam follow &lt;settler name|job&gt; [distance [height [angle]]]": keeps it on that settler, angle
    /// degrees round them (0 in front, 90 to their right, 180 behind), distance m away, height m up,
    /// re-posed each rendered frame, turning with them. "vc_cam move ...": glides from one spot to another
    /// over `seconds`, starting and stopping gently; "vc_cam orbit &lt;X&gt; &lt;Z&gt; ...": goes round the spot at
    /// that radius and height, from one bearing to another. "vc_cam guiscale &lt;0.5 to 2&gt;" sets the game's
    /// GUI scale for this session, putting the saved setting back if the game wrote it; "guiscale back"
    /// loads the saved scale again. "vc_cam off" gives the camera back.
    /// </summary>
    internal sealed class CamCommand : ConsoleCommand
    {
        public override string Name => "vc_cam";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_cam <hut> <x> <y> <z> [<x> <y> <z>]' puts the camera at that spot" +
            " of the nearest hut of that kind (metres from its chest: x to its right, y up, z towards its door)," +
            " looking at the second spot (default: 1 m above the chest), with the HUD hidden;" +
            " 'vc_cam at <X> <Z> <x> <y> <z> [<x> <y> <z>]' the same from the ground at X Z of the world, facing" +
            " north (a design vc_stamp put up, which has no chest);" +
            " 'vc_cam follow <settler name|job|jobless|any|talking> [distance 6] [height 2] [angle 30]' keeps the" +
            " camera on the nearest such settler ('talking': whoever's small talk showed last;" +
            " angle 0 in front of them, 90 to their right, 180 behind), turning with them;" +
            " 'vc_cam move <X> <Z> <from x y z> <to x y z> <look x y z> [<look-to x y z>] <seconds>' glides from" +
            " the ground at X Z, 'vc_cam orbit <X> <Z> <radius> <height> <from deg> <to deg> <look height>" +
            " <seconds>' goes round it (0 north, 90 east), both starting and stopping gently, then holding;" +
            " a last word 'hud' (or 'tags') keeps the screen, with name tags and speech, and 'names'" +
            " only the name tags and speech bubbles; 'vc_cam guiscale X | back' sets the game's GUI scale" +
            " for this session; 'vc_cam off' gives the camera back";

        public override bool IsCheat => true;

        /// <summary>
        /// Whether Place poses the camera. Place and the Harmony postfix check it first, so turning
        /// off needs no unhooking.
        /// </summary>
        private static bool s_on;
        /// <summary>
        /// Set once the onPreCull handler is added. The handler is never removed, so this keeps
        /// TurnOn from adding it a second time.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Screen mode for the current run. Hidden sets the game's HUD-hidden flag, Names leaves
        /// the HUD up and lets CamNames hide all but tags and speech, and any other mode leaves the
        /// screen as it is.
        /// </summary>
        private static CamScreen s_screen;

        /// <summary>
        /// World-space camera spot and look point for the fixed modes; for a glide they are its
        /// start spot and start look.
        /// </summary>
        private static Vector3 s_at;
        private static Vector3 s_look;

        /// <summary>
        /// The followed settler. A destroyed Unity object compares equal to null, which Place takes
        /// to mean the settler is gone.
        /// </summary>
        private static Citizen s_follow;
        private static bool s_following;
        private static float s_distance;
        private static float s_height;
        private static float s_angle;
        /// <summary>
        /// Smoothed heading that the follow offset is built from. It eases towards the settler's
        /// heading instead of snapping to it.
        /// </summary>
        private static float s_yaw;
        /// <summary>
        /// Follow pose computed once per frame and reused by Place's second call in the same frame.
        /// </summary>
        private static Vector3 s_followAt;
        private static Vector3 s_followLook;
        /// <summary>
        /// Kept apart from s_follow so the "gone" message can still name the settler after the
        /// object is destroyed.
        /// </summary>
        private static string s_followName = "";
        /// <summary>
        /// Frame number of the last follow pose; it starts at -1 so the first frame always computes
        /// one.
        /// </summary>
        private static int s_poseFrame = -1;

        /// <summary>
        /// Glide and orbit parameters, set by Move and read by Place while s_moving is set.
        /// s_orbiting picks which set is used, and s_moveStart is in unscaled seconds.
        /// </summary>
        private static bool s_moving;
        private static bool s_orbiting;
        private static Vector3 s_origin;
        private static Vector3 s_atTo;
        private static Vector3 s_lookTo;
        private static float s_moveStart;
        private static float s_moveSeconds;
        private static float s_radius;
        private static float s_orbitHeight;
        private static float s_fromDeg;
        private static float s_toDeg;
        private static float s_lookHeight;

        /// <summary>
        /// Used in the smoothing factor 1 - exp(-TurnRate * dt). At 60 fps each frame closes about
        /// 4% of the heading gap, and about 92% of a steady gap closes in one second, whatever the
        /// frame rate.
        /// </summary>
        private const float TurnRate = 2.5f; // per second, exponential: the camera turns with them

        internal static bool IsOn => s_on;

        public override void Run(string[] args)
        {
            // A null argument array is treated as no arguments, so the checks below can read
            // Length.
            args = args ?? new string[0];
            s_screen = CamFollow.ScreenWord(args);
            // A trailing screen word is removed before any handler parses names or numbers, so
            // 'vc_cam follow farmer 4 names' is handled as 'follow farmer 4'.
            if (s_screen != CamScreen.Hidden)
            {
                args = args.Take(args.Length - 1).ToArray();
            }

            // guiscale and off are handled before the player is read, so they work with no local
            // player; only the other modes need one.
            if (args.Length > 0 && args[0].ToLowerInvariant() == "guiscale")
            {
                GuiScale(args);
                return;
            }

            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                Off();
                BuildCommand.Print("vc_cam: the camera is back");
                return;
            }

            Player p = Player.m_localPlayer;
            if (args.Length > 0 && args[0].ToLowerInvariant() == "follow")
            {
                Follow(p, args);
                return;
            }

            if (args.Length > 0 && args[0].ToLowerInvariant() == "at")
            {
                At(p, args);
                return;
            }

            if (args.Length > 0 && (args[0].ToLowerInvariant() == "move" || args[0].ToLowerInvariant() == "orbit"))
            {
                Move(p, args);
                return;
            }

            // Any other first word must name a hut type; a null from TypeByWord falls through to
            // the usage message.
            BuildingType type = args.Length > 0 ? DevHelpers.TypeByWord(args[0]) : null;
            if (p == null || type == null || ZNet.instance == null ||
                !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) || args.Length < 4)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam <hut> <x> <y> <z> [<x> <y> <z>]' or 'vc_cam off'");
                return;
            }

            // The hut's own transform, not its tier's centre: the nearest of that kind.
            ColonyBuilding b = ColonyBuilding.All
                .Where(x => x != null && x.IsValid && x.TypeId == type.Id)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
                .FirstOrDefault();
            if (b == null)
            {
                BuildCommand.Print($"vc_cam: no {type.Id} loaded here");
                return;
            }

            // Takes up to six numbers after the hut word. Unparsable ones become NaN so the check
            // below rejects them, four or five numbers are refused, and words past the sixth are
            // ignored.
            float[] v = args.Skip(1).Take(6).Select(a =>
                float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            if (v.Any(float.IsNaN) || (v.Length != 3 && v.Length != 6))
            {
                BuildCommand.Print("vc_cam: three numbers for the spot, and three more for where it looks");
                return;
            }

            // TransformPoint applies the hut's position, rotation and scale, so x, y and z follow
            // the hut's own axes. With no look point the camera aims at local (0, 1, 0) of the
            // hut.
            s_at = b.transform.TransformPoint(new Vector3(v[0], v[1], v[2]));
            s_look = b.transform.TransformPoint(v.Length == 6 ? new Vector3(v[3], v[4], v[5]) : Vector3.up);
            // Clearing follow and move makes Place use s_at and s_look as a fixed pose.
            s_follow = null;
            s_following = false;
            s_moving = false;
            TurnOn();
            // Only the first eight characters of the id are shown; Math.Min keeps Substring in
            // range for shorter ids.
            BuildCommand.Print($"vc_cam: the camera at ({v[0]:0.##}, {v[1]:0.##}, {v[2]:0.##}) of the {type.Id} {b.Id.Substring(0, Math.Min(8, b.Id.Length))} (level {b.Level})");
        }

        /// <summary>Put the camera somewhere and turn the HUD off (the screenshot command's way); pure wiring.</summary>
        internal static void LookFrom(Vector3 at, Vector3 look)
        {
            s_at = at;
            s_look = look;
            s_follow = null;
            s_following = false;
            s_moving = false;
            // Always Hidden, whatever screen word the last vc_cam command used.
            s_screen = CamScreen.Hidden;
            TurnOn();
        }

        /// <summary>Hook the camera: before each camera culls, the rig is posed.</summary>
        private static void TurnOn()
        {
            s_on = true;

            if (!s_hooked)
            {
                Camera.onPreCull += Place;
                s_hooked = true;
            }

            if (Hud.instance != null)
            {
                // Only Hidden sets the game's user-hidden flag. In Names mode the HUD stays up and
                // CamNames deactivates parts of it instead.
                Hud.instance.m_userHidden = s_screen == CamScreen.Hidden;
            }

            // "names": the screen off but for the name tags and the speech bubbles
            if (s_screen == CamScreen.Names)
            {
                CamNames.TurnOn();
                // CamNames.On is false here when its first pass failed and turned itself off, so
                // the summary prints only when names mode really took effect.
                if (CamNames.On)
                {
                    BuildCommand.Print($"vc_cam: names only: {CamNames.Describe()}");
                }
            }
            else
            {
                // Any other mode shows again what an earlier names run hid; TurnOff does nothing
                // if names mode was not on.
                CamNames.TurnOff();
            }
        }

        /// <summary>"vc_cam guiscale &lt;0.5 to 2&gt; | back" - sets the game's GUI scale for this session; test
        /// worlds only. If the game wrote the new scale to its saved settings, the saved one is put back.
        /// (The game's Options slider goes up to 1.15.) `back` gives the saved scale back for this session.</summary>
        private static void GuiScale(string[] args)
        {
            const string key = "GuiScale";

            // The saved scale is read before anything changes, so it can be compared and written
            // back after SetScale. With no saved key it reads as 1.
            float scale = PlatformPrefs.GetFloat(key, 1f);

            // back reloads the saved scale and is allowed outside test worlds; it takes no value.
            if (args.Length > 1 && args[1].ToLowerInvariant() == "back")
            {
                GuiScaler.LoadGuiScale();
                BuildCommand.Print($"vc_cam: the GUI back at its saved scale {scale:0.##}");
                return;
            }

            // A scale that is unparsable or outside 0.5 to 2 is refused with the usage line.
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) ||
                args.Length < 2 ||
                !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                value < 0.5f || value > 2f)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam guiscale <0.5 to 2>' (the game's slider goes to 1.15) or 'vc_cam guiscale back'");
                return;
            }

            // Key presence is compared as well as the value, so a newly created key counts as
            // written even if it holds the same number.
            bool hadKey = PlatformPrefs.HasKey(key);
            GuiScaler.SetScale(value);
            string put = "";
            // For example, with 1.0 saved, 'guiscale 1.5' makes the prefs read 1.5 if the game
            // wrote them. Then 1.0 is written back and saved, so the new scale lasts only for this
            // session.
            if (!Mathf.Approximately(PlatformPrefs.GetFloat(key, 1f), scale) || hadKey != PlatformPrefs.HasKey(key))
            {
                PlatformPrefs.SetFloat(key, scale);
                PlatformPrefs.Save();
                put = " (the game had written it: put back)";
            }

            BuildCommand.Print($"vc_cam: the GUI at scale {value:0.##} for this session; the saved setting stays {scale:0.##}{put}");
        }

        /// <summary>"vc_cam at &lt;X&gt; &lt;Z&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt; [&lt;look x y z&gt;]" - the camera at that spot of the ground at that
        /// place in the world (metres from it), turned to look somewhere else from there
        /// (default: 1 m above the ground), with the HUD off; test worlds only. For a design "vc_stamp"
        /// put up (a .blp with no chest to point "vc_cam" at).</summary>
        private static void At(Player p, string[] args)
        {
            // Skip(1) drops 'at'. Five numbers are X, Z and the offset, or eight with a look
            // point.
            float[] v = args.Skip(1).Take(8).Select(a =>
                float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            if (p == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) ||
                v.Any(float.IsNaN) || (v.Length != 5 && v.Length != 8))
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam at <X> <Z> <x> <y> <z> [<x> <y> <z>]'");
                return;
            }

            // The offsets use the world's axes from the ground point, turned by no building.
            Vector3 ground = new Vector3(v[0], 0f, v[1]);
            // The ground height at X Z replaces the 0, so the y offsets are metres above the
            // terrain there.
            ground.y = ZoneSystem.instance.GetGroundHeight(ground);
            s_at = ground + new Vector3(v[2], v[3], v[4]);
            s_look = ground + (v.Length == 8 ? new Vector3(v[5], v[6], v[7]) : Vector3.up);
            s_follow = null;
            s_following = false;
            s_moving = false;
            TurnOn();
            BuildCommand.Print($"vc_cam: the camera at ({v[2]:0.##}, {v[3]:0.##}, {v[4]:0.##}) from the ground at ({v[0]:0.#}, {v[1]:0.#})");
        }

        /// <summary>"vc_cam move &lt;X&gt; &lt;Z&gt; ..." - gliding between two spots, or "vc_cam orbit &lt;X&gt; &lt;Z&gt;
        /// &lt;radius&gt; &lt;height&gt; &lt;from deg&gt; &lt;to deg&gt; &lt;look height&gt; &lt;seconds&gt;" - going round the spot at that radius
        /// and height, from one bearing to the other (0 north, 90 east); both start and stop gently, then
        /// hold. Test worlds.</summary>
        private static void Move(Player p, string[] args)
        {
            bool orbit = args[0].ToLowerInvariant() == "orbit";
            // Capping the count at 17 still leaves any over-long input at a count no valid form
            // has, so it is refused.
            float[] v = args.Skip(1).Take(17).Select(a =>
                float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            // move: X Z, from, to, look, [look-to,] seconds. orbit: X Z, five numbers, seconds
            bool five = orbit ? v.Length == 8 : (v.Length == 12 || v.Length == 15);
            // Seconds must be above zero, since Place divides the elapsed time by it.
            if (p == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) ||
                v.Any(float.IsNaN) || !five || v[v.Length - 1] <= 0f)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam move <X> <Z> <from x y z> <to x y z> <look x y z>" +
                                   " [<look-to x y z>] <seconds>' or 'vc_cam orbit <X> <Z> <radius> <height> <from deg>" +
                                   " <to deg> <look height> <seconds>'");
                return;
            }

            Vector3 ground = new Vector3(v[0], 0f, v[1]);
            ground.y = ZoneSystem.instance.GetGroundHeight(ground);
            s_origin = ground;
            s_orbiting = orbit;
            // The last number is always the seconds, in either form.
            s_moveSeconds = v[v.Length - 1];
            if (orbit)
            {
                s_radius = v[2];
                s_orbitHeight = v[3];
                s_fromDeg = v[4];
                s_toDeg = v[5];
                s_lookHeight = v[6];
            }
            else
            {
                s_at = ground + new Vector3(v[2], v[3], v[4]);
                s_atTo = ground + new Vector3(v[5], v[6], v[7]);
                s_look = ground + new Vector3(v[8], v[9], v[10]);
                // Without a look-to point the look stays put, since lerping a point to itself
                // gives the same point.
                s_lookTo = v.Length == 15 ? ground + new Vector3(v[11], v[12], v[13]) : s_look;
            }

            s_follow = null;
            s_following = false;
            s_moving = true;
            // Unscaled time keeps the glide's length fixed when the game's time scale changes.
            s_moveStart = Time.unscaledTime;
            TurnOn();
            BuildCommand.Print(orbit
                ? $"vc_cam: going round ({v[0]:0.#}, {v[1]:0.#}) at {s_radius:0.#} m from {s_fromDeg:0} to {s_toDeg:0} degrees over {s_moveSeconds:0.#} s"
                : $"vc_cam: gliding from ({v[2]:0.##}, {v[3]:0.##}, {v[4]:0.##}) to ({v[5]:0.##}, {v[6]:0.##}, {v[7]:0.##}) from the ground at ({v[0]:0.#}, {v[1]:0.#}) over {s_moveSeconds:0.#} s");
        }

        /// <summary>"vc_cam follow &lt;word&gt; [distance [height [angle]]]" - keeps the camera on that settler;
        /// test worlds only. The word is "talking", "any", "jobless" or a job name, on its own or at the
        /// start of the settler's name (case insensitive). Angle 0 is in front of them, 90 to their right,
        /// 180 behind.</summary>
        private static void Follow(Player p, string[] args)
        {
            // args[1] is the settler word, and the numbers start at args[2].
            if (p == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) || args.Length < 2)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam follow <settler name|job> [distance] [height] [angle]'");
                return;
            }

            // At most three numbers are read; each missing one takes its default below.
            float[] v = args.Skip(2).Take(3).Select(a =>
                float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            if (v.Any(float.IsNaN))
            {
                BuildCommand.Print("vc_cam: the distance, height and angle are numbers (metres, metres, degrees)");
                return;
            }

            // For 'talking' the last speaker is used however far away they are; any other word
            // picks the matching citizen nearest the player.
            Citizen target = CamFollow.FollowsLastSpeaker(args[1])
                // whoever the small talk last showed
                ? SettlerWords.LastSpeaker
                : Citizen.All
                    .Where(x => x != null && CamFollow.Matches(args[1], x.CitizenName, x.Record.Job))
                    .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
                .FirstOrDefault();
            // A null last speaker also lands here.
            if (target == null)
            {
                BuildCommand.Print($"vc_cam: no settler called or working as '{args[1]}' is loaded here");
                return;
            }

            s_follow = target;
            s_following = true;
            s_moving = false;
            s_followName = target.CitizenName;
            // The defaults are 6 m away, 2 m up and 30 degrees round from their front.
            s_distance = v.Length > 0 ? v[0] : 6f;
            s_height = v.Length > 1 ? v[1] : 2f;
            s_angle = v.Length > 2 ? v[2] : 30f;
            // Starting the smoothed yaw at their current heading avoids a swing from an old value
            // on the first frame.
            s_yaw = target.transform.eulerAngles.y;
            TurnOn();
            CitizenRecord r = target.Record;

            // This note prints only in Whole mode; Names mode prints its own summary from TurnOn.
            if (s_screen == CamScreen.Whole)
            {
                BuildCommand.Print("vc_cam: the screen stays, with name tags and speech");
            }

            BuildCommand.Print($"vc_cam: following {r.Name} ({(string.IsNullOrEmpty(r.Job) ? "jobless" : r.Job)}, {Localization.instance.Localize(r.Status ?? "")}) " +
                               $"{Vector3.Distance(target.transform.position, p.transform.position):0} m away, " +
                               $"from {s_distance:0.#} m, {s_height:0.#} m up, at {s_angle:0} degrees");
        }

        /// <summary>Back to the player's camera. Safe to call when the command wasn't used; pure wiring.</summary>
        public static void Off()
        {
            // Returns at once when the camera is not in use, so no HUD state is touched.
            if (!s_on)
            {
                return;
            }

            s_on = false;
            s_follow = null;
            s_following = false;
            s_moving = false;
            // Names mode is ended too, so the parts it hid come back. The onPreCull hook stays,
            // and Place returns at its first check.
            CamNames.TurnOff();

            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = false;
            }
        }

        /// <summary>Poses the game camera at the chosen spot, looking at the chosen point.</summary>
        private static void Place(Camera camera)
        {
            if (!s_on)
            {
                return;
            }

            // With no local player, such as after leaving the world, the camera mode ends itself.
            if (Player.m_localPlayer == null)
            {
                Off();
                return;
            }

            // onPreCull fires for every camera, so only the game camera's object is posed.
            if (camera == null || GameCamera.instance == null || camera.gameObject != GameCamera.instance.gameObject)
            {
                return;
            }

            // The fixed pose is the default; the follow and move branches below replace it.
            Vector3 at = s_at;
            Vector3 look = s_look;
            if (s_following)
            {
                // Unity's == reports a destroyed settler as null, so unloading or death ends the
                // follow.
                if (s_follow == null)
                {
                    BuildCommand.Print($"vc_cam: {s_followName} is gone (unloaded or dead); the camera is back");
                    Off();
                    return;
                }

                // once per frame: this runs both before culling and after the game's LateUpdate
                if (s_poseFrame != Time.frameCount)
                {
                    s_poseFrame = Time.frameCount;
                    Vector3 origin = s_follow.transform.position;
                    // LerpAngle takes the short way round: going from 350 to 10 degrees turns 20
                    // degrees, not 340.
                    s_yaw = Mathf.LerpAngle(s_yaw, s_follow.transform.eulerAngles.y,
                        1f - Mathf.Exp(-TurnRate * Time.deltaTime));
                    // The offset is built from the smoothed yaw, not the settler's current
                    // heading, so a quick turn swings the camera gradually.
                    Vec3 offset = CamFollow.Offset(s_yaw, s_distance, s_height, s_angle);
                    s_followAt = origin + new Vector3(offset.X, offset.Y, offset.Z);
                    if (ZoneSystem.instance != null)
                    {
                        // The camera spot is kept at least 0.5 m above the ground height beneath
                        // it.
                        s_followAt.y = Mathf.Max(s_followAt.y, ZoneSystem.instance.GetGroundHeight(s_followAt) + 0.5f);
                    }
                    s_followLook = origin + Vector3.up * 1.2f; // their chest, more or less
                }

                at = s_followAt;
                look = s_followLook;
            }
            else if (s_moving)
            {
                // t is 0 at the start and 1 after the given seconds, and it keeps growing after
                // that because it is not clamped here. For example, 2 s into a 4 s glide, t is
                // 0.5.
                float t = (Time.unscaledTime - s_moveStart) / s_moveSeconds;
                if (s_orbiting)
                {
                    Vec3 offset = CamPath.Orbit(s_radius, s_orbitHeight, s_fromDeg, s_toDeg, t);
                    at = s_origin + new Vector3(offset.X, offset.Y, offset.Z);
                    look = s_origin + Vector3.up * s_lookHeight;
                }
                else
                {
                    // LerpUnclamped receives the eased t, so the ease's output alone decides where
                    // the camera stands, including after t passes 1.
                    at = Vector3.LerpUnclamped(s_at, s_atTo, CamPath.Ease(t));
                    look = Vector3.LerpUnclamped(s_look, s_lookTo, CamPath.Ease(t));
                }
            }

            camera.transform.position = at;
            Vector3 aim = look - at;
            // An aim shorter than 1 cm gives LookRotation no usable direction, so the rotation is
            // left as it was.
            if (aim.sqrMagnitude > 0.0001f)
            {
                camera.transform.rotation = Quaternion.LookRotation(aim);
            }
        }

        /// <summary>After the game's own LateUpdate: it's the one that computes the camera's pose and hands
        /// it to the camera, so posing the rig here is the last word.</summary>
        [HarmonyPatch]
        private static class AfterTheGameHook
        {
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            [HarmonyPostfix]
            private static void AfterTheGame(GameCamera __instance)
            {
                // Returns when the mode is off, so the game's own pose stands.
                if (!s_on || __instance == null)
                {
                    return;
                }

                Camera c = __instance.GetComponent<Camera>();
                if (c != null)
                {
                    // Posing here and again before culling overwrites the pose the game's
                    // LateUpdate just set, before anything renders.
                    Place(c);
                }
            }
        }
    }
}
