/*
 * Lays the workbench's area-marker prefab along the ground as dotted outlines, rebuilt from
 * nothing every frame. Update resets a per-frame use count and tries the sources in a fixed order:
 * a field-marker ghost being placed, an area post being placed, an open hut's given areas, a
 * looked-at post, and finally a looked-at field marker. Every mark comes from a pool through
 * Mark(), and pooled marks past the count used this frame are switched off. Area outlines are
 * worked out into position and facing lists only when a text key changes, and are then redrawn
 * from those lists every frame. Field squares are worked out afresh each frame.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static VikingColonies.Gui.Windows;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Visuals
{
    /// <summary>
    /// Shows the fields a stake could mark and the work areas posts set out:
    /// a ring of the workbench's area markers along each outline, laid on the
    /// ground and hidden again as soon as nothing is to be shown.
    /// </summary>
    internal sealed class FieldOutline : MonoBehaviour
    {
        /// <summary>
        /// Reflection handle on the player's private ghost field. If the field is not found, the
        /// null-conditional reads give null and both placing checks return false.
        /// </summary>
        private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

        /// <summary>
        /// Pool of marks; entries before _used are the ones shown this frame. An entry that reads
        /// null, for instance after being destroyed, is replaced in place by Mark().
        /// </summary>
        private readonly List<GameObject> _marks = new List<GameObject>();
        /// <summary>
        /// Parallel to _areaFacing: index i of each list describes the same mark.
        /// </summary>
        private readonly List<Vector3> _areaMarks = new List<Vector3>();
        private readonly List<Quaternion> _areaFacing = new List<Quaternion>();
        /// <summary>
        /// Key of the layout now held in _areaMarks. The modes share it, and their keys start
        /// differently ("place", "area", "arms", "hut"), so switching from one mode to another
        /// always forces a rebuild.
        /// </summary>
        private string _areaKey = "";

        private const float MarkSpacing = 0.6f;
        /// <summary>
        /// How long an outline stays after the player looks away; applies to both field markers and
        /// posts.
        /// </summary>
        private const float LingerSeconds = 2f;
        private GameObject _markPrefab;
        private bool _warned;
        private FieldMarker _looked;
        private float _linger;
        /// <summary>
        /// Marks handed out so far this frame; Mark() counts it up and Update uses it to find the
        /// leftovers.
        /// </summary>
        private int _used;

        // Work area outlines: marks at least 1.5 m apart, no more than 120 for
        // one area and no more than 200 for all areas drawn at once.
        private const float AreaSpacing = 1.5f;
        private const float ArmLength = 4f;
        private const int MaxAreaMarks = 120;
        private const int MaxMarksAtOnce = 200;
        // The corners of the area being drawn now, for a test; empty for a
        // lone post's arms.
        internal static Vector3[] LastAreaCorners = new Vector3[0];
        internal static int LastAreaMarks;
        internal static string LastAreaWhat = "";
        private AreaPost _lookedPost;
        private float _postLinger;

        // A post a test wants shown, until the given time.
        internal static AreaPost LookForTest;
        internal static float LookForTestUntil;

        // The hut whose window is open and whose given areas are drawn.
        private ColonyBuilding _hutDrawn;
        private float _hutLookAt;
        private bool _hutHasAreas;

        /// <summary>
        /// Runs every frame, so every outline shown must be drawn again each frame.
        /// </summary>
        private void Update()
        {
            _used = 0;
            Player p = Player.m_localPlayer;
            // Short-circuit order decides the winner: the first method that returns true draws,
            // and later ones are not called at all. Their linger timers therefore do not count
            // down on those frames.
            if (p != null && !ShowPlacing(p) && !ShowAreaPlacing(p) && !ShowHutAreas() && !ShowAreaLooked(p))
            {
                ShowLooked(p);
            }
            // Everything the pool handed out in earlier frames but not in this one is hidden.
            // Marks are never destroyed, only switched off.
            for (int i = _used; i < _marks.Count; i++)
            {
                if (_marks[i] != null && _marks[i].activeSelf)
                {
                    _marks[i].SetActive(false);
                }
            }
        }

        private bool ShowPlacing(Player player)
        {
            if (!player.InPlaceMode())
            {
                return false;
            }
            Piece piece = player.GetSelectedPiece();
            if (piece == null || Utils.GetPrefabName(piece.gameObject) != "vc_field_marker")
            {
                return false;
            }
            GameObject ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy)
            {
                return false;
            }
            // While placing, the square always uses size 5; a placed marker uses its own Size
            // instead.
            Square(ghost.transform.position, ghost.transform.rotation, 5);
            return true;
        }

        private void ShowLooked(Player player)
        {
            GameObject hover = player.GetHoverObject();
            // GetComponentInParent lets a hit on any child of the marker count.
            FieldMarker marker = hover != null ? hover.GetComponentInParent<FieldMarker>() : null;
            bool holdingTool = false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item != null && (item.m_shared.m_name == "$item_hammer" || item.m_shared.m_name == "$item_cultivator"))
                {
                    holdingTool = true;
                }
            }
            // Looking at a marker with a tool equipped restarts the linger at 2 s. Otherwise the
            // time counts down by the frame time, so the square stays for about 2 s after the
            // player looks away. A destroyed marker reads null under Unity's equality, and nothing
            // is drawn.
            if (marker != null && holdingTool)
            {
                _looked = marker;
                _linger = LingerSeconds;
            }
            else
            {
                _linger -= Time.deltaTime;
            }
            if (_looked != null && _linger > 0f)
            {
                Square(_looked.transform.position, _looked.transform.rotation, _looked.Size);
            }
        }

        /// <summary>
        /// While an area post is being placed: the rectangle from the first
        /// post to the ghost, or the two arms of a post with no partner yet.
        /// </summary>
        private bool ShowAreaPlacing(Player player)
        {
            if (!player.InPlaceMode())
            {
                return false;
            }
            Piece piece = player.GetSelectedPiece();
            if (piece == null || Utils.GetPrefabName(piece.gameObject) != "vc_area_post")
            {
                return false;
            }
            GameObject ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy)
            {
                return false;
            }
            Vector3 at = ghost.transform.position;
            // Null means the ghost would stand as a first post, which gives arms instead of a
            // rectangle.
            AreaPost first = AreaPost.PairFor(at, player.GetPlayerID(), null);
            // The marks are laid out afresh only when the first post, the
            // ghost's spot or its turn has changed.
            string key = $"place {first?.Id} {Mathf.Round(at.x * 4f)} {Mathf.Round(at.z * 4f)} {Mathf.Round(ghost.transform.eulerAngles.y)}";
            if (key != _areaKey)
            {
                _areaKey = key;
                if (first != null)
                {
                    // The ghost's spot is expressed relative to the first post's position and yaw,
                    // and that X, Z becomes the far corner of the rectangle.
                    GroundPoint far = AreaShape.Offset(CoreVectors.V(first.transform.position),
                        Quat.Yaw(first.Yaw), CoreVectors.V(at));
                    MakeRectangle(AreaShape.From(CoreVectors.V(first.transform.position),
                        Quat.Yaw(first.Yaw), far.X, far.Z), "placing a far corner");
                }
                else
                {
                    MakeArms(at, ghost.transform.eulerAngles.y, "placing a first post");
                }
            }
            // Drawn every frame even when the key is unchanged, because Update's pool reset hides
            // anything not requested again.
            DrawArea();
            return true;
        }

        /// <summary>
        /// The area a looked-at post belongs to: the whole rectangle once it
        /// is set out, else the first post's two arms. It lingers a moment
        /// after the player looks away.
        /// </summary>
        private bool ShowAreaLooked(Player player)
        {
            AreaPost post = null;
            // A test's post takes the place of the hovered one until the given time; without a
            // tool, hovering over a post counts for nothing.
            if (LookForTest != null && Time.time < LookForTestUntil)
            {
                post = LookForTest;
            }
            else if (HoldsTool(player))
            {
                GameObject hover = player.GetHoverObject();
                post = hover != null ? hover.GetComponentInParent<AreaPost>() : null;
            }
            if (post != null)
            {
                _lookedPost = post;
                _postLinger = LingerSeconds;
            }
            else
            {
                _postLinger -= Time.deltaTime;
            }
            // Returning false lets ShowLooked draw a field marker instead.
            if (_lookedPost == null || _postLinger <= 0f)
            {
                return false;
            }
            // A post that is not first draws its head's area. If the head can't be found, nothing
            // is drawn.
            AreaPost head = _lookedPost.IsFirst ? _lookedPost : AreaPost.Find(_lookedPost.HeadId);
            if (head == null)
            {
                return false;
            }
            Footprint shape = head.Shape;
            // Width and length are kept to two decimals and yaw to one, so any resize or turn of
            // the area rebuilds it.
            string key = shape != null
                ? $"area {head.Id} {head.Width:0.00} {head.Length:0.00} {head.Yaw:0.0}"
                : "arms " + head.Id;
            if (key != _areaKey)
            {
                _areaKey = key;
                if (shape != null)
                {
                    MakeRectangle(shape, "an area looked at");
                }
                else
                {
                    MakeArms(head.transform.position, head.Yaw, "a first post looked at");
                }
            }
            DrawArea();
            return true;
        }

        /// <summary>
        /// The outlines of every area a hut has been given, while its window
        /// is open -- one ring each.
        /// </summary>
        private bool ShowHutAreas()
        {
            ColonyBuilding hut = Hut.OpenHut;
            WorkerModule module = hut != null ? hut.GetComponent<WorkerModule>() : null;
            if (module == null)
            {
                // Cleared so that reopening even the same hut collects its areas at once.
                _hutDrawn = null;
                return false;
            }
            // Collecting the areas looks up every post, so it runs again only
            // for a new hut or after a quarter of a second -- never each frame.
            if (hut == _hutDrawn && Time.time < _hutLookAt)
            {
                if (_hutHasAreas)
                {
                    DrawArea();
                }
                return _hutHasAreas;
            }
            _hutDrawn = hut;
            _hutLookAt = Time.time + 0.25f;
            _hutHasAreas = false;
            List<Footprint> shapes = new List<Footprint>();
            // Each area's post id with its shape -- so an unchanged hut lays
            // nothing down afresh.
            System.Text.StringBuilder key = new System.Text.StringBuilder("hut " + hut.Id);
            foreach (string id in module.GivenAreas)
            {
                AreaPost post = AreaPost.Find(id);
                // A post counts only if it is found, is still given to this hut, and has a shape.
                Footprint shape = post != null && post.HutId == hut.Id ? post.Shape : null;
                if (shape != null)
                {
                    shapes.Add(shape);
                    key.Append($" {id} {post.Width:0.00} {post.Length:0.00} {post.Yaw:0.0}");
                }
            }
            if (shapes.Count == 0)
            {
                // The false result stays cached for the quarter second; _areaKey is left alone, so
                // an area that starts later will not match it.
                return false;
            }
            _hutHasAreas = true;
            if (key.ToString() != _areaKey)
            {
                _areaKey = key.ToString();
                MakeRectangles(shapes, "a hut's areas, its window open");
            }
            DrawArea();
            return true;
        }

        private static bool HoldsTool(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item != null && (item.m_shared.m_name == "$item_hammer" || item.m_shared.m_name == "$item_cultivator"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The areas' four sides as marks at least a metre and a half apart,
        /// spread wider where one area would take more than 120 marks or all
        /// of them together more than 200.
        /// </summary>
        private void MakeRectangle(Footprint area, string what)
        {
            // A single area is just a list of one, so both paths share the same spacing rules.
            MakeRectangles(new List<Footprint> { area }, what);
        }

        /// <summary>
        /// Spacing for each area is the largest of 1.5 m, its own perimeter / 120, and all areas'
        /// perimeter / 200. For example, HalfX 10 and HalfZ 5 give a 60 m perimeter, so the spacing
        /// is 1.5: round(20/1.5) = 13 marks per long side and 7 per short side, 40 in all. HalfX 50
        /// and HalfZ 40 give 360 m, a spacing of 3, and 120 marks.
        /// </summary>
        private void MakeRectangles(List<Footprint> areas, string what)
        {
            _areaMarks.Clear();
            _areaFacing.Clear();
            float perimeter = 0f;
            foreach (Footprint area in areas)
            {
                // The sides are 2·HalfX and 2·HalfZ, so 4·(HalfX + HalfZ) is the whole perimeter.
                perimeter += 4f * (area.HalfX + area.HalfZ);
            }
            List<Vector3> corners = new List<Vector3>();
            foreach (Footprint area in areas)
            {
                // Corners in order around the rectangle, turned from the area's own frame into
                // world positions.
                Vec3[] clock = { area.ToWorld(-area.HalfX, -area.HalfZ), area.ToWorld(area.HalfX, -area.HalfZ),
                                 area.ToWorld(area.HalfX, area.HalfZ), area.ToWorld(-area.HalfX, area.HalfZ) };
                float side = 4f * (area.HalfX + area.HalfZ);
                float spacing = Mathf.Max(new[] { AreaSpacing, side / MaxAreaMarks, perimeter / MaxMarksAtOnce });
                for (int i = 0; i < 4; i++)
                {
                    // Side i runs from corner i to corner i+1; the modulo closes the ring from the
                    // last corner back to the first.
                    Line(CoreVectors.U(clock[i]), CoreVectors.U(clock[(i + 1) % 4]), spacing);
                    corners.Add(CoreVectors.U(clock[i]));
                }
            }
            // Four corners for each area, in the order the areas were given.
            LastAreaCorners = corners.ToArray();
            LastAreaMarks = _areaMarks.Count;
            LastAreaWhat = what;
        }

        /// <summary>
        /// A lone post's two 4 m arms, marks 0.75 m apart.
        /// </summary>
        private void MakeArms(Vector3 at, float yaw, string what)
        {
            _areaMarks.Clear();
            _areaFacing.Clear();
            Quaternion wise = Quaternion.Euler(0f, yaw, 0f);
            Line(at, at + wise * Vector3.right * ArmLength, 0.75f);
            Line(at, at + wise * Vector3.forward * ArmLength, 0.75f);
            // Empty corners mark arms rather than a rectangle.
            LastAreaCorners = new Vector3[0];
            LastAreaMarks = _areaMarks.Count;
            LastAreaWhat = what;
        }

        /// <summary>
        /// A run of marks along one side, each one's blade along the side.
        /// </summary>
        private void Line(Vector3 a, Vector3 b, float spacing)
        {
            Vector3 d = b - a; d.y = 0f;
            int steps = Mathf.Max(1, Mathf.RoundToInt(d.magnitude / spacing));
            Quaternion forward = d.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(d) : Quaternion.identity;
            for (int s = 0; s < steps; s++)
            {
                Vector3 p = Vector3.Lerp(a, b, (s + 0.5f) / steps);
                // Each mark is set 5 cm above the terrain height at its own point, so it follows
                // slopes.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.05f;
                _areaMarks.Add(p);
                _areaFacing.Add(forward);
            }
        }

        private void DrawArea()
        {
            for (int i = 0; i < _areaMarks.Count; i++)
            {
                // If Mark() returns null there is no prefab; the loop stops, and the outline is
                // left partly drawn or not drawn at all.
                GameObject blade = Mark();
                if (blade == null)
                {
                    return;
                }
                blade.transform.SetPositionAndRotation(_areaMarks[i], _areaFacing[i]);
            }
        }

        /// <summary>
        /// Each pair of consecutive corners is joined, with the last wrapping to the first. Marks
        /// are spaced about 0.6 m apart, so a 6 m side takes round(10) = 10 marks. Ground heights
        /// are looked up every frame, because squares are not cached.
        /// </summary>
        private void Square(Vector3 centre, Quaternion rotation, int size)
        {
            Vec3[] corners = FieldGrid.Corners(CoreVectors.V(centre), CoreVectors.Q(rotation), size, 1.25f);
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 a = CoreVectors.U(corners[i]);
                Vector3 b = CoreVectors.U(corners[(i + 1) % corners.Length]);

                Vector3 vector = b - a;
                vector.y = 0f;
                int count = Mathf.Max(1, Mathf.RoundToInt(vector.magnitude / MarkSpacing));
                Quaternion rotation2 = vector.sqrMagnitude > 0.0001f
                    ? Quaternion.LookRotation(vector) : Quaternion.identity;
                for (int s = 0; s < count; s++)
                {
                    Vector3 point = Vector3.Lerp(a, b, (s + 0.5f) / count);
                    point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.05f;
                    GameObject mark = Mark();
                    if (mark == null)
                    {
                        return;
                    }
                    mark.transform.SetPositionAndRotation(point, rotation2);
                }
            }
        }

        private GameObject Mark()
        {
            if (_markPrefab == null)
            {
                // The prefab is taken from the workbench's area-marker projector. While it can't
                // be found, the lookup runs again on every call.
                GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                CraftingStation station = bench != null ? bench.GetComponent<CraftingStation>() : null;
                CircleProjector marker = station != null && station.m_areaMarker != null ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
                _markPrefab = marker != null ? marker.m_prefab : null;
                if (_markPrefab == null)
                {
                    if (!_warned)
                    {
                        Log.Warn("Workbench area marker not found; field outlines are disabled.");
                    }
                    // The warning is logged once, but the method still returns null on every call.
                    _warned = true;
                    return null;
                }
            }
            if (_used >= _marks.Count || _marks[_used] == null)
            {
                // Parented under this component's object, so marks go away with it.
                GameObject blade = Object.Instantiate(_markPrefab, transform);
                blade.name = "vc_field_mark";
                if (_used < _marks.Count)
                {
                    _marks[_used] = blade;
                }
                else
                {
                    _marks.Add(blade);
                }
            }
            // Post-increment: this frame's next call gets the following pool slot.
            GameObject result = _marks[_used++];
            // SetActive is called only when the state actually changes.
            if (!result.activeSelf)
            {
                result.SetActive(true);
            }
            return result;
        }
    }
}
