/*
 * Holds the game-free steps of sending someone away: Check refuses the ask before it is made,
 * Confirming and TimedOut time the two presses and the wait for an answer, SlotsNeeded and Fits
 * test whether a recalled load fits the inventory, and Token and DoneToken turn outcomes into
 * localization tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    // Pure rules of sending one of the colony's people away. None of this
    // touches the game, so it is tested on its own.
    public static class SendAwayRules
    {
        // The second press has to come inside this long after the first, or it
        // only opens a new confirmation.
        public const float ConfirmSeconds = 5f;
        // How long an answer is waited for.
        public const float AnswerSeconds = 30f;
        // Why the ask will not be made at all, in the order they are asked.
        public static SendAwayRefusal Check(bool mayManage, RosterEntry entry)
        {
            // The order decides the message: someone without the right to manage hears NotYours
            // even when the entry is also absent.
            if (!mayManage) { return SendAwayRefusal.NotYours; }
            if (entry == null) { return SendAwayRefusal.NotOnRoster; }
            if (entry.IsMissing) { return SendAwayRefusal.Missing; }
            return SendAwayRefusal.None;
        }
        // Whether the ask has waited for an answer too long.
        public static bool TimedOut(float askedAt, float now)
        {
            // Exactly 30 seconds after the ask already counts as timed out.
            return now - askedAt >= AnswerSeconds;
        }

        // Whether a press now confirms an earlier one.
        public static bool Confirming(float pressedAt, float now)
        {
            // An infinite or NaN press time means no earlier press, and a clock earlier than the
            // press never confirms. Pressed at 10, a press at 14.9 confirms and one at 15 starts
            // over.
            return !Single.IsInfinity(pressedAt) && !Single.IsNaN(pressedAt) && now >= pressedAt && now - pressedAt < ConfirmSeconds;
        }
        // The gear they leave behind at the cairn, encoded.
        public static string ToolsGoing(IEnumerable<GearItem> gear)
        {
            return GearKit.Encode(GearLoss.ForCairn(gear));
        }
        // How many inventory cells recalling a load will take: cells are whole
        // stacks, only what does not fit into existing stacks counts. Pure so it
        // is checked without the game.
        public static int SlotsNeeded(IEnumerable<KeyValuePair<string, int>> load, Func<string, int> stackSize, Func<string, int> roomInStacks)
        {
            int slots = 0;
            foreach (KeyValuePair<string, int> entry in load ?? new KeyValuePair<string, int>[0])
            {
                int maxStack = stackSize != null ? stackSize(entry.Key) : 0;
                // Items whose stack size is unknown, or that come with no count, take no cells.
                if (maxStack <= 0 || entry.Value <= 0) { continue; }
                // Room left in existing stacks is taken off first, never below 0. Twenty-five
                // items with stacks of 20 and 3 spare in stacks leaves 22, which needs (22 + 19) /
                // 20 = 2 cells.
                int toAdd = entry.Value - Math.Max(0, roomInStacks != null ? roomInStacks(entry.Key) : 0);
                if (toAdd > 0) { slots += (toAdd + maxStack - 1) / maxStack; }
            }
            return slots;
        }
        // Whether the whole load fits into the free inventory cells.
        public static bool Fits(IEnumerable<KeyValuePair<string, int>> load, int freeSlots, Func<string, int> stackSize, Func<string, int> roomInStacks)
        {
            // Negative free cells count as none, so then only a load needing no cells fits.
            return SlotsNeeded(load, stackSize, roomInStacks) <= System.Math.Max(0, freeSlots);
        }
        // What is said when they are gone: nothing carried, some left beside,
        // or everything carried.
        public static string DoneToken(int carried, int beside)
        {
            if (carried <= 0) { return "$vc_send_away_done_nothing"; }
            // Nothing carried gives the nothing token whatever was left beside.
            return beside > 0 ? "$vc_send_away_done_beside" : "$vc_send_away_done";
        }

        public static string Token(SendAwayRefusal why)
        {
            switch (why)
            {
                case SendAwayRefusal.NotYours: return "$vc_not_your_colony";
                case SendAwayRefusal.NotOnRoster: return "$vc_send_away_none";
                case SendAwayRefusal.Missing: return "$vc_send_away_missing";
                case SendAwayRefusal.NoRoom: return "$vc_send_away_no_room";
                // None and any other value fall to the try-again token.
                default: return "$vc_send_away_try_again";
            }
        }
    }
}
