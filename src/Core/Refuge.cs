namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a fleeing settler has made it into his walls. Reaching his spot
    /// counts as in; so does staying inside the walls, in room to settle, for a
    /// while without getting any closer to the spot. Trying too long without
    /// progress, while the doorway is not busy, he gives up.
    /// </summary>
    public sealed class RefugeProgress
    {
        public bool Settled { get; private set; }

        public void Restart(double now)
        {
            Settled = false;
            _keptOffSince = -1;
            _tryingSince = now;
        }

        /// <summary>Time spent waiting does not count toward giving up.</summary>
        public void Wait(double now)
        {
            _tryingSince = now;
        }

        /// <param name="onSpot">Whether he stands on his spot.</param>
        /// <param name="withinWalls">Whether he is inside his colony's buildings.</param>
        /// <param name="fromDoor">How far he is from the doorway.</param>
        /// <param name="toSpot">How far he is from his spot.</param>
        /// <param name="doorPasses">Settlers seen going through that doorway, counted since startup.</param>
        /// <param name="doorBusy">Whether something stands in the doorway.</param>
        /// <param name="now">In realtime seconds.</param>
        public RefugeStep Step(bool onSpot, bool withinWalls, float fromDoor, float toSpot,
            int doorPasses, bool doorBusy, double now)
        {
            // A new doorway pass resets the give-up clock, but not on the first reading, when
            // _passesSeen still holds -1.
            if (doorPasses != _passesSeen)
            {
                if (_passesSeen >= 0)
                    _tryingSince = now;
                _passesSeen = doorPasses;
            }

            // Inside the walls, and far enough in from the door to settle.
            bool welcome = withinWalls && IndoorRules.RoomToSettle(fromDoor);

            // Reaching the spot or leaving the room undoes having settled.
            if (Settled)
            {
                if (onSpot || !welcome)
                    Settled = false;
            }

            bool kept = !onSpot && welcome;
            if (!kept)
                _keptOffSince = -1;
            else if (_keptOffSince < 0 || toSpot < _closest - 0.3f)
            {
                _keptOffSince = now;
                _closest = toSpot;
            }
            // Kept off his spot long enough without getting closer, he settles
            // where he is.
            bool settled = false;
            if (!Settled && kept && now - _keptOffSince >= 8)
            {
                Settled = true;
                settled = true;
            }

            bool done = onSpot || Settled;

            // Being in, or inside the walls at all, restarts the clock.
            if (done || withinWalls)
                _tryingSince = now;
            // A busy doorway keeps him trying.
            bool gaveUp = !doorBusy && now - _tryingSince > 45;
            return new RefugeStep(done, settled, gaveUp);
        }

        private double _keptOffSince = -1;
        private float _closest;
        private double _tryingSince;
        private int _passesSeen = -1;
    }

    public struct RefugeStep
    {
        public RefugeStep(bool @in, bool justSettled, bool givesUp)
        {
            In = @in;
            JustSettled = justSettled;
            GivesUp = givesUp;
        }

        public bool In { get; }
        public bool JustSettled { get; }
        public bool GivesUp { get; }
    }
}
