/*
 * Answers take-down questions from plain flags, with no state of its own: WhileClosing steps a
 * closing building, MayTakeDown gates the start, ForStore picks how a store is emptied, and the
 * last two decide which beds and old pieces hold things up.
 */
namespace VikingColonies.Core
{
    /// <summary>When a building may be taken down, and what to do with a store or a bed on the way.</summary>
    public static class TakeDownRules
    {
        /// <summary>The next step while closing.</summary>
        /// <remarks>Already taking down: Reopen. An unfinished order: Wait while a repair
        /// runs, else Reopen. A finished order with a store not yet empty: Wait.
        /// Otherwise TakeDown.</remarks>
        public static ClosingStep WhileClosing(bool storeEmpty, bool orderDone, bool repairing, bool takingDown)
        {
            // Order matters here: a building already being taken down is reopened whatever its
            // order or store, and an unfinished order is judged before the store.
            if (takingDown) { return ClosingStep.Reopen; }
            if (!orderDone) { return repairing ? ClosingStep.Wait : ClosingStep.Reopen; }
            if (!storeEmpty) { return ClosingStep.Wait; }
            return ClosingStep.TakeDown;
        }

        /// <summary>Whether a building may be taken down: never the town hall; otherwise
        /// only without an order or with a finished one, and only with its store empty.</summary>
        public static bool MayTakeDown(bool isTownHall, bool hasOrder, bool orderDone,
                                       bool storeEmpty = true)
        {
            // storeEmpty defaults to true, so callers that leave it out get an answer from the
            // town hall and the order alone.
            return !isTownHall && (!hasOrder || orderDone) && storeEmpty;
        }

        /// <summary>How a store is emptied before it is taken down: at once when empty;
        /// else by couriers when there are some and more than gear is left, or by the
        /// worker himself.</summary>
        public static StoreTakeDown ForStore(bool storeEmpty, bool hasCourier, bool onlyGearLeft)
        {
            // Example: a full store with couriers about but only gear left is emptied by the
            // worker himself.
            if (!storeEmpty) { return hasCourier && !onlyGearLeft ? StoreTakeDown.CouriersEmptyIt : StoreTakeDown.EmptyItYourself; }
            return StoreTakeDown.Now;
        }

        /// <summary>A bed with an owner is left standing.</summary>
        public static bool LeaveStanding(bool isBed, long bedOwner)
        {
            // An owner id of 0 counts as no owner.
            return isBed && bedOwner != 0L;
        }

        /// <summary>An old piece blocks the take-down when it is a player's bed or is
        /// already counted as taken.</summary>
        public static bool OldPieceBlocks(bool isPlayersBed, bool countedTaken)
        {
            return isPlayersBed || countedTaken;
        }
    }
}
