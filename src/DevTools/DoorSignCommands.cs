/*
 * Console commands that hang, list and inspect game signs at colony hut doors, build a test rig of
 * sign text styles and aim the camera at either. Place and Cam share one geometry path: NearestHut
 * finds the hut within 40 m, DoorOf picks its door, Outside gives the level outward direction and
 * OpenSide picks the clearer way along the wall. Place also checks RoomBeside and pushes the point
 * onto a wall with OnWall. Rig stores its ground point in s_rig, which RigCam reads, so RigCam
 * aims at the world origin until Rig has run. Look, with FloatOf and ColorOf, prints how the
 * nearest Sign's text is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>Dev commands for door signs: hang a game sign on a colony hut's door, list door signs, aim the camera at a door, build a rig of sign looks and describe a game sign</summary>
    internal static class DoorSignCommands
    {
        /// <summary>Where the test rig stands, remembered between a build and a camera shot</summary>
        private static Vector3 s_rig;

        /// <summary>The looks tried on the rig: a label, and a rich-text template with {m} for the mark and {n} for the name</summary>
        private static readonly string[][] s_looks =
        {
            new[] { "the first gold",            "<size=150%><#E8B04A>{m}</size>\n{n}" },
            new[] { "game's own",                "<size=150%>{m}</size>\n{n}" },
            new[] { "white (shipped)",           "<size=150%><#FFF>{m}</size>\n{n}" },
            new[] { "strong gold",               "<size=150%><#FFC800>{m}</size>\n{n}" },
            new[] { "yellow",                    "<size=150%><#FF0>{m}</size>\n{n}" },
            new[] { "warm white",                "<size=150%><#FFEBB4>{m}</size>\n{n}" },
            new[] { "white bold",                "<b><size=150%><#FFF>{m}</size>\n{n}" },
            new[] { "strong gold bold",          "<b><size=150%><#FFC800>{m}</size>\n{n}" },
            new[] { "warm white bold",           "<b><size=150%><#FFEBB4>{m}</size>\n{n}" },
            new[] { "white on a dark band",      "<mark=#000B><size=150%><#FFF>{m}</size>\n{n}" },
            new[] { "gold on a dark band",       "<mark=#000B><size=150%><#FFC800>{m}</size>\n{n}" },
            new[] { "black bold",                "<b><size=150%><#000>{m}</size>\n{n}" },
        };

        /// <summary>vc_ui doorsign &lt;hut&gt; [beside|over|far|inside] [words]: put a sign on that hut's door</summary>
        /// <remarks>
        ///   "beside" hangs the sign 1.5 m to the open side of the door, 1.4 m up, and falls back to "over" when the room
        ///   leaves no space on that side. "over" hangs it 0.4 m above the doorway; "far" 3.5 m to the side, 1.4 m up.
        ///   "inside" hangs it like "beside" but facing into the hut. The sign is then moved back against the wall behind it.
        /// </remarks>
        public static void Place(Player p, string[] args)
        {
            // args[1] is the hut word; NearestHut gives null for an unknown word or when no hut of
            // that type stands within 40 m.
            ColonyBuilding hut = args.Length > 1 ? NearestHut(p, args[1]) : null;
            Door door = hut != null ? DoorOf(hut) : null;
            // One message covers a missing word, no hut in range and a hut without a door.
            if (door == null) { BuildCommand.Print("vc_ui: 'vc_ui doorsign <hut> [beside|over|far|inside] [words]' near such a hut (within 40 m) with its door standing"); return; }
            // Only "over", "far" and "inside" get their own handling; any other word is placed
            // like "beside" without the room check, and the printed message uses that word.
            string mode = args.Length > 2 ? args[2].ToLowerInvariant() : "beside";
            Doorway doorway = DoorUser.DoorwayOf(door);
            Vector3 middle = CoreVectors.U(doorway.Middle);
            Vector3 facing = Outside(door, hut);
            // up × facing is a level vector along the door's wall; OpenSide may flip it toward the
            // clearer side.
            Vector3 side = OpenSide(hut, middle, Vector3.Cross(Vector3.up, facing).normalized);
            // For "inside", the facing is flipped both for OnWall and for the sign's rotation, so
            // the sign is pushed and turned toward the room.
            bool inside = mode == "inside";

            // --- "beside" falls back to "over" when the room leaves no space beside the door
            if (mode == "beside" && !RoomBeside(hut, middle, side)) mode = "over";
            Vector3 at;
            switch (mode)
            {
                case "over": at = middle + Vector3.up * (doorway.Height + 0.4f); break;
                case "far":  at = middle + side * 3.5f + Vector3.up * 1.4f; break;
                default:     at = middle + side * 1.5f + Vector3.up * 1.4f; break;
            }
            // The point is moved along the facing until it sits 5 cm in front of the wall the rays
            // find, or 0.12 m out when they find none.
            at = OnWall(at, inside ? -facing : facing, side);

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sign") : null;
            if (prefab == null) { BuildCommand.Print("vc_ui: the game's sign isn't loaded"); return; }

            // LookRotation turns the sign so its forward axis matches the chosen facing.
            GameObject sign = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(inside ? -facing : facing, Vector3.up));
            WearNTear wear = sign.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;

            // Everything from args[3] onward is rejoined with single spaces, so a multi-word sign
            // text needs no quoting.
            string words = args.Length > 3 ? string.Join(" ", args.Skip(3)) : "";
            ZNetView view = sign.GetComponent<ZNetView>();
            // The text is stored only when there are words and a valid network view; otherwise the
            // sign is left empty.
            if (words.Length > 0 && view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_text, words);
            // Invariant formatting keeps a decimal point in the coordinates under any culture.
            BuildCommand.Print(FormattableString.Invariant($"vc_ui: a sign hangs {mode} the {hut.TypeId}'s door at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}){(words.Length > 0 ? " saying '" + words + "'" : ", empty")}"));
        }

        /// <summary>vc_ui doorsigns [metres]: list the door signs within that radius of you (40 m by default)</summary>
        public static void List(Player p, string[] args)
        {
            // Anything that does not parse as an invariant float falls back to 40 m.
            float radius = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? asked : 40f;
            // Look runs only when a writer instance exists; Describe is static and runs either
            // way, and its multi-line result is printed one line per entry.
            VikingColonies.Gui.DoorSignWriter.Instance?.Look();
            foreach (string line in VikingColonies.Gui.DoorSignWriter.Describe(p.transform.position, radius).Split('\n'))
                BuildCommand.Print("vc_ui: doorsigns: " + line);
        }

        /// <summary>vc_ui doorcam &lt;hut&gt; [metres]: put the camera in front of that hut's door, a little to its open side, looking at it</summary>
        public static void Cam(Player p, string[] args)
        {
            ColonyBuilding hut = args.Length > 1 ? NearestHut(p, args[1]) : null;
            Door door = hut != null ? DoorOf(hut) : null;
            if (door == null) { BuildCommand.Print("vc_ui: 'vc_ui doorcam <hut> [metres]' near such a hut with its door standing"); return; }
            // Distance out from the door, 3 m by default.
            float back = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? asked : 3f;

            Doorway doorway = DoorUser.DoorwayOf(door);
            Vector3 middle = CoreVectors.U(doorway.Middle);
            Vector3 outside = Outside(door, hut);
            Vector3 across = Vector3.Cross(Vector3.up, outside).normalized;
            Vector3 side = OpenSide(hut, middle, across);
            // --- out in front of the door and 0.6 m to its open side, looking back at it
            CamCommand.LookFrom(middle + outside * back + side * 0.6f + Vector3.up * 2f, middle + side * 0.6f + Vector3.up * 1.8f);
            BuildCommand.Print($"vc_ui: the camera on the {hut.TypeId}'s door from {back:0.#} m");
        }

        /// <summary>vc_ui signrig &lt;x&gt; &lt;z&gt;: build a rig on the ground there — a wall of eight game walls with a ground torch in front, and every look in <see cref="s_looks"/> on signs on both faces of the wall</summary>
        public static void Rig(Player p, string[] args)
        {
            // Both coordinates must parse as invariant floats or the usage line is printed.
            if (args.Length < 3 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            { BuildCommand.Print("vc_ui: 'vc_ui signrig <x> <z>'"); return; }
            // The rig stands on the terrain height at (x, z), and s_rig keeps that point for
            // RigCam.
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z));
            s_rig = new Vector3(x, ground, z);

            // --- four game walls across and two high
            for (int pan = 0; pan < 4; pan++) for (int row = 0; row < 2; row++)
                Spawn("woodwall", s_rig + new Vector3(-3f + 2f * pan, 1f + 2f * row, 0), Quaternion.identity);
            // The torch stands 2 m out on the +z side.
            Spawn("piece_groundtorch_wood", s_rig + new Vector3(0, 0, 2f), Quaternion.identity);

            // --- the lumberjack hut's mark and name in every look, on each face of the wall
            string m = DoorSignText.MarkOf("lumberjack_hut"), n = Localization.instance.Localize(DoorSignText.NameKey("lumberjack_hut"));
            foreach (float dir in new[] { 1f, -1f })
            for (int k = 0; k < s_looks.Length; k++)
            {
                // span is the column (0–3) and far the row; the twelve looks make four columns by
                // three rows. For example, k = 5 gives span 1, far 1.
                int span = k % 4, far = k / 4;
                // The back face mirrors x, so a viewer out on either side, as RigCam places them,
                // finds look 1 at the top left. With k = 5 the sign is at x = ±1.
                float signX = (dir > 0 ? 1f : -1f) * (3f - 2f * span);
                // Rows sit at heights 3.2, 2.1 and 1.0, and signs stand 0.3 m off the wall plane
                // on their own side.
                Vector3 at = s_rig + new Vector3(signX, 3.2f - 1.1f * far, dir * 0.3f);
                GameObject placed = Spawn("sign", at, Quaternion.LookRotation(new Vector3(0f, 0, dir), Vector3.up));
                // The template is filled by plain text replacement, so the mark and name go in as
                // they are.
                string words = s_looks[k][1].Replace("{m}", m).Replace("{n}", n);
                // Spawn returns null when the prefab is missing, so the rig carries on without
                // that sign.
                ZNetView view = placed != null ? placed.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_text, words);
                // Each look is printed once, from the +z face, with its UTF-8 byte length.
                if (dir > 0) BuildCommand.Print($"vc_ui: sign rig look {k + 1}: {s_looks[k][0]}, {Encoding.UTF8.GetByteCount(words)} bytes");
            }
            BuildCommand.Print($"vc_ui: sign rig stands at ({x:0.0}, {z:0.0}), {s_looks.Length} looks a side");
        }

        /// <summary>Place a prefab by name with its no-support wear switched off; null when the prefab isn't loaded</summary>
        private static GameObject Spawn(string prefabName, Vector3 at, Quaternion turn)
        {
            // A missing prefab is reported and gives null, leaving the caller to carry on.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { BuildCommand.Print("vc_ui: no prefab " + prefabName); return null; }
            GameObject placed = UnityEngine.Object.Instantiate(prefab, at, turn);
            WearNTear wear = placed.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;
            return placed;
        }

        /// <summary>vc_ui signrigcam [n|s] [metres]: put the camera square on the rig's north or south face, that far out (6 m by default)</summary>
        public static void RigCam(string[] args)
        {
            // Only "s" picks the south side (−z); anything else, or no argument, gives north (+z).
            float dir = args.Length > 1 && args[1].ToLowerInvariant() == "s" ? -1 : 1;
            float back = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? asked : 6f;
            // --- square on with the face
            CamCommand.LookFrom(s_rig + new Vector3(0f, 2.2f, dir * back), s_rig + new Vector3(0f, 2.2f, 0));
            BuildCommand.Print($"vc_ui: the camera on the rig's {(dir > 0 ? "north" : "south")} side from {back:0.#} m");
        }

        /// <summary>vc_ui signlook: describe the game sign nearest you — text widget, material, canvas and renderers — so we can match its colours and its size</summary>
        public static void Look(Player p)
        {
            // Searches every Sign in the scene with no range limit, nearest first; null when there
            // is none.
            Sign sign = UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None)
                .OrderBy(s => Vector3.Distance(s.transform.position, p.transform.position)).FirstOrDefault();
            if (sign == null || sign.m_textWidget == null) { BuildCommand.Print("vc_ui: signlook: no sign"); return; }
            // --- the sign's text widget, its material and what it is drawn on
            TMP_Text text = sign.m_textWidget;
            // Shared material, so the values printed are those of the font material itself.
            Material material = text.fontSharedMaterial;
            BuildCommand.Print($"vc_ui: signlook: {text.GetType().Name}, rich text {text.richText}, colour {ColorUtility.ToHtmlStringRGBA(text.color)}, size {text.fontSize.ToString("0.##", CultureInfo.InvariantCulture)} auto {text.enableAutoSizing}, font {(text.font != null ? text.font.name : "none")}");
            BuildCommand.Print($"vc_ui: signlook: material {(material != null ? material.name : "none")}, shader {(material != null && material.shader != null ? material.shader.name : "none")}, keywords [{(material != null ? string.Join(" ", material.shaderKeywords) : "")}]");
            BuildCommand.Print($"vc_ui: signlook: face {ColorOf(material, "_FaceColor")}, dilate {FloatOf(material, "_FaceDilate")}, outline {ColorOf(material, "_OutlineColor")} width {FloatOf(material, "_OutlineWidth")}, underlay {ColorOf(material, "_UnderlayColor")} dilate {FloatOf(material, "_UnderlayDilate")}, emission {ColorOf(material, "_EmissionColor")}");
            Canvas canvas = text.canvas;
            BuildCommand.Print($"vc_ui: signlook: canvas {(canvas != null ? canvas.renderMode.ToString() : "none")}, layer {LayerMask.LayerToName(text.gameObject.layer)}");
            // Renderer bounds are in world space, so the sizes show how large the sign actually
            // stands.
            foreach (UnityEngine.Renderer r in sign.GetComponentsInChildren<UnityEngine.Renderer>())
                BuildCommand.Print($"vc_ui: signlook: renderer {r.name} {r.bounds.size.x.ToString("0.00", CultureInfo.InvariantCulture)} x {r.bounds.size.y.ToString("0.00", CultureInfo.InvariantCulture)} x {r.bounds.size.z.ToString("0.00", CultureInfo.InvariantCulture)}");
        }

        /// <summary>A material's float property, or "none" when there is no such property</summary>
        private static string FloatOf(Material material, string property)
        {
            // A null material or a missing property gives "none" instead of a value.
            if (material == null || !material.HasProperty(property)) return "none";
            return material.GetFloat(property).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>A material's colour property as RGBA hex, or "none" when there is no such property</summary>
        private static string ColorOf(Material material, string property)
        {
            if (material == null || !material.HasProperty(property)) return "none";
            return ColorUtility.ToHtmlStringRGBA(material.GetColor(property));
        }

        /// <summary>A colony building of that display word nearest to us, or null</summary>
        private static ColonyBuilding NearestHut(Player p, string word)
        {
            BuildingType type = DevHelpers.TypeByWord(word);
            if (type == null) return null;
            Vector3 me = p.transform.position;
            // Only valid huts of that type within 40 m count, and the nearest of them is returned.
            return ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == type.Id && Vector3.Distance(b.transform.position, me) <= 40f)
                .OrderBy(b => Vector3.Distance(b.transform.position, me)).FirstOrDefault();
        }

        /// <summary>The door of the hut's construction that stands nearest the hut</summary>
        private static Door DoorOf(ColonyBuilding hut)
        {
            // Null doors are dropped; the door nearest the hut's position wins, or null when there
            // is none.
            return DoorClearance.DoorsOf(hut.GetComponent<ConstructionModule>()).Where(d => d != null)
                .OrderBy(d => Vector3.Distance(d.transform.position, hut.transform.position)).FirstOrDefault();
        }

        /// <summary>Move a sign's point along its facing to just in front of the first non-door piece that three rays across it hit, or 0.12 m out when none is hit</summary>
        private static Vector3 OnWall(Vector3 at, Vector3 facing, Vector3 across)
        {
            // The mask is looked up on first use; 0 means it has not been set yet.
            if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("piece");
            // The float.MinValue sentinel means any real hit will win the Max below.
            const float unset = float.MinValue;
            float reach = unset;
            // Three rays 0.5 m apart across the sign, so a gap or edge under one ray does not
            // decide the result.
            foreach (float side in new[] { -0.5f, 0f, 0.5f })
            {
                // Each ray starts 2.5 m out and runs 5 m back, covering 2.5 m on both sides of the
                // point.
                Vector3 start = at + across * side + facing * 2.5f;
                RaycastHit[] hits = Physics.RaycastAll(start, -facing, 5f, s_wallMask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                {
                    // Door pieces are skipped so the sign lands on the wall, not the door leaf;
                    // each ray keeps only its nearest non-door hit.
                    if (hit.collider.GetComponentInParent<Door>() != null) continue;
                    // reach is the hit's signed distance along the facing, and the maximum over
                    // the rays is the frontmost surface. For example, hits at −0.2 and −0.1 give
                    // −0.1, so the sign ends up 0.05 m behind its first point, 5 cm clear of the
                    // wall.
                    reach = Mathf.Max(reach, Vector3.Dot(hit.point - at, facing)); break;
                }
            }
            return at + facing * (reach > unset ? reach + 0.05f : 0.12f);
        }
        private static int s_wallMask;

        /// <summary>Whether the room's footprint leaves enough wall beside the door on that side for a sign; true when the hut has no room footprint</summary>
        private static bool RoomBeside(ColonyBuilding hut, Vector3 middle, Vector3 side)
        {
            var module = hut.GetComponent<ConstructionModule>();
            Core.Footprint room = module != null ? module.RoomFootprint : null;
            if (room == null) return true;
            // Corners are measured along the side; those more than 0.5 m out count, and the
            // nearest, less 0.5, must reach 2.3 m. A corner 2.5 m out gives 2.0 and fails. When no
            // corner is out there, 9 gives 8.5 and passes.
            return room.Corners().Select(c => Vector3.Dot(new Vector3(c.X - middle.x, 0, c.Z - middle.z), side))
                .Where(d => d > 0.5f).DefaultIfEmpty(9f).Min() - 0.5f >= 2.3f;
        }

        /// <summary>The way along the wall from the door that lies farther from the room's corners</summary>
        private static Vector3 OpenSide(ColonyBuilding hut, Vector3 middle, Vector3 side)
        {
            var module = hut.GetComponent<ConstructionModule>();
            Core.Footprint room = module != null ? module.RoomFootprint : null;
            if (room == null) return side;
            float Room(Vector3 s) => room.Corners().Min(c => UnityEngine.Vector2.Distance(new UnityEngine.Vector2(c.X, c.Z), new UnityEngine.Vector2(s.x, s.z)));
            // Compares the nearest-corner distance 1.5 m each way and flips only when the minus
            // side is clearer by more than 0.1 m. For example, 1.2 against 0.9 flips; a tie keeps
            // the given side.
            return Room(middle - side * 1.5f) > Room(middle + side * 1.5f) + 0.1f ? -side : side;
        }

        /// <summary>The way out of a door: its level forward, turned away from the room's centre (or the hut's position when it has no room footprint)</summary>
        private static Vector3 Outside(Door door, ColonyBuilding hut)
        {
            Vector3 first = door.transform.forward;
            // Flattened so the result stays level even on a tilted door.
            first.y = 0; first.Normalize();
            Vector3 toward = hut.transform.position - door.transform.position;
            var module = hut.GetComponent<ConstructionModule>();
            Core.Footprint room = module != null ? module.RoomFootprint : null;
            // The room's centre, when there is one, replaces the hut's position as the point to
            // turn away from.
            if (room != null) toward = CoreVectors.U(room.Centre) - door.transform.position;
            // When forward points toward that centre it is negated, so the result always points
            // away from it.
            return Vector3.Dot(toward, first) > 0 ? -first : first;
        }
    }
}
