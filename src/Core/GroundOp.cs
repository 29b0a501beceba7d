using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// One spot of ground to change: dig a bump off, raise a hollow up, or both.
    public sealed class GroundOp
    {
        public Vec3 Position { get; }
        /// How far the change reaches around the point.
        public float Radius { get; }
        /// <summary>
        /// Set when any sample is over 0.1 above the target.
        /// </summary>
        public bool Dig { get; }
        /// Ground more than half a metre above the target.
        public bool DeepDig { get; }
        /// <summary>
        /// Set when any sample is over 0.1 below the target.
        /// </summary>
        public bool Raise { get; }
        /// <summary>
        /// Cubic metres to fill in this cell, summed from each low sample's depth times its share
        /// of area.
        /// </summary>
        public float Fill { get; }
        /// <summary>
        /// The sample points the plan read, with the fill each needed and the area each stands
        /// for, so Leftover can tell later how much is still missing.
        /// </summary>
        public IReadOnlyList<Vec3> Samples { get; }
        public IReadOnlyList<float> SampleFills { get; }
        public float SampleArea { get; }

        public GroundOp(Vec3 position, float radius, bool dig, bool raise, float fill, bool deepDig = false,
                        IReadOnlyList<Vec3> samples = null, IReadOnlyList<float> sampleFills = null, float sampleArea = 0f)
        {
            Position = position;
            Radius = radius;
            Dig = dig;
            Raise = raise;
            Fill = fill;
            DeepDig = deepDig;
            Samples = samples ?? new List<Vec3>();
            SampleFills = sampleFills ?? new List<float>();
            SampleArea = sampleArea;
        }
    }
}
