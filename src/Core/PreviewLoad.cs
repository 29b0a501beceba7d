using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>
    /// Tab-separated lines describing planned pieces, one per line. Pure text
    /// building, nothing to load and nothing to place.
    /// </summary>
    public static class PreviewLoad
    {
        /// <summary>
        /// Column order here must match the order Line joins its fields; a reader splitting on tabs
        /// relies on both agreeing.
        /// </summary>
        public const string Header = "index\tprefab\tx\ty\tz\tstands\tsupport\tneeds\tmost\tcolour";

        public static string Line(int index, string prefab, Vec3 at, bool stands,
            float? support, float? needs, float? most, float? colour)
        {
            return string.Join("\t", new[]
            {
                index.ToString(CultureInfo.InvariantCulture),
                prefab,
                Num(at.X, "0.##"), Num(at.Y, "0.##"), Num(at.Z, "0.##"),
                stands ? "1" : "0",
                Num(support, "0.#"), Num(needs, "0.#"), Num(most, "0.#"),
                Num(colour, "0.###"),
            });
        }

        private static string Num(float? v, string format)
        {
            // A missing value becomes an empty field rather than zero, so the column count stays
            // fixed and "no value" differs from 0.
            return v.HasValue ? v.Value.ToString(format, CultureInfo.InvariantCulture) : "";
        }
    }
}
