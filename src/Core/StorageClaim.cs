namespace VikingColonies.Core;

/// <summary>One settler's knock on a chest that another has open: knock first, take it after a few tries.</summary>
public sealed class StorageClaim
{
    /// <summary>
    /// A settler rests a few seconds before knocking again, so the colony doesn't flicker every simulation tick: once a second
    /// is more often than a person would ask for the same barrel.
    /// </summary>
    public const float AskAgainAfter = 1f;

    /// <summary>
    /// How often a settler knocks on the same chest first. Past this, someone who is not playing the colony
    /// no longer stands the colony still, and the settler opens the chest themselves.
    /// </summary>
    public const int AsksBeforeTaking = 5;

    private long _askedOwner;
    private int _asks;
    private float _lastAsked;

    /// <summary>Takes the package and owner from FetchTarget, and this side of BuildingManager is the settler's claim on the chest: ExpectedUseFinished, ClaimUse, ReleaseStuckUse and the use_claimed_by row the rest of the colony reads to know who has it open.
    /// </summary>
    public StorageStep Next(bool isOwner, bool openHere, bool openOnNetwork, long owner, float now)
    {
        // Owning it, having it open here, or no owner at all ends the asking; the count is reset
        // for the next owner.
        if (isOwner || openHere || owner == 0)
        {
            _askedOwner = 0;
            if (!isOwner)
            {
                // Opened here by someone else is Busy; with no owner the settler takes it.
                return openHere ? StorageStep.Busy : StorageStep.Take;
            }

            return StorageStep.Use;
        }

        // A new owner starts the count again; the same owner is asked no more than once a second.
        if (owner != _askedOwner)
        {
            _askedOwner = owner;
            _asks = 0;
        }
        else if (now - _lastAsked < AskAgainAfter)
        {
            return StorageStep.Wait;
        }

        // One whose ZDO has not arrived is unable to be asked — a settler knocks at a closed door,
        // and a chest they cannot see is one they take.
        if (_asks >= AsksBeforeTaking && !openOnNetwork)
        {
            _askedOwner = 0;
            return StorageStep.Take;
        }

        // Asks only count while the owner is not on the network, so an owner who is there is asked
        // indefinitely.
        if (!openOnNetwork)
        {
            _asks++;
        }

        _lastAsked = now;
        return StorageStep.Ask;
    }
}
