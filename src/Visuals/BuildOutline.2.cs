using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Visuals
{
    /// <summary>
    /// See-through outlines of planned buildings: the site preview while one is being placed, tinted green,
    /// yellow or red by its verdict, and the still-missing pieces of nearby construction sites while the local
    /// player holds the hammer. Pieces are drawn from the meshes of their prefab's first LOD level, at most
    /// <see cref="MaxMeshesPerFrame"/> parts a frame.
    /// </summary>
    internal sealed class BuildOutline : MonoBehaviour
    {
        private const float SiteRange = 50f;
        private const int MaxMeshesPerFrame = 800;

        private static readonly Dictionary<string, List<Part>> s_parts = new Dictionary<string, List<Part>>();
        private static readonly AccessTools.FieldRef<Player, PieceTable> s_buildPieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

        private Material _green;
        private Material _yellow;
        private Material _red;
        private Material _site;
        private bool _tried;

        private int _drawn;
        private PieceTable _lastTable;
        private bool _lastWasHammer;

        private void Update()
        {
            // Materials that failed once stop all drawing for the session.
            if (!Materials()) return;
            _drawn = 0;

            // The site preview is drawn before the sites, so it always gets the first share of the
            // per-frame budget.
            if (SitePreview.Active && SitePreview.Plan != null && SitePreview.Verdict != null)
                Draw(SitePreview.Plan, MaterialFor(SitePreview.Verdict.Colour), null);

            var player = Player.m_localPlayer;
            if (player == null || !HammerOut(player)) return;

            var mine = player.transform.position;
            foreach (var site in ConstructionModule.All)
            {
                if (site == null || !site.IsValid) continue;
                // This is a full 3D distance, unlike the flat checks elsewhere.
                if (Vector3.Distance(site.transform.position, mine) > SiteRange) continue;
                var order = site.Order;
                if (order == null || order.State == BuildState.Done) continue;
                Draw(site.Plan, _site, order);
            }
        }

        /// <summary>On only while the local player builds with the hammer; cached per piece table so the scan is once per mode.</summary>
        private bool HammerOut(Player player)
        {
            // The piece table is read through a field ref on a private game field.
            var pieces = player.InPlaceMode() ? s_buildPieces(player) : null;
            if (pieces == null) return false;  // not in build mode
            // The check is redone only when the piece table object changes. A table whose pieces
            // change in place keeps its old answer.
            if (pieces != _lastTable)
            {
                _lastTable = pieces;
                _lastWasHammer = pieces.m_pieces != null && pieces.m_pieces.Any(p => p != null && BuildingTypes.ByPrefab(p.name) != null);
            }
            return _lastWasHammer;
        }

        private void Draw(IReadOnlyList<PlannedPiece> plan, Material material, BuildOrderRecord order)
        {
            foreach (var planned in plan)
            {
                // The budget is checked per piece, so a piece with many parts can go past
                // MaxMeshesPerFrame before the stop.
                if (_drawn >= MaxMeshesPerFrame) return;
                if (!planned.IsValid) continue;                               // a prefab that didn't load has nothing to draw
                if (order != null && !order.IsOpen(planned.Index)) continue;  // an order draws only what is still missing
                var parts = PartsOf(planned.Prefab);
                if (parts == null) continue;

                var world = Matrix4x4.TRS(planned.Position.U(), planned.Rotation.U(), Vector3.one);
                // Each part counts one toward the budget, however many submeshes it has.
                for (int i = 0; i < parts.Count; i++, _drawn++)
                {
                    var part = parts[i];
                    for (int sub = 0; sub < part.Mesh.subMeshCount; sub++)
                        Graphics.DrawMesh(part.Mesh, world * part.Local, material, 0, null, sub, null, false, false);
                }
            }
        }

        /// <summary>A prefab's meshes relative to its root, from its first LOD level where it has one; cached per prefab, misses included.</summary>
        private static List<Part> PartsOf(string prefabName)
        {
            if (s_parts.TryGetValue(prefabName, out var parts)) return parts;

            var prefab = PiecePlacer.Prefab(prefabName);
            if (prefab != null)
            {
                // Part matrices are taken relative to the prefab root, so placing them needs only
                // the piece's own position and rotation.
                Matrix4x4 toThisObject = prefab.transform.worldToLocalMatrix;
                var group = prefab.GetComponentInChildren<LODGroup>();
                var lods = group != null ? group.GetLODs() : null;
                // Without an LOD group, every mesh renderer is used, so low-detail copies may draw
                // on top of each other.
                IEnumerable<Renderer> renderers = lods != null && lods.Length > 0 ? lods[0].renderers : prefab.GetComponentsInChildren<MeshRenderer>();
                foreach (var renderer in renderers)
                {
                    var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                    if (filter == null || filter.sharedMesh == null) continue;
                    if (parts == null) parts = new List<Part>();
                    parts.Add(new Part { Mesh = filter.sharedMesh, Local = toThisObject * renderer.transform.localToWorldMatrix });
                }
            }
            // A null entry is cached too, so a prefab that is missing or has no meshes is looked
            // up only once.
            s_parts[prefabName] = parts;
            return parts;
        }

        private bool Materials()
        {
            // Green stands in for all four materials, since they are all made together.
            if (_green != null) return true;
            if (_tried) return false;   // asked once per session
            _tried = true;

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) { Log.Warn("No see-through shader found; building outlines are not drawn (the site check's line still shows)."); return false; }
            _green = Make(shader, new Color(0.35f, 1f, 0.45f, 0.28f));
            _yellow = Make(shader, new Color(1f, 0.85f, 0.25f, 0.28f));
            _red = Make(shader, new Color(1f, 0.3f, 0.3f, 0.32f));
            _site = Make(shader, new Color(0.7f, 0.85f, 1f, 0.12f));

            Log.Info("Building outlines are drawn with the '" + shader.name + "' shader");
            return true;
        }

        /// <summary>
        /// Queue 3000 draws these in the transparent pass, after opaque geometry.
        /// </summary>
        private static Material Make(Shader shader, Color colour) => new Material(shader) { color = colour, renderQueue = 3000 };

        private Material MaterialFor(SiteColour colour) =>
            colour == SiteColour.Red ? _red
            : colour == SiteColour.Yellow ? _yellow
            : _green;

        private struct Part { public Mesh Mesh; public Matrix4x4 Local; }
    }
}
