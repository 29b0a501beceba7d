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

namespace VikingColonies.DevTools
{
    // "vc_cam bed 5 1.6 1.5" puts the camera there: 5 metres to the right of the nearest bed's chest, 1.6 up and
    // 1.5 towards its door. It looks at a point 1 m above the chest. "vc_cam bed 5 1.6 1.5 0 2.1 0" picks another
    // aim. "vc_cam follow stonecutter" keeps it on the nearest stonecutter and turns with it. With
    // "vc_cam follow <name> 6 3 30" the camera is 6 m away and 3 m up, 30 degrees round from the settler's front
    // towards the right (90 is to the right, 180 behind). A last word "hud" keeps the screen, name tags and speech
    // included. "vc_cam off" gives the camera back. Test worlds only.
    internal sealed class CamCommand : ConsoleCommand
    {
        private const float TurnRate = 2.5f;

        private static bool s_on;
        private static bool s_hooked;
        // Keep the screen (the sign, a bubble) while the camera is there: `vc_cam follow <name> hud`.
        private static bool s_keepHud;
        private static Vector3 s_at;
        private static Vector3 s_look;
        private static Citizen s_follow;
        private static string s_followName = "";
        private static bool s_following;
        private static float s_distance;
        private static float s_height;
        private static float s_angle;
        private static float s_yaw;
        private static Vector3 s_followAt;
        private static Vector3 s_followLook;
        // The frame the follow pose was last worked out in. Place runs from GameCamera.LateUpdate and from
        // Camera.onPreCull, so it can run more than once per frame. The pose is only moved on once per frame.
        private static int s_poseFrame = -1;

        public override string Name => "vc_cam";
        public override string Help => "VikingColonies (test worlds): "
            + "'vc_cam <hut> <x> <y> <z> [<x> <y> <z>]' puts the camera at that spot of the nearest hut of that kind "
            + "(metres from its chest: x to its right, y up, z towards its door), looking at the second spot "
            + "(default: 1 m above the chest), with the HUD hidden; "
            + "'vc_cam at <X> <Z> <x> <y> <z> [<x> <y> <z>]' the same from the ground at X Z of the world, facing "
            + "north (a design vc_stamp put up, which has no chest); "
            + "'vc_cam follow <settler name|job|jobless|any|talking> [distance 6] [height 2] [angle 30]' keeps the "
            + "camera on the nearest such settler ('talking': whoever's small talk showed last; angle 0 in front of "
            + "them, 90 to their right, 180 behind), turning with them; a last word 'hud' (or 'tags') keeps the screen, "
            + "with name tags and speech; "
            + "'vc_cam off' gives the camera back";
        public override bool IsCheat => true;

        internal static bool IsOn => s_on;

        public override void Run(string[] args)
        {
            // A null args is treated as no words, so the checks below fall through to the usage
            // line.
            args = args ?? new string[0];
            s_keepHud = CamFollow.KeepsHud(args);
            if (s_keepHud)
            {
                // The trailing "hud" is dropped here so the word counts below see only the mode
                // and the numbers.
                args = args.Take(args.Length - 1).ToArray();
            }

            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                Off();
                BuildCommand.Print("vc_cam: the camera is back");
                return;
            }

            Player player = Player.m_localPlayer;
            if (args.Length > 0 && args[0].ToLowerInvariant() == "follow")
            {
                Follow(player, args);
                return;
            }
            if (args.Length > 0 && args[0].ToLowerInvariant() == "at")
            {
                At(player, args);
                return;
            }

