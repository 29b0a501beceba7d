using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Creative mode's decisions: whether a player builds free, and who a
    /// remote hand has to be - as data so they are tested without the game.
    /// </summary>
    public static class CreativeRules
    {
        /// <summary>
        /// The pause between two pieces when finishing all.
        /// </summary>
        public const float FinishAllGapSeconds = 0.5f;

        /// <summary>
        /// Where "Finish all" goes, in this order: orders that are not done,
        /// not paused and not a removal, camp orders last, then by when they
        /// were created.
        /// </summary>
        public static IList<int> FinishAllSequence(IReadOnlyList<FinishCandidate> orders)
        {
            // Camp orders sort after all others; orders created at the same time keep their index
            // order.
            return Enumerable.Range(0, orders.Count)
                .Where(i => !orders[i].Done && !orders[i].Paused
                    && orders[i].Kind != OrderKind.Remove)
                .OrderBy(i => orders[i].IsCamp ? 1 : 0)
                .ThenBy(i => orders[i].Created)
                .ToList();
        }

        /// <summary>
        /// Off decides first, then whether the sender may manage; a world
        /// without build cost or an admin sender is accepted, and otherwise
        /// the refusal says whether the admin state could not be known.
        /// </summary>
        public static CreativeRefusal Refusal(CreativeSetting setting, bool worldNoBuildCost,
            bool senderIsAdmin, bool adminKnowable, bool senderMayManage)
        {
            // Any setting other than Auto refuses before the sender is even looked at.
            if (setting != CreativeSetting.Auto)
            {
                return CreativeRefusal.Off;
            }
            if (!senderMayManage)
            {
                return CreativeRefusal.NotManager;
            }
            // A world without build cost lets any manager in, even when their admin state is
            // unknown.
            if (worldNoBuildCost || senderIsAdmin)
            {
                return CreativeRefusal.None;
            }
            if (!adminKnowable)
            {
                return CreativeRefusal.AdminUnknown;
            }
            return CreativeRefusal.NotCreative;
        }

        /// <summary>
        /// A player builds free when creative is not switched off and either
        /// the world or the player has no build cost.
        /// </summary>
        public static bool IsCreative(CreativeSetting setting, bool worldNoBuildCost,
            bool playerNoCost)
        {
            return setting == CreativeSetting.Auto && (worldNoBuildCost || playerNoCost);
        }

        /// <summary>
        /// The highest level a piece may be placed at: 5 for the town hall,
        /// otherwise the hall's level, clamped.
        /// </summary>
        public static int MaxPlacedLevel(bool isTownHall, int hallLevel)
        {
            // A town hall can always go to 5, whatever the hall's level is.
            return isTownHall ? 5 : HutLevels.Clamp(hallLevel);
        }

        /// <summary>
        /// Steps a placed level by `step`, the current level first capped at
        /// `max`, the result kept between 0 and `max`.
        /// </summary>
        public static int StepPlacedLevel(int current, int step, int max)
        {
            // Example: current 7, max 5, step -1 gives 4, because the current level is first
            // capped at 5.
            return Math.Max(0, Math.Min(max, Math.Min(current, max) + step));
        }

        /// <summary>
        /// How many of the asked settlers may be added before the population
        /// reaches `cap`; never below 0.
        /// </summary>
        public static int SettlersToAdd(int asked, int settlers, int cap)
        {
            // Example: asked 5, settlers 8, cap 10 gives 2. Already at or past the cap gives 0.
            return Math.Max(0, Math.Min(asked, cap - settlers));
        }

        /// <summary>
        /// Only the world setting frees builders; a player without build cost does not.
        /// </summary>
        public static bool BuildersFree(CreativeSetting setting, bool worldNoBuildCost)
        {
            return setting == CreativeSetting.Auto && worldNoBuildCost;
        }

        public static bool SupplyNeeded(CreativeSetting setting, bool worldNoBuildCost)
        {
            return !BuildersFree(setting, worldNoBuildCost);
        }

        /// <summary>
        /// Settlers eat when the server says so, unless builders are free and
        /// the colony has eating switched off.
        /// </summary>
        public static bool SettlersEat(bool serverSettlersEat, CreativeSetting setting,
            bool worldNoBuildCost, bool colonyEatOff)
        {
            return serverSettlersEat && !(BuildersFree(setting, worldNoBuildCost) && colonyEatOff);
        }

        /// <summary>
        /// Whether a remote hand is accepted: creative is not off, the sender
        /// may manage, and the world has no build cost or the sender is an
        /// admin.
        /// </summary>
        public static bool OwnerAccepts(CreativeSetting setting, bool worldNoBuildCost,
            bool senderIsAdmin, bool senderMayManage)
        {
            return setting == CreativeSetting.Auto && senderMayManage
                && (worldNoBuildCost || senderIsAdmin);
        }

        /// <summary>
        /// Whether the sender of the packet being read is an admin: on this
        /// computer the local view decides, a packet from the server is
        /// trusted, and on the server the server's own answer decides.
        /// </summary>
        public static bool SenderIsAdmin(bool fromThisComputer, bool thisIsServer,
            bool localAdminOrHost, bool fromServer, bool serverSaysAdmin)
        {
            if (fromThisComputer)
            {
                // The host always counts as admin for what it sends itself.
                return thisIsServer || localAdminOrHost;
            }
            if (fromServer && !thisIsServer)
            {
                // A client takes the server's packets as coming from an admin.
                return true;
            }
            // A client cannot vouch for another client, so that case is never admin.
            return thisIsServer && serverSaysAdmin;
        }
    }
}
