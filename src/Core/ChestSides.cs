/*
 * Decides how a settler should reach a chest. Behind compares his position relative to the chest
 * with the chest's forward way. ChestRound remembers, per chest name, one small state: absent
 * means not met, and planned, going round, failed and direct are stored as ints. FirstGoal plans a
 * new chest; AtReach then settles a planned one once he arrives; WentRound and Failed record
 * outcomes; Leave and Relook wipe everything.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a settler stands behind a chest, judged from where he stands
    /// relative to the chest and the way the chest faces.
    /// </summary>
    public static class ChestSides
    {
        /// <summary>
        /// Whether the point lies behind the chest: more than 120 degrees off its
        /// forward way. A point too close to the chest, or a chest with no forward
        /// way, is never behind.
        /// </summary>
        public static bool Behind(float fromX, float fromZ, float forwardX, float forwardZ)
        {
            // The point and forward are both 2D x/z vectors relative to the chest; comparing the
            // cosine of the angle between them with -0.5 is the 120° test.
            double length1 = Math.Sqrt(fromX * fromX + fromZ * fromZ);
            double length2 = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            if (length1 < 0.1 || length2 < 0.001) return false; // nothing to judge by, so not behind
            // With forward (0, 1), a point at (0, -2) gives -1 and is behind. A point at (2, -1)
            // gives -1 / √5 ≈ -0.45 and is not.
            return (fromX * forwardX + fromZ * forwardZ) / (length1 * length2) < -0.5;
        }
    }

    /// <summary>
    /// What the settler has learnt about reaching each chest: not met yet, going
    /// round to its open side, failed, planned by its side or by the chest itself,
    /// or reached directly.
    /// </summary>
    public sealed class ChestRound
    {
        /// <summary>
        /// State 0 is never stored; a chest missing from the map reads as not met.
        /// </summary>
        private const int Round = 1, Failed_ = 2, PlannedSide = 3, PlannedChest = 4, Direct = 5;
        private readonly Dictionary<string, int> _chests = new Dictionary<string, int>();

        /// <summary>
        /// At the place he was told to go: a chest not yet met or only planned is
        /// gone round when a wall is between them, and otherwise taken, a planned
        /// one being recorded as gone round or reached directly. Any other is taken.
        /// </summary>
        public ChestStep AtReach(string chest, bool wallBetween)
        {
            int state = State(chest);
            // Chests already going round, failed or direct are taken without checking the wall.
            if (state != 0 && state != PlannedSide && state != PlannedChest) return ChestStep.Take;

            if (wallBetween) return ChestStep.GoRound;
            // A wall sends him round without changing the state. With no wall, a planned side
            // becomes Round and a planned chest becomes Direct, so the next arrival takes it at
            // once.
            if (state != 0) _chests[chest] = state == PlannedSide ? Round : Direct;
            return ChestStep.Take;
        }

        /// <summary>Whether this chest is checked when the settler arrives: one not met yet, or one only planned.</summary>
        public bool ChecksOnArrival(string chest)
        {
            switch (State(chest))
            {
                case 0:
                case PlannedSide:
                case PlannedChest:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>He is on his way round it.</summary>
        public void WentRound(string chest) { if (chest != null) _chests[chest] = Round; }

        /// <summary>It could not be reached, so it is not tried again.</summary>
        public void Failed(string chest) { if (chest != null) _chests[chest] = Failed_; }

        /// <summary>Whether he is going round it to its open side.</summary>
        public bool GoingRound(string chest) { return State(chest) == Round || State(chest) == PlannedSide; }

        /// <summary>One not met at all.</summary>
        public bool IsNew(string chest) { return State(chest) == 0; }

        /// <summary>Where to head for a chest: its open side when he is going round it, else the chest. A chest not met yet is planned here.</summary>
        public ChestGoal FirstGoal(string chest, bool hasOpenSide)
        {
            // Only a chest not yet met is planned, so later calls never overwrite a state already
            // learnt.
            if (chest != null && State(chest) == 0) _chests[chest] = hasOpenSide ? PlannedSide : PlannedChest;
            // A newly planned chest with an open side reads as PlannedSide, so the first goal is
            // already the open side.
            return GoingRound(chest) ? ChestGoal.OpenSide : ChestGoal.Chest;
        }

        /// <summary>Forgets every chest.</summary>
        public void Leave() { _chests.Clear(); }

        /// <summary>A site held or a new one taken forgets how every chest was met.</summary>
        public void Relook(bool heldSite, bool newSite)
        {
            // Either flag wipes all chests; with both false nothing changes.
            if (heldSite || newSite) Leave();
        }

        /// <summary>
        /// A null chest always reads as 0, not met, and is never stored.
        /// </summary>
        private int State(string chest) { int n; return chest != null && _chests.TryGetValue(chest, out n) ? n : 0; }
    }
}