            BuildingType type = args.Length > 0 ? DevHelpers.TypeByWord(args[0]) : null;
            if (player == null || type == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) || args.Length < 4)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam <hut> <x> <y> <z> [<x> <y> <z>]' or 'vc_cam off'");
                return;
            }

            ColonyBuilding building = ColonyBuilding.All
                .Where(x => x != null && x.IsValid && x.TypeId == type.Id)
                .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position))
                .FirstOrDefault();
            if (building == null)
            {
                BuildCommand.Print("vc_cam: no " + type.Id + " loaded here");
                return;
            }

            // Unparseable numbers become NaN so one check catches both bad words and a wrong
            // count; only 3 or 6 numbers are taken as valid.
            float[] values = args.Skip(1).Take(6).Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
            if (values.Any(float.IsNaN) || (values.Length != 3 && values.Length != 6))
            {
                BuildCommand.Print("vc_cam: three numbers for the spot, and three more for where it looks");
                return;
            }

            // TransformPoint makes the numbers local to the hut: x to its right, y up, z along its
            // forward, scaled and turned with it.
            s_at = building.transform.TransformPoint(new Vector3(values[0], values[1], values[2]));
            // The default aim, Vector3.up, in hut space is 1 m above its origin.
            s_look = building.transform.TransformPoint(values.Length == 6 ? new Vector3(values[3], values[4], values[5]) : Vector3.up);
            s_follow = null;
            s_following = false;
            TurnOn();
            BuildCommand.Print(string.Format("vc_cam: the camera at ({0:0.##}, {1:0.##}, {2:0.##}) of the {3} {4} (level {5})",
                values[0], values[1], values[2], type.Id, building.Id.Substring(0, Math.Min(8, building.Id.Length)), building.Level));
        }

        // One more way to turn it on, from code: the camera's pose (world point, world point aimed at), with no
        // settler attached. Resets what a follow left behind.
        internal static void LookFrom(Vector3 at, Vector3 look)
        {
            s_at = at;
            s_look = look;
            s_follow = null;
            s_following = false;
            s_keepHud = false;
            TurnOn();
        }

        private static void TurnOn()
        {
            s_on = true;
            // The onPreCull handler is added once and never removed; Place returns early while
            // s_on is false, so it costs nothing once off.
            if (!s_hooked)
            {
                Camera.onPreCull += Place;
                s_hooked = true;
            }
            // A screenshot wants the world, a GIF wants the sign and the bubbles.
            if (Hud.instance != null)
            {
                // A hidden HUD means a clean screenshot; with "hud" it stays for clips with the
                // sign and speech.
                Hud.instance.m_userHidden = !s_keepHud;
            }
        }

        private static void At(Player player, string[] args)
        {
            // Two numbers for the ground point (world X and Z, its height taken from the ground there), three for
            // the spot from it, and three more where it looks from it; default: 1 m above the ground.
            float[] values = args.Skip(1).Take(8).Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())
                || values.Any(float.IsNaN) || (values.Length != 5 && values.Length != 8))
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam at <X> <Z> <x> <y> <z> [<x> <y> <z>]'");
                return;
            }

            Vector3 ground = new Vector3(values[0], 0f, values[1]);
            // The spot and aim are offsets from this ground point along the world axes, so "at"
            // always faces as the world does, not as a hut does.
            ground.y = ZoneSystem.instance.GetGroundHeight(ground);
            s_at = ground + new Vector3(values[2], values[3], values[4]);
            s_look = ground + (values.Length == 8 ? new Vector3(values[5], values[6], values[7]) : Vector3.up);
            s_follow = null;
            s_following = false;
            TurnOn();
            BuildCommand.Print(string.Format("vc_cam: the camera at ({0:0.##}, {1:0.##}, {2:0.##}) from the ground at ({3:0.#}, {4:0.#})",
                values[2], values[3], values[4], values[0], values[1]));
        }

        private static void Follow(Player player, string[] args)
        {
            // "bed" (any settler whose job it is), "any" (any settler), "talking" (whoever's small talk showed
            // last), or part of one's name; the distance, height and angle in metres and degrees.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) || args.Length < 2)
            {
                BuildCommand.Print("vc_cam: in a test world, 'vc_cam follow <settler name|job> [distance] [height] [angle]'");
                return;
            }

            // Up to three numbers after the name; fewer are allowed and the rest take their
            // defaults below.
            float[] extra = args.Skip(2).Take(3).Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
            if (extra.Any(float.IsNaN))
            {
                BuildCommand.Print("vc_cam: the distance, height and angle are numbers (metres, metres, degrees)");
                return;
            }

            // "talking" takes the last speaker wherever it is; every other word picks the nearest
            // match to the player.
            Citizen target = CamFollow.FollowsLastSpeaker(args[1])
                ? Gui.SettlerWords.LastSpeaker
                : Citizen.All.Where(x => x != null && CamFollow.Matches(args[1], x.CitizenName, x.Record.Job))
                  .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position))
                  .FirstOrDefault();
            if (target == null)
            {
                BuildCommand.Print("vc_cam: no settler called or working as '" + args[1] + "' is loaded here");
                return;
            }

            s_follow = target;
            s_following = true;
            s_followName = target.CitizenName;
            s_distance = extra.Length > 0 ? extra[0] : 6f;
            s_height = extra.Length > 1 ? extra[1] : 2f;
            s_angle = extra.Length > 2 ? extra[2] : 30f;
            // Start from where it is, so the camera swings round rather than cuts.
            s_yaw = target.transform.eulerAngles.y;
            TurnOn();
            CitizenRecord record = target.Record;
            if (s_keepHud)
            {
                BuildCommand.Print("vc_cam: the screen stays, with name tags and speech");
            }
            BuildCommand.Print("vc_cam: following " + record.Name + " (" + (string.IsNullOrEmpty(record.Job) ? "jobless" : record.Job)
                + ", " + Localization.instance.Localize(record.Status ?? "") + ") "
                + string.Format("{0:0} m away, from {1:0.#} m, {2:0.#} m up, at {3:0} degrees", Vector3.Distance(target.transform.position, player.transform.position),
                    s_distance, s_height, s_angle));
        }

        public static void Off()
        {
            // Calling Off when already off leaves the HUD flag alone.
            if (!s_on)
            {
                return;
            }

            // Clearing s_follow here drops the settler reference so a later follow starts fresh.
            s_on = false;
            s_follow = null;
            s_following = false;
            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = false;
            }
        }

        // Postfix on GameCamera.LateUpdate: places the camera after the game has posed it for the frame.
        [HarmonyPatch]
        private static class AfterTheGameHook
        {
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            [HarmonyPostfix]
            private static void AfterTheGame(GameCamera __instance)
            {
                // The postfix runs after the game posed the camera, so this pose wins for the
                // frame.
                if (!s_on || __instance == null)
                {
                    return;
                }
                Camera camera = __instance.GetComponent<Camera>();
                if (camera != null)
                {
                    Place(camera);
                }
            }
        }

        private static void Place(Camera camera)
        {
            if (!s_on)
            {
                return;
            }
            // Without a local player (logged out, world left) the camera is handed back rather
            // than held.
            if (Player.m_localPlayer == null)
            {
                Off();
                return;
            }
            // Only the game's own camera.
            if (camera == null || GameCamera.instance == null || camera.gameObject != GameCamera.instance.gameObject)
            {
                return;
            }

            Vector3 at = s_at;
            Vector3 look = s_look;
            if (s_following)
            {
                // A Unity object that was destroyed compares equal to null here, so an unloaded or
                // dead settler ends the follow.
                if (s_follow == null)
                {
                    BuildCommand.Print("vc_cam: " + s_followName + " is gone (unloaded or dead); the camera is back");
                    Off();
                    return;
                }

                // Once per frame: a second call in the same frame would double the turn's pace.
                if (s_poseFrame != Time.frameCount)
                {
                    s_poseFrame = Time.frameCount;
                    Vector3 chest = s_follow.transform.position;
                    // Eases the yaw towards the settler's facing at a rate independent of frame
                    // rate: with TurnRate 2.5 and a 60 fps frame of about 0.0167 s, the step is 1
                    // - e^-0.042, about 4% of the gap. LerpAngle takes the short way round past
                    // 360 degrees.
                    s_yaw = Mathf.LerpAngle(s_yaw, s_follow.transform.eulerAngles.y, 1f - Mathf.Exp(-TurnRate * Time.deltaTime));
                    Vec3 offset = CamFollow.Offset(s_yaw, s_distance, s_height, s_angle);
                    s_followAt = chest + new Vector3(offset.X, offset.Y, offset.Z);
                    if (ZoneSystem.instance != null)
                    {
                        // Keeps the camera at least 0.5 m above the ground under it, so a high
                        // angle or a slope never puts it inside the terrain.
                        s_followAt.y = Mathf.Max(s_followAt.y, ZoneSystem.instance.GetGroundHeight(s_followAt) + 0.5f);
                    }
                    // Aims 1.2 m above the settler's position rather than at its feet.
                    s_followLook = chest + Vector3.up * 1.2f;
                }

                at = s_followAt;
                look = s_followLook;
            }

            camera.transform.position = at;
            Vector3 direction = look - at;
            // LookRotation needs a nonzero direction; when the spot and the aim coincide the
            // camera keeps its last rotation.
            if (direction.sqrMagnitude > 0.0001f)
            {
                camera.transform.rotation = Quaternion.LookRotation(direction);
            }
        }
    }
}
