/*
 * Gives test worlds a vc_room console command. Run parses X Z NAME and picks the nearest
 * piece-built container within ChestReach, measured horizontally. It hands a Scan coroutine to the
 * plugin, wrapped in Guarded, which drives nested enumerators itself so any exception ends up in
 * the printed report. Scan can open nearby closed doors and wait, then runs the room scan through
 * a callback, feeds the result to the house counters, prints a summary line and a drawn
 * description, and places temporary floor marks. RunBanner is separate: a screen banner whose hide
 * window is static and shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// A console command for test worlds that finds the room round the chest
    /// nearest a given spot, runs the room scan and the house count on it,
    /// prints what they found and marks the cells it counted in the world.
    ///
    /// <code>
    ///   vc_room  X  Z  NAME  [opendoors]
    /// </code>
    ///
    /// <para><c>NAME</c> only labels the report. <c>opendoors</c> swings every
    /// closed door within 36 m open and waits two seconds before the scan, so
    /// the room can be seen with those doorways open.</para>
    /// </summary>
    internal sealed class RoomCommand : ConsoleCommand
    {
        private const float ChestReach = 10f;            // m: how far from X Z the chest may stand
        private const float OpenDoorsWait = 2f;          // s: a door takes a moment to finish swinging open

        private const float MarkSeconds = 10f;           // s: how long a marker stays

        /// <summary>
        /// Compared with the room's own bounding box, not the box one cell wider that the roof map
        /// draws; 30 by 30 = 900 is still drawn, 31 by 30 = 930 is not.
        /// </summary>
        private const int RoofMapMost = 900;             // cells: a larger box has its roof map left out

        /// <summary>
        /// Filled on the first successful lookup in Mark; while the workbench's marker can't be
        /// found it stays null and is looked up again on the next run.
        /// </summary>
        private static GameObject s_markPrefab;

        public override string Name => "vc_room";

        public override string Help => "VikingColonies (test worlds): 'vc_room X Z NAME [opendoors]' finds the room round the chest " +
                                       "nearest X Z (within 10 m) and logs 'vc_room NAME: <Found|NoRoom|TooBig|Unsheltered> " +
                                       "<why> cells= doors= openings= sheltered= pieces= ways= gaveup= beds= chests= cauldron= " +
                                       "table= stand= tagged= stations= comfort= chest=(x, z)', marking its cells for 10 s; " +
                                       "'opendoors' opens every door within 36 m and waits 2 s for them to swing first";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // A null argument array counts as empty, so it falls into the usage message below.
            args ??= new string[0];
            if (args.Length < 3
                || !Number(args[0], out float x) || !Number(args[1], out float z))
            {
                BuildCommand.Print("vc_room: 'vc_room X Z NAME [opendoors]'");
                return;
            }
            string name = args[2];
            // Any word after NAME counts, in any letter case; other extra words are ignored.
            bool openDoors = args.Skip(3).Any(a => a.ToLowerInvariant() == "opendoors");
            // Y is left at zero because the distance tests below ignore height.
            var point = new Vector3(x, 0f, z);
            // Only containers carrying a Piece are considered; OrderBy is stable, so chests at
            // equal distance keep the order of the unsorted find.
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                                    .Where(c => c != null && c.GetComponent<Piece>() != null
                                                && Utils.DistanceXZ(c.transform.position, point) <= ChestReach)
                                    .OrderBy(c => Utils.DistanceXZ(c.transform.position, point))
                                    .FirstOrDefault();
            if (chest == null)
            {
                BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                    "vc_room {0}: no chest near ({1:0.#}, {2:0.#})", name, x, z));
                return;
            }
            // The scan waits across frames, so it runs as a coroutine on the plugin's behaviour
            // and Run returns before anything is printed.
            Plugin.Instance.StartCoroutine(Guarded(name, Scan(name, chest, openDoors)));
        }

        private static bool Number(string word, out float value)
        {
            // Invariant culture: '12.5' parses on every machine and '12,5' never does.
            return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static IEnumerator Scan(string name, Container chest, bool openDoors)
        {
            // Position and turn are copied before any wait because the chest may be gone when the
            // scan resumes; later uses of chest itself are null-checked.
            Vector3 chestPos = chest.transform.position;
            Quaternion chestTurn = chest.transform.rotation;

            if (openDoors)
            {
                int opened = 0;
                foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                {
                    // The 36 m reach is horizontal only, so doors on floors above or below the
                    // chest count too.
                    if (door != null && Utils.DistanceXZ(door.transform.position, chestPos) <= 36f
                        && Open(door)) opened++;
                }
                BuildCommand.Print(string.Format("vc_room: opened {0} doors near the chest, waiting {1:0} s for them to swing",
                    opened, OpenDoorsWait));
                yield return new WaitForSeconds(OpenDoorsWait);
            }

            // The timer starts after the door wait, so the printed seconds cover the scan, the
            // counting and the description, but not the swing.
            float started = Time.realtimeSinceStartup;
            RoomScanResult found = null;
            // If RoomScan.Run hands back an IEnumerator, Guarded pushes it and drives it in the
            // same loop, so anything it throws is reported too. found is read straight after, so
            // the callback must have run by then; otherwise the null dereference is reported by
            // Guarded as a failure.
            yield return RoomScan.Run(chestPos, chestTurn, r => found = r);

            int cells = found.Shape != null ? found.Shape.Count : 0;
            ZNetView chestView = chest != null ? chest.GetComponent<ZNetView>() : null;
            // The chest's network id when it has a valid ZDO, else ZDOID.None. It goes to the
            // house count together with the colony id, which is null when no colony covers the
            // chest's spot.
            ZDOID tag = chestView != null && chestView.IsValid() ? chestView.GetZDO().m_uid : ZDOID.None;
            HouseGather.Count(found, tag, out int beds, out int chests, out bool cauldron, out bool table, out string[] kinds,
                SiteScanner.ColonyFor(chestPos)?.ColonyId);
            int comfort = HouseGather.ComfortAt(found.Shape, 4);
            bool stand = HouseHuts.StandFree(found.Probe, HouseGather.SpotClear(found, chest), cells);
            // Flags print as 1 or 0 and a missing Why as '-'; a found room of 24 cells with two
            // doors starts 'vc_room hall: Found - cells=24 doors=2'.
            BuildCommand.Print(string.Format("vc_room {0}: {1} {2} cells={3} doors={4} openings={5} ",
                name, Word(found.Status), found.Why ?? "-", cells, found.Doors, found.OpeningGaps)
                + string.Format("sheltered={0}/{1} pieces={2} ", found.Sheltered, found.Sampled, found.Pieces.Count)
                + string.Format("ways={0} gaveup={1} beds={2} chests={3} cauldron={4} ",
                    found.WaysIn, found.WayGaveUp ? 1 : 0, beds, chests, cauldron ? 1 : 0)
                + string.Format("table={0} stand={1} tagged={2} ",
                    table ? 1 : 0, stand ? 1 : 0, HouseGather.Tagged(found) ? 1 : 0)
                + string.Format("stations={0} comfort={1} ",
                    kinds.Length > 0 ? string.Join(",", kinds) : "-", comfort)
                + string.Format(CultureInfo.InvariantCulture, "chest=({0:0.0}, {1:0.0})", chestPos.x, chestPos.z));
            // Describe is evaluated before the elapsed time is read, so its cost is included in
            // the seconds.
            BuildCommand.Print("vc_room " + name + ": " + Describe(found) + "; "
                + (Time.realtimeSinceStartup - started).ToString("0.00", CultureInfo.InvariantCulture) + " s");
            // Marks are placed whenever the scan produced a shape; an empty shape places none.
            if (found.Shape != null) Mark(found);
        }

        private static string Word(RoomStatus status)
        {
            switch (status)
            {
                case RoomStatus.Found: return "Found";
                case RoomStatus.NoRoom: return "NoRoom";
                case RoomStatus.TooBig: return "TooBig";
                case RoomStatus.Unsheltered: return "Unsheltered";
                // Any status not named above prints as Filling.
                default: return "Filling";
            }
        }

        /// <summary>
        /// The room drawn as text: its cells row by row, the roof height over
        /// each cell and its border, the low roofs inside it, the doors and
        /// openings on its edge and the cover each sample found.
        /// </summary>
        private static string Describe(RoomScanResult found)
        {
            string Edges(IEnumerable<RoomEdge> edges)
            {
                // Dx is tested before Dz, and an edge with both zero prints as -z; an edge at
                // (3,4) with Dx 1 prints '(3,4)>+x'.
                return string.Join(" ", edges.Select(edge => string.Format("({0},{1})>{2}", edge.X, edge.Z,
                    edge.Dx > 0 ? "+x" : edge.Dx < 0 ? "-x" : edge.Dz > 0 ? "+z" : "-z")));
            }

            string shape = "no cells";
            if (found.Shape != null && found.Shape.Count > 0)
            {
                var xs = new List<int>();
                var zs = new List<int>();
                // Cell keys are unpacked once to find the room's bounding box in cell coordinates.
                foreach (int cell in found.Shape.Cells)
                {
                    RoomShape.Unkey(cell, out int cellX, out int cellZ);
                    xs.Add(cellX);
                    zs.Add(cellZ);
                }
                int minX = xs.Min(), maxX = xs.Max(), minZ = zs.Min(), maxZ = zs.Max();

                var rows = new List<string>();
                for (int rowZ = minZ; rowZ <= maxZ; rowZ++)
                {
                    var row = new StringBuilder();
                    // One string per row from the lowest z up, with '#' for a room cell; cells
                    // (0,0), (1,0) and (0,1) give rows '##' and '#.', joined as '##/#.'.
                    for (int colX = minX; colX <= maxX; colX++) row.Append(found.Shape.Has(colX, rowZ) ? '#' : '.');
                    rows.Add(row.ToString());
                }

                var roofs = new List<string>();
                bool drawRoofs = (maxX - minX + 1) * (maxZ - minZ + 1) <= RoofMapMost;
                // The roof map reaches one cell past the room on every side so the border's cover
                // shows; when drawRoofs is false the loop condition stops it before the first row.
                for (int rowZ = minZ - 1; drawRoofs && rowZ <= maxZ + 1; rowZ++)
                {
                    var row = new StringBuilder();
                    for (int colX = minX - 1; colX <= maxX + 1; colX++)
                    {
                        float height = found.Probe.Roofed(colX, rowZ)
                            ? found.Probe.RoofY(colX, rowZ) - found.Probe.FloorY(colX, rowZ) : float.NaN;
                        // Roof height over floor, floored and clamped to one digit: 2.7 m prints
                        // '2', 12 m prints '9', and an unroofed cell prints '-'.
                        row.Append(float.IsNaN(height) ? '-' : (char)('0' + Mathf.Clamp(Mathf.FloorToInt(height), 0, 9)));
                    }
                    roofs.Add(row.ToString());
                }

                var low = new List<string>();
                foreach (int cell in found.Shape.Cells)
                {
                    RoomShape.Unkey(cell, out int cellX, out int cellZ);
                    Piece roof = found.Probe.RoofPiece(cellX, cellZ);
                    // Only cells whose roof piece sits less than 2 m above the floor are listed,
                    // with that piece's prefab name and position.
                    if (roof == null || found.Probe.RoofY(cellX, cellZ) - found.Probe.FloorY(cellX, cellZ) >= 2f) continue;
                    Vector3 at = roof.transform.position;
                    low.Add(string.Format(CultureInfo.InvariantCulture,
                        "({0},{1}) {2} at ({3:0.0}, {4:0.0}, {5:0.0}) floor {6:0.00} roof {7:0.00}",
                        cellX, cellZ, Utils.GetPrefabName(roof.gameObject), at.x, at.y, at.z,
                        found.Probe.FloorY(cellX, cellZ), found.Probe.RoofY(cellX, cellZ)));
                }

                shape = string.Format("cells x {0}..{1}, z {2}..{3} [{4}] ", minX, maxX, minZ, maxZ, string.Join("/", rows))
                    + (drawRoofs ? "roofs [" + string.Join("/", roofs) + "]" : "roofs (a box over " + RoofMapMost + " cells: not drawn)")
                    + (low.Count > 0 ? "; low roofs " + string.Join(", ", low) : "");
            }
            // One number per sample to two decimals, with 'r' added where the matching SampleRoof
            // entry is set; SampleRoof must be at least as long as SampleCover.
            string cover = string.Join(" ", found.SampleCover.Select((c, i) =>
                c.ToString("0.00", CultureInfo.InvariantCulture) + (found.SampleRoof[i] ? "r" : "")));
            return string.Format("{0}; {1} doors near; door edges {2}; opening edges {3}; ",
                shape, found.Probe.Doors.Count, Edges(found.DoorEdges), Edges(found.Openings)) + "cover " + cover;
        }

        private static bool Open(Door door)
        {
            ZNetView view = door.GetComponent<ZNetView>();
            // Only a door whose stored state is 0 is used; doors in any other state, or without a
            // valid network view, are skipped and not counted.
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return false;
            // True is returned once the request is sent, so the caller counts doors asked to open,
            // not doors seen open.
            view.InvokeRPC("UseDoor", true);
            return true;
        }

        /// <summary>
        /// Marks each cell of the room with the workbench's area marker for a few seconds.
        /// </summary>
        private static void Mark(RoomScanResult found)
        {
            if (s_markPrefab == null)
            {
                // The mark is the one the workbench projects round itself, taken from its area
                // marker's projector prefab; any missing link leaves the cache empty and no marks
                // are placed.
                GameObject workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                CraftingStation station = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                CircleProjector placing = station != null && station.m_areaMarker != null
                    ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
                s_markPrefab = placing != null ? placing.m_prefab : null;
                if (s_markPrefab == null) return;
            }
            // Every mark shares the probe's frame rotation.
            Quaternion flat = found.Probe.Frame;
            foreach (int cell in found.Shape.Cells)
            {
                RoomShape.Unkey(cell, out int x, out int z);
                Vector3 marked = found.Probe.Centre(x, z);
                // Set 5 cm above the cell's probed floor rather than at the height Centre returns.
                marked.y = found.Probe.FloorY(x, z) + 0.05f;
                GameObject mark = Object.Instantiate(s_markPrefab, marked, flat);
                mark.name = "vc_room_mark";
                // One object per cell, each destroyed by Unity after MarkSeconds.
                Object.Destroy(mark, MarkSeconds);
            }
        }

        /// <summary>
        /// An exception thrown inside a coroutine would only reach the game's log.
        /// This drives the inner coroutine by hand and writes what it threw into
        /// the command's report instead.
        /// </summary>
        private static IEnumerator Guarded(string name, IEnumerator scan)
        {
            // The stack stands in for nested coroutines: a yielded IEnumerator is pushed and run
            // to its end before the outer one resumes.
            var frames = new Stack<IEnumerator>();
            frames.Push(scan);
            while (frames.Count > 0)
            {
                object step;
                try
                {
                    // MoveNext and Current sit inside the try while the yield stays outside it,
                    // because C# forbids yield return inside a try that has a catch.
                    if (!frames.Peek().MoveNext())
                    {
                        frames.Pop();
                        continue;
                    }
                    step = frames.Peek().Current;
                }
                catch (Exception exception)
                {
                    BuildCommand.Print("vc_room " + name + ": failed: " + exception.GetType().Name + ": " + exception.Message);
                    // After a failure every frame left on the stack is abandoned, so the scan
                    // prints nothing more.
                    yield break;
                }
                // Anything else, such as a WaitForSeconds, is passed to Unity to wait on.
                if (step is IEnumerator nested) frames.Push(nested);
                else yield return step;
            }
        }
    }

    /// <summary>
    /// A text banner near the top of the screen, drawn on repaint events only.
    /// The first line is the heading; the lines are hidden for a few frames and
    /// a moment after while a picture is taken.
    /// </summary>
    internal sealed class RunBanner : MonoBehaviour
    {
        /// <summary>
        /// Both are static, so hiding applies to every banner at once.
        /// </summary>
        private static int s_hideFrame = -1;      // frame: hidden up to and including this one
        private static float s_hideUntil = -1f;   // seconds: and for a moment after

        private List<BannerLine> _lines = new List<BannerLine>();
        private GUIContent[] _contents = new GUIContent[0];
        private Vector2[] _sizes = new Vector2[0];
        private bool _measured;

        internal static void HideForPicture()
        {
            // The banner stays hidden while either window holds: through five more frames and for
            // one second of unscaled time, whichever ends later.
            s_hideFrame = Time.frameCount + 5;
            s_hideUntil = Time.unscaledTime + 1f;
        }

        internal static void ShowForPicture()
        {
            s_hideFrame = -1;
            s_hideUntil = -1f;
        }
        private GUIStyle _heading, _line, _warn;
        private Texture2D _back;
        private int _fontFor;

        private void Awake()
        {
            // OnGUI draws with GUI and never GUILayout, so the layout pass is switched off.
            useGUILayout = false;
        }

        /// <summary>
        /// Shows these lines until the next ones arrive.
        /// </summary>
        internal void Show(List<BannerLine> lines)
        {
            lines = lines ?? new List<BannerLine>();
            // When the text and warn flags are unchanged, the old contents and sizes are kept, so
            // sending the same lines every frame costs no remeasure.
            if (lines.Count == _lines.Count && lines.Select(l => l.Text + l.Warn).SequenceEqual(_lines.Select(l => l.Text + l.Warn))) return;
            _lines = lines;
            _contents = lines.Select(l => new GUIContent(l.Text)).ToArray();
            // Sizes are measured at the next repaint, since the styles are only built inside
            // OnGUI.
            _measured = false;
        }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || _lines.Count == 0) return;
            if (Time.frameCount <= s_hideFrame || Time.unscaledTime < s_hideUntil) return;
            // Font size follows screen height, 16 at 1080 pixels and never under 12: 720 gives 11,
            // raised to 12, and 2160 gives 32.
            int font = Mathf.Max(12, Mathf.RoundToInt(16f * Screen.height / 1080f));
            // A new font size remakes the styles and forces a remeasure.
            if (_heading == null || _fontFor != font) { MakeStyles(font); _measured = false; }
            if (!_measured)
            {
                _sizes = new Vector2[_lines.Count];
                for (int i = 0; i < _lines.Count; i++) _sizes[i] = StyleOf(i).CalcSize(_contents[i]);
                _measured = true;
            }
            float pad = font * 0.6f;
            float width = 0f, height = 0f;
            for (int i = 0; i < _sizes.Length; i++) { width = Mathf.Max(width, _sizes[i].x); height += _sizes[i].y; }
            // Width is capped to leave two pads of margin on each side; longer lines are clipped
            // by their style.
            width = Mathf.Min(width, Screen.width - 4f * pad);
            // The box is centred horizontally, with its top at 12% of the screen height.
            Rect box = new Rect((Screen.width - width) / 2f - pad, Screen.height * 0.12f, width + 2f * pad, height + 2f * pad);
            GUI.DrawTexture(box, _back);
            float y = box.y + pad;
            for (int i = 0; i < _lines.Count; i++)
            {
                GUI.Label(new Rect(box.x + pad, y, width, _sizes[i].y), _contents[i], StyleOf(i));
                y += _sizes[i].y;
            }
        }

        private GUIStyle StyleOf(int i)
        {
            // The first line always uses the heading style, even when marked Warn.
            if (i == 0) return _heading;
            return _lines[i].Warn ? _warn : _line;
        }

        private void MakeStyles(int font)
        {
            _fontFor = font;
            // The 70% black background texture is made once and kept across font changes.
            if (_back == null) { _back = new Texture2D(1, 1); _back.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.7f)); _back.Apply(); }
            _line = new GUIStyle(GUI.skin.label) 
                { fontSize = font, richText = false, wordWrap = false, clipping = TextClipping.Clip };
            _line.normal.textColor = Color.white;
            _heading = new GUIStyle(_line) { fontStyle = FontStyle.Bold };
            _heading.normal.textColor = new Color(1f, 0.85f, 0.3f);
            _warn = new GUIStyle(_line);
            _warn.normal.textColor = new Color(1f, 0.6f, 0.25f);
        }

        private void OnDestroy()
        {
            // The texture was made at runtime, so it is destroyed with the banner.
            if (_back != null) Destroy(_back);
        }
    }
}
