namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a settler held on a seat is still where it was put down, and what
    /// is done when it is not.
    /// </summary>
    public sealed class SeatHold
    {
        // Where a seat is and where its settler was put down counts as unmoved up to this far.
        public const float SlipDistance = 1f;

        /// <summary>
        /// Whether a settler is being held on a seat.
        /// </summary>
        public bool Holding { get; private set; }

        /// <summary>
        /// Begins holding.
        /// </summary>
        public void Start()
        {
            Holding = true;
        }

        /// <summary>
        /// Stops holding.
        /// </summary>
        public void Stop()
        {
            Holding = false;
        }

        /// <summary>
        /// What one look at the seat comes to: nothing while nothing is held, release
        /// when this side does not own the settler, and otherwise keep or let go by
        /// whether the seat is there and how far it is from where it was put down.
        /// </summary>
        public SeatStep Step(bool owner, bool seatThere, float distance)
        {
            if (!Holding)
            {
                return SeatStep.Nothing;
            }
            // Not owning the settler always releases it, before the seat or distance is looked at.
            if (!owner)
            {
                return SeatStep.Release;
            }
            // Exactly one unit away still counts as unmoved.
            return seatThere && distance <= SlipDistance ? SeatStep.Keep : SeatStep.LetGo;
        }
    }
}
