/*
 * Draws see-through previews with Graphics.DrawMesh, which renders for the current frame only, so
 * the outlines exist just while Update keeps drawing them and no object is created. Each frame
 * draws, in order, the site preview plan in its verdict's colour, the candidate room's cells,
 * quick start's outlines in green, and, with a colony hammer out, the open pieces of unfinished
 * sites within 50 units. All of these share one per-frame mesh cap, so the earlier kinds win when
 * it runs out. Piece meshes come from PartsOf, which reads each prefab's renderers once and caches
 * them by name. The four materials are built on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Visuals
{
    /// <summary>The site check, drawn: the pieces the layout would put on the ground, shown see-through in
    /// green, yellow or red after the site check's verdict, the candidate room's cells, quick start's drafts,
    /// and, while a hammer is out, the open pieces of every unfinished build site nearby. The drawing borrows
    /// the prefab's own meshes, nothing is spawned, so nothing gets written to a save.</summary>
    internal sealed class BuildOutline : MonoBehaviour
    {
        /// <summary>
        /// Cached per prefab name, including null for a prefab that is missing or has no usable
        /// meshes, so no prefab is searched twice.
        /// </summary>
        private static readonly Dictionary<string, List<Part>> s_parts = new Dictionary<string, List<Part>>();
        /// <summary>
        /// Reads the player's m_buildPieces, the piece table of the tool being used to place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, PieceTable> s_buildPieces =
            AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

        /// <summary>
        /// Measured as full 3D distance from the player to the site's construction module.
        /// </summary>
        private const float SiteRange = 50f;
        /// <summary>
        /// Counts parts and room cells, not submeshes, across everything drawn in one frame.
        /// </summary>
        private const int MaxMeshesPerFrame = 800;

        private Material _green, _yellow, _red, _site;
        /// <summary>
        /// Keeps a failed shader search from being repeated every frame.
        /// </summary>
        private bool _tried;
        private int _drawn;
        private PieceTable _lastTable;
        private bool _lastWasHammer;

        /// <summary>A piece's own geometry, with its transform relative to the prefab root.</summary>
        private struct Part
        {
            public Mesh Mesh;
            public Matrix4x4 Local;
        }

        private void Update()
        {
            // Without materials nothing at all is drawn this frame.
            if (!Materials()) return;
            _drawn = 0;
            // The site preview needs both a plan and a verdict; without a verdict nothing is drawn
            // rather than falling back to green.
            if (SitePreview.Active && SitePreview.Plan != null && SitePreview.Verdict != null)
                Draw(SitePreview.Plan, MaterialFor(SitePreview.Verdict.Colour), null);
            if (SitePreview.Active && HousePlacing.OnHousePath && HousePlacing.Shape != null && HousePlacing.Probe != null)
                DrawRoom(HousePlacing.Shape, HousePlacing.Probe, MaterialFor(HousePlacing.Verdict.Colour));

            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (List<PlannedPiece> outline in QuickStartPlanner.Outlines(player.transform.position))
                Draw(outline, _green, null);

            if (!HammerOut(player)) return;
            Vector3 at = player.transform.position;
            foreach (ConstructionModule module in ConstructionModule.All)
            {
                if (module == null || !module.IsValid) continue;
                if (Vector3.Distance(module.transform.position, at) > SiteRange) continue;
                BuildOrderRecord order = module.Order;
                // Finished orders are skipped; passing the order makes Draw show only its open
                // pieces, in pale blue.
                if (order == null || order.State == BuildState.Done) continue;
                Draw(module.Plan, _site, order);
            }
        }

        /// <summary>Whether the carried tool builds colony buildings, memoised per PieceTable so its pieces are
        /// not searched every frame.</summary>
        private bool HammerOut(Player player)
        {
            // Outside placement mode there is no table, and so no site outlines are drawn.
            PieceTable table = player.InPlaceMode() ? s_buildPieces(player) : null;
            if (table == null) return false;
            // Searched again only when the carried table changes; a single colony building among
            // its pieces makes it count as a hammer.
            if (table != _lastTable)
            {
                _lastTable = table;
                _lastWasHammer = table.m_pieces != null && table.m_pieces.Any(p =>
                    p != null && BuildingTypes.ByPrefab(p.name) != null);
            }
            return _lastWasHammer;
        }

        private void Draw(IReadOnlyList<PlannedPiece> plan, Material material, BuildOrderRecord order)
        {
            foreach (PlannedPiece piece in plan)
            {
                // Once the cap is reached, the rest of this plan and, through the shared counter,
                // every later draw this frame is dropped.
                if (_drawn >= MaxMeshesPerFrame) return;
                // With an order, pieces that are not open are skipped; without one, every valid
                // piece is drawn.
                if (!piece.IsValid || order != null && !order.IsOpen(piece.Index)) continue;
                List<Part> parts = PartsOf(piece.Prefab);
                if (parts == null) continue;
                // Scale is always one; the piece's world placement times each part's
                // prefab-relative matrix puts the part where it would stand.
                Matrix4x4 trs = Matrix4x4.TRS(CoreVectors.U(piece.Position),
                    CoreVectors.U(piece.Rotation), Vector3.one);
                foreach (Part part in parts)
                {
                    // Each submesh is drawn with the same see-through material on layer 0, for
                    // every camera, casting and receiving no shadows.
                    for (int sub = 0; sub < part.Mesh.subMeshCount; sub++)
                        Graphics.DrawMesh(part.Mesh, trs * part.Local, material, 0, null, sub,
                            null, false, false);
                    _drawn++;
                }
            }
        }

        /// <summary>A candidate room, one flat tile per cell, lifted a short step off the floor under it.</summary>
        private void DrawRoom(RoomShape shape, RoomProbe probe, Material material)
        {
            Mesh mesh = CellMesh();
            // Tiles are 0.92 wide and deep; the y scale of 1 changes nothing on a flat quad.
            Vector3 scale = new Vector3(CellSize, 1f, CellSize);
            const float LiftOff = OverFloor;
            foreach (int key in shape.Cells)
            {
                if (_drawn >= MaxMeshesPerFrame) return;
                // Each packed cell key unpacks to grid x and z, which the probe turns into a world
                // centre and the floor height there.
                RoomShape.Unkey(key, out int gx, out int gz);
                Vector3 centre = probe.Centre(gx, gz);
                centre.y = probe.FloorY(gx, gz) + LiftOff;
                // probe.Frame turns each tile to the room's orientation.
                Graphics.DrawMesh(mesh, Matrix4x4.TRS(centre, probe.Frame, scale),
                    material, 0, null, 0, null, false, false);
                _drawn++;
            }
        }

        private const float CellSize = 0.92f;

        /// <summary>How far a room tile is lifted off the floor, so the floor does not swallow it.</summary>
        private const float OverFloor = 0.03f;

        private static Mesh s_cell;

        /// <summary>A unit square, with both triangle windings so it is seen from either side.</summary>
        private static Mesh CellMesh()
        {
            if (s_cell != null) return s_cell;
            s_cell = new Mesh { name = "vc_room_cell" };
            // Corners sit at ±0.5 on x and z and flat at y 0, so scaling by CellSize gives the
            // tile its size.
            s_cell.vertices = new[]
            {
                new Vector3(-0.50f, 0, -0.50f), new Vector3(-0.50f, 0, 0.50f),
                new Vector3(0.50f, 0, 0.50f), new Vector3(0.50f, 0, -0.50f)
            };
            // 0,1,2 and 0,2,3 face one way; 2,1,0 and 3,2,0 are the same triangles reversed.
            s_cell.triangles = new[] { 0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0 };
            s_cell.RecalculateBounds();
            return s_cell;
        }

        /// <summary>LOD0's renderers where the prefab has a LODGroup; otherwise all its mesh renderers.</summary>
        private static List<Part> PartsOf(string prefabName)
        {
            if (s_parts.TryGetValue(prefabName, out List<Part> cached)) return cached;
            List<Part> parts = null;
            GameObject prefab = PiecePlacer.Prefab(prefabName);
            if (prefab != null)
            {
                // The root's worldToLocal times each renderer's localToWorld gives the renderer's
                // placement relative to the root, whatever position the prefab itself holds.
                Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
                LODGroup group = prefab.GetComponentInChildren<LODGroup>();
                LOD[] lods = group != null ? group.GetLODs() : null;
                // Only LOD0 is taken, so coarser copies of the same geometry are not drawn over
                // it; without a LOD group every MeshRenderer is used, and skinned meshes are left
                // out.
                IEnumerable<Renderer> renderers = lods != null && lods.Length > 0
                    ? lods[0].renderers
                    : (IEnumerable<Renderer>)prefab.GetComponentsInChildren<MeshRenderer>();
                foreach (Renderer renderer in renderers)
                {
                    MeshFilter filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                    // Renderers without a mesh filter or mesh are skipped; if none remain, parts
                    // stays null and is cached as null.
                    if (filter == null || filter.sharedMesh == null) continue;
                    if (parts == null) parts = new List<Part>();
                    parts.Add(new Part { Mesh = filter.sharedMesh, Local = toLocal * renderer.transform.localToWorldMatrix });
                }
            }
            s_parts[prefabName] = parts;
            return parts;
        }

        /// <summary>Created once after a shader search. UI/Default is the fallback where Sprites/Default is not
        /// found.</summary>
        private bool Materials()
        {
            // _green stands for all four materials, since they are made together.
            if (_green != null) return true;
            if (_tried) return false;
            _tried = true;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null)
            {
                Log.Warn("No see-through shader found; building outlines are not drawn (the site check's line still shows).");
                return false;
            }
            // Alphas of 0.28 to 0.32 for the verdict colours and 0.12 for unfinished sites leave
            // the world visible through them.
            _green = Make(shader, new Color(0.35f, 1f, 0.45f, 0.28f));
            _yellow = Make(shader, new Color(1f, 0.85f, 0.25f, 0.28f));
            _red = Make(shader, new Color(1f, 0.3f, 0.3f, 0.32f));
            _site = Make(shader, new Color(0.7f, 0.85f, 1f, 0.12f));
            Log.Info("Building outlines are drawn with the '" + shader.name + "' shader");
            return true;
        }

        private static Material Make(Shader shader, Color colour)
        {
            // The transparent queue, drawn after the opaque world.
            return new Material(shader) { color = colour, renderQueue = 3000 };
        }

        private Material MaterialFor(SiteColour colour)
        {
            // Any colour other than red or yellow, green included, draws green.
            switch (colour)
            {
                case SiteColour.Red: return _red;
                case SiteColour.Yellow: return _yellow;
                default: return _green;
            }
        }
    }
}
