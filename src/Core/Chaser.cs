/*
 * Holds a chaser's ground position, speed and reach together with the chased settler's speed, the
 * inputs DoorRace weighs against each other.
 */
namespace VikingColonies.Core
{
    // Something chasing a settler: where it is, how fast it moves, how far it reaches, and how
    // fast the settler it chases moves.
    public struct Chaser
    {
        public Chaser(GroundPoint at, float speed, float reach, float mySpeed)
        {
            At = at;
            Speed = speed;
            Reach = reach;
            MySpeed = mySpeed;
        }

        public GroundPoint At { get; }

        public float Speed { get; }

        public float Reach { get; }

        public float MySpeed { get; }
    }
}
