using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a chest's side faces away from a person, so they walk round it (<see cref="ChestRound"/>).
    /// </summary>
    public static class ChestSides
    {
        /// <summary>
        /// True when the direction from the chest to the person points more than 120 degrees away
        /// from the chest's forward direction.
        /// </summary>
        public static bool Behind(float fromX, float fromZ, float forwardX, float forwardZ)
        {
            double f = Math.Sqrt(fromX * fromX + fromZ * fromZ);
            double n = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // A person standing right on the chest, or a direction naming nowhere, decides
            // nothing: with no angle there is no behind.
            if (f < 0.1 || n < 0.001) return false;
            // A cosine below -0.5 means more than 120 degrees off the forward direction; exactly
            // 120 does not count.
            return (fromX * forwardX + fromZ * forwardZ) / (f * n) < -0.5;
        }
    }

    public sealed class ChestRound
    {
        private const int Round = 1;
        private const int Failed_ = 2;
        private const int PlannedSide = 3;
        private const int PlannedChest = 4;
        private const int Direct = 5;

        public ChestStep AtReach(string chest, bool wallBetween)
        {
            // State 0 means no entry: a chest never seen or forgotten by Leave.
            int state = State(chest);
            switch (state)
            {
                case 0:
                case PlannedSide:
                case PlannedChest:
                    // A wall blocks taking in every unsettled state and leaves that state as it
                    // is.
                    if (wallBetween) return ChestStep.GoRound;
                    if (state != 0)
                        _chests[chest] = state == PlannedSide ? Round : Direct;
                    return ChestStep.Take;
                // Round, Failed and Direct take without looking at walls again.
                default: return ChestStep.Take;
            }
        }

        /// <summary>
        /// Whether a chest is checked on arrival: true while it is new or still only planned.
        /// </summary>
        public bool ChecksOnArrival(string chest)
        {
            switch (State(chest))
            {
                case 0:
                case PlannedSide:
                case PlannedChest: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Sets a chest down as one they are walking round.
        /// </summary>
        public void WentRound(string chest)
        {
            if (chest != null) _chests[chest] = Round;
        }

        /// <summary>
        /// Sets a chest down as one that could not be taken this way.
        /// </summary>
        public void Failed(string chest)
        {
            if (chest != null) _chests[chest] = Failed_;
        }

        /// <summary>
        /// Whether a chest is being gone round now, or was planned to be.
        /// </summary>
        public bool GoingRound(string chest) => State(chest) == Round || State(chest) == PlannedSide;

        /// <summary>
        /// Whether a chest is still new: no state recorded for it.
        /// </summary>
        public bool IsNew(string chest) => State(chest) == 0;

        /// <summary>
        /// Where a person heads for a chest: a new chest is planned via its open side if it has one,
        /// otherwise straight at the chest.
        /// </summary>
        public ChestGoal FirstGoal(string chest, bool hasOpenSide)
        {
            // Only a new chest gets a plan, so calling again keeps the first choice.
            if (chest != null && State(chest) == 0) _chests[chest] = hasOpenSide ? PlannedSide : PlannedChest;
            // A chest planned straight, or settled as Direct or Failed, is approached at the chest
            // itself.
            return GoingRound(chest) ? ChestGoal.OpenSide : ChestGoal.Chest;
        }

        /// <summary>
        /// Forgets every chest so the next one is seen new.
        /// </summary>
        public void Leave() => _chests.Clear();

        private int State(string chest) => chest != null && _chests.TryGetValue(chest, out int s) ? s : 0;

        private readonly System.Collections.Generic.Dictionary<string, int> _chests
            = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Forgets every chest when the held site or a new site calls for it.
        /// </summary>
        public void Relook(bool heldSite, bool newSite)
        {
            // Both flags are read either way; either one is enough to forget every chest.
            if (heldSite | newSite) Leave();
        }
    }
}
