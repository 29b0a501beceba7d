namespace VikingColonies.Core
{
    /// <summary>A snapshot of a guard's moment, all that <see cref="GuardBrain.Decide"/> sees.</summary>
    public struct GuardSituation
    {
        public bool HasWeapon;
        public bool Retreating;
        public bool HasTarget;
        public bool AtPost;
        public bool PatrolDue;
        public bool Patrolling;
        public bool Loading;
    }
}
