/*
 * Holds a guard's round: the hut ids to stop at in order, the round's shape and direction, and a
 * short phrase that describes it. RoundHut pairs a hut id, never null, with its ground position.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    public struct RoundHut
    {
        public RoundHut(string id, float x, float z)
        {
            Id = id ?? "";
            X = x;
            Z = z;
        }

        public string Id { get; }

        public float X { get; }

        public float Z { get; }
    }

    public sealed class RoundPlan
    {
        public RoundPlan(List<string> stops, RoundShape shape, bool sunwise, bool campPass, bool pauseAlways)
        {
            // The list is kept as passed, so later changes by the caller show through.
            Stops = stops;
            Shape = shape;
            Sunwise = sunwise;
            CampPass = campPass;
            PauseAlways = pauseAlways;
        }

        public List<string> Stops { get; }

        public RoundShape Shape { get; }

        public bool Sunwise { get; }

        public bool CampPass { get; }

        public bool PauseAlways { get; }

        public string Words
        {
            get
            {
                // A Loop goes the whole way. Any other shape goes half way, coming back past the
                // camp when CampPass is set.
                string way = Shape == RoundShape.Loop ? "the whole way" :
                    CampPass ? "half way and back past the camp" : "half way";
                string hand = Sunwise ? "sunwise" : "against the sun";
                return $"{way}, {hand}";
            }
        }
    }
}
