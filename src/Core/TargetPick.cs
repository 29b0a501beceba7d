/*
 * Fight-targeting data: per-target facts, distance and bite timing, and a pick recording its
 * source and an index.
 */
namespace VikingColonies.Core
{
    public enum TargetFrom { Nobody, Brain, Bite, Nearest }
    /// <summary>
    /// From defaults to Nobody and Index to 0, so an unset pick still carries index 0; check From
    /// before using Index.
    /// </summary>
    public struct TargetPick
    {
        public TargetFrom From;
        public int Index;
    }
    public struct TargetCandidate
    {
        public float Distance;
        public bool AttackingColony;
        public bool Stale;
    }
    public struct TargetFacts
    {
        public bool IsPlayer;
        public bool IsSettler;
        // tamed
        public bool Tamed;
        public bool Dead;
        public bool Hostile;
        public bool PassiveAnimal;
        public bool AttackingColony;
        public bool Tameable;
        public bool BeingTamed;
        public bool HurtColony;
    }
    public struct TargetNear
    {
        public float Distance;
        public double SinceBitten;
        public bool Outsider;
    }
}
