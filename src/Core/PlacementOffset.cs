/*
 * Tracks a height offset for the selected piece, moved in quarter-metre steps. Selecting a
 * different piece resets the offset to that piece's start. Raise and Lower then step it, and Clamp
 * keeps it on the step grid counted from that start and within Limit of zero.
 */
using System;

namespace VikingColonies.Core
{
    public sealed class PlacementOffset
    {
        public const float Step = 0.25f;

        public const float Limit = 2f;

        private string _piece = "";

        private float _start;

        public float Value { get; private set; }

        public float Moved => Value - _start;

        public void Raise() => Value = Clamp(Value + Step);

        public void Lower() => Value = Clamp(Value - Step);

        public void Select(string piece) => Select(piece, null);

        /// <summary>
        /// Re-selecting the same piece keeps the current offset. A null name counts as empty, and
        /// reachBelow is only read when the piece changes.
        /// </summary>
        public void Select(string piece, Func<float> reachBelow)
        {
            piece = piece ?? "";
            if (piece == _piece) return;
            _piece = piece;
            _start = Value = StartFor(piece, reachBelow != null ? reachBelow() : 0f);
        }

        /// <summary>
        /// Pieces with posts start at 0, others start raised by their reach below, and the named
        /// piece always starts at 0.75.
        /// </summary>
        public static float StartFor(string piece, float reachBelow)
        {
            if (piece == "vc_hut_storehouse") return 0.75f;
            return GroundRule.HasPosts(reachBelow) ? 0f : Math.Max(0f, reachBelow);
        }

        /// <summary>
        /// Example: with start 0.75, the step bounds are ceil(-11) = -11 and floor(5) = 5, so
        /// values run from -2 to 2 in steps from 0.75.
        /// </summary>
        private float Clamp(float value)
        {
            double steps = Math.Round((value - _start) / Step);
            double most = Math.Ceiling((-Limit - _start) / Step - 0.0001);
            double least = Math.Floor((Limit - _start) / Step + 0.0001);
            return (float)(_start + Math.Max(most, Math.Min(least, steps)) * Step);
        }
    }
}
