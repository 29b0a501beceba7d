/*
 * Pairs a settler's night cover kind with its ground point, set once by the constructor and
 * read-only afterwards.
 */
namespace VikingColonies.Core
{
    // The kind of cover a settler spends the night under, and the point on the ground where it is.
    public struct Shelter
    {
        public Shelter(ShelterKind kind, GroundPoint point)
        {
            Kind = kind;
            Point = point;
        }

        public ShelterKind Kind { get; }

        public GroundPoint Point { get; }
    }
}
