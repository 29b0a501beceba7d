/*
 * Logs the ground around a given point without changing the world. Run first checks that the world
 * is a test world, reads the point through Coord and Read, and samples SiteSurvey into a square
 * grid. It then prints how many grid points have the game's own ground and lists every surface a
 * vertical ray meets at the centre. From that same grid it reports the steepest step between
 * neighbours and prints the heights row by row.
 */
using System;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_ground x z [radius] [step]</c>: what the game says the ground is, in a square of
    /// points around one point, and the steepest of those steps. For fitting the levelling to
    /// the step a building's foundation repairs, on a flat test world where planting one helps
    /// nothing.
    /// </summary>
    internal sealed class GroundCommand : ConsoleCommand
    {
        public override string Name => "vc_ground";
        public override string Help => "VikingColonies (test worlds): 'vc_ground <x> <z> [radius 10] [step 2]' logs the ground's heights round a point, rows north to south, with the steepest step between neighbours (to the centimetre with a step under 1 m)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_ground: test worlds only");
                return;
            }
            // Without a local player, the tilde form of Coord adds zero, so '~5' means 5.
            var mine = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Both coordinates must parse, or nothing is run; a bad radius or step falls back to
            // its default instead.
            if (args == null || args.Length < 2 || !Coord(args[0], mine.x, out float x0) || !Coord(args[1], mine.z, out float z0))
            {
                BuildCommand.Print("vc_ground <x> <z> [radius] [step]");
                return;
            }
            float radius = args.Length > 2 && Read(args[2], out float r) ? r : 10f;
            // Steps under half a metre are raised to 0.5.
            float step = args.Length > 3 && Read(args[3], out float s) ? Mathf.Max(0.5f, s) : 2f;
            // This is the number of points out from the centre on each side. Radius 10 with step 2
            // gives n = 5, an 11 by 11 grid of 121 points. Radius 100 with step 0.5 gives 200,
            // which is clamped to 20, so the grid reaches only 10 m out. A tiny or negative radius
            // still gives n = 1.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius / step), 1, 20);

            float[,] grid = new float[2 * n + 1, 2 * n + 1];
            int withGround = 0; int loaded = 0;
            for (int zi = -n; zi <= n; zi++)
            {
                for (int xi = -n; xi <= n; xi++)
                {
                    grid[zi + n, xi + n] = SiteSurvey.GroundAt(x0 + xi * step, z0 + zi * step);
                    if (SiteSurvey.HasGameGround(x0 + xi * step, z0 + zi * step)) withGround++;
                    if (SiteSurvey.GroundLoaded(x0 + xi * step, z0 + zi * step)) loaded++;
                }
            }
            BuildCommand.Print($"vc_ground: the game's ground found at {withGround} of {(2 * n + 1) * (2 * n + 1)} points ({loaded} of them loaded here, with the game's ground object)");
            // What there actually is there: every surface under that spot, the top of the stack
            // the game considers, with what each piece is. The west corner of East Beach's
            // clearing stood 2.6 m off the game's ground with nothing about it above, and there
            // was nothing here to say what was.
            var hits = Physics.RaycastAll(new Vector3(x0, 1000f, z0), Vector3.down, 2000f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so sorting by height puts the highest
            // first; only the first six are printed. The ray starts 1000 m up, runs 2000 m down
            // through every layer and ignores triggers.
            Array.Sort(hits, (a, b) => b.point.y.CompareTo(a.point.y));
            for (int i = 0; i < hits.Length && i < 6; i++)
            {
                var hit = hits[i];
                var col = hit.collider;
                // The search goes up the parents, so a collider on a child of a networked piece
                // reports that piece's prefab.
                var owner = col.GetComponentInParent<ZNetView>();
                // A Heightmap among the parents marks the game's terrain; otherwise
                // SiteScanner.DrawnAsGround decides. The bounds are world-aligned, so a rotated
                // piece reports its axis-aligned box.
                BuildCommand.Print($"vc_ground: under ({x0:0}, {z0:0}) at {hit.point.y:0.00}: '{col.name}' ({col.GetType().Name}), layer {LayerMask.LayerToName(col.gameObject.layer)}, " +
                    (col.GetComponentInParent<Heightmap>() != null ? "the game's ground" : SiteScanner.DrawnAsGround(col) ? "drawn as the ground" : "not drawn as the ground") + ", " +
                    $"{(owner != null ? "network object " + Utils.GetPrefabName(owner.gameObject) : "no network object")}, {col.bounds.size.x:0.0} x {col.bounds.size.y:0.0} x {col.bounds.size.z:0.0} m");
            }
            // The steepest step between neighbours, N/S or E/W: what a building has to be fitted to.
            float worst = 0f; string where = "";
            // Each cell is compared only with its east and north neighbours, so every adjacent
            // pair is weighed once. The strict comparison keeps the first of equal steps. If all
            // heights match, worst stays 0 and where stays empty.
            for (int zi = 0; zi <= 2 * n; zi++)
            {
                for (int xi = 0; xi <= 2 * n; xi++)
                {
                    if (xi < 2 * n && Mathf.Abs(grid[zi, xi + 1] - grid[zi, xi]) > worst) { worst = Mathf.Abs(grid[zi, xi + 1] - grid[zi, xi]); where = $"({x0 + (xi - n) * step:0}, {z0 + (zi - n) * step:0}) to the east"; }
                    if (zi < 2 * n && Mathf.Abs(grid[zi + 1, xi] - grid[zi, xi]) > worst) { worst = Mathf.Abs(grid[zi + 1, xi] - grid[zi, xi]); where = $"({x0 + (xi - n) * step:0}, {z0 + (zi - n) * step:0}) to the north"; }
                }
            }
            BuildCommand.Print($"vc_ground: round ({x0:0}, {z0:0}), every {step:0.#} m, west to east; the steepest step {worst:0.0} m over {step:0.#} m at {where}");
            // Rows print from the highest z down, so north comes first. Two decimals are used only
            // when the step is under 1 m.
            for (int zi = 2 * n; zi >= 0; zi--)
            {
                var line = new StringBuilder();
                line.Append($"vc_ground: z {z0 + (zi - n) * step,6:0}:");
                for (int xi = 0; xi <= 2 * n; xi++) line.Append(grid[zi, xi].ToString(step < 1f ? " 00.00" : " 00.0", CultureInfo.InvariantCulture));
                BuildCommand.Print(line.ToString());
            }
        }

        private static bool Read(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Reads one command argument: a number, or a number after the tilde the game's own
        /// marker and commands use for <em>here</em>. Where there is no standing point (the
        /// console, a headless run), what you give is where.
        /// </summary>
        internal static bool Coord(string word, float mine, out float value)
        {
            value = 0f;
            if (word != null && word.StartsWith("~"))
            {
                // A bare tilde means an offset of zero. When the parse fails, TryParse leaves
                // value at 0, so value becomes mine but false is returned. Example: '~-4' with
                // mine at 120 gives 116.
                bool rest = word.Length == 1 || Read(word.Substring(1), out value);
                value += mine;
                return rest;
            }
            // A plain number is taken as absolute; null or unparseable text returns false.
            return Read(word, out value);
        }
    }
}
