/*
 * Samples the game's ground height on a square grid centred on a point, finds the largest height
 * difference between two grid neighbours, and prints a summary line followed by one line per grid
 * row. Run checks the world, parses the arguments, fills a (2n+1) by (2n+1) array, scans it for
 * the steepest step, then prints the rows from the highest z down.
 */
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_ground <x> <z> [radius] [step]': the game's own ground heights round a point
    /// (ZoneSystem.GetGroundHeight), printed to the console and the log: a grid, rows north to
    /// south, with the steepest step between two neighbours. Test worlds; cheat.
    /// </summary>
    internal sealed class GroundCommand : ConsoleCommand
    {
        public override string Name => "vc_ground";
        public override string Help => "VikingColonies (test worlds): 'vc_ground <x> <z> [radius 10] [step 2]' logs the ground's heights round a point, rows north to south, with the steepest step between neighbours (to the centimetre with a step under 1 m)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Only a world whose name passes the test-world check is sampled; in the main menu
            // ZNet is absent, so the command stops here.
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_ground: test worlds only");
                return;
            }
            if (args == null || args.Length < 2 || !Read(args[0], out float x) || !Read(args[1], out float z))
            {
                Construction.BuildCommand.Print("vc_ground <x> <z> [radius] [step]");
                return;
            }
            float radius = args.Length > 2 && Read(args[2], out float r) ? r : 10f;
            float step = args.Length > 3 && Read(args[3], out float s) ? Mathf.Max(0.5f, s) : 2f;
            // n is the number of samples on each side of the centre: radius 10 and step 2 give n =
            // 5, an 11 by 11 grid. Radius 100 at step 2 would give 50 but is capped at 20, so that
            // grid reaches only 40 m each way.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius / step), 1, 20);
            var heights = new float[2 * n + 1, 2 * n + 1];
            for (int row = -n; row <= n; row++)
            {
                for (int col = -n; col <= n; col++)
                {
                    heights[row + n, col + n] = ZoneSystem.instance.GetGroundHeight(
                        new Vector3(x + col * step, 0f, z + row * step));
                }
            }
            // Each cell is compared with its east neighbour (next column, larger x) and its north
            // neighbour (next row, larger z), so every adjacent pair is checked once. On a tie the
            // first pair found is kept, and a flat grid leaves the step at 0 with no place named.
            float steepest = 0f;
            string where = "";
            for (int row = 0; row <= 2 * n; row++)
            {
                for (int col = 0; col <= 2 * n; col++)
                {
                    if (col < 2 * n && Mathf.Abs(heights[row, col + 1] - heights[row, col]) > steepest)
                    {
                        steepest = Mathf.Abs(heights[row, col + 1] - heights[row, col]);
                        where = $"({x + (col - n) * step:0}, {z + (row - n) * step:0}) to the east";
                    }
                    if (row < 2 * n && Mathf.Abs(heights[row + 1, col] - heights[row, col]) > steepest)
                    {
                        steepest = Mathf.Abs(heights[row + 1, col] - heights[row, col]);
                        where = $"({x + (col - n) * step:0}, {z + (row - n) * step:0}) to the north";
                    }
                }
            }
            Construction.BuildCommand.Print(
                $"vc_ground: round ({x:0}, {z:0}), every {step:0.#} m, west to east; the steepest step " +
                $"{steepest:0.0} m over {step:0.#} m at {where}");
            for (int row = 2 * n; row >= 0; row--)
            {
                var line = new StringBuilder($"vc_ground: z {z + (row - n) * step,6:0}:");
                // Heights are printed with the invariant culture and at least two integer digits,
                // so a height of 40 shows as 40.0, or as 40.00 when the step is under 1 m.
                for (int col = 0; col <= 2 * n; col++)
                    line.Append(heights[row, col].ToString(step < 1f ? " 00.00" : " 00.0", CultureInfo.InvariantCulture));
                Construction.BuildCommand.Print(line.ToString());
            }
        }

        private static bool Read(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
