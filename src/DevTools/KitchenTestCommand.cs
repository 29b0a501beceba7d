/*
 * Registers the vc_kitchentest console command, which only works in test worlds. It reads its
 * words as option flags and starts the kitchen test coroutine.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class KitchenTestCommand : ConsoleCommand
    {
        public override string Name => "vc_kitchentest";
        public override string Help => "VikingColonies (test worlds): a Chieftain's Camp and a Mead Hall " +
            "here with a cauldron and a cooking station over fires and a cook; the Kitchen list made to its " +
            "amount and no more, never eaten, from the spare food only, the colony's reserve kept, a dish " +
            "with a missing ingredient left; then at hall level 3 a feast laid on the hall's table, a " +
            "serving each that evening with two left, and bread through the prep table and the oven; " +
            "breakfast's roasts the settlers' first, nothing made while the hall's chest is full, a feast " +
            "whose dish the hall makes laid from raw food, and what a feast lacks named all at once. " +
            "'vc_kitchentest corner': the kitchen as the 1 Nov run had it, then nobody in the hall's " +
            "doorway after the feast's evening (check 17), and a settler inside walking to the hemmed-in " +
            "corner never goes out (check 18). Removes what it made. 'vc_kitchentest two': the two-player " +
            "checks only, with a virtual second player (2 Nov): a feast laid by their own piece still feeds " +
            "the settlers, and both players changing the list at once; 'two silent' and 'two stranger' are " +
            "their must-fail runs. 'vc_kitchentest eatoff' (with Colony.SettlersEat off first): checks 19-21 " +
            "only, nothing of the settlers' meals held back where nobody eats: the cook keeps no reserve, a " +
            "newcomer needs no food, the People list shows nobody hungry.";
        /// <summary>
        /// Marks this as a cheat command for Jotunn's console handling.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Refuses to run without a local player, a network instance, or a world listed as a
            // test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_kitchentest: test worlds only");
                return;
            }
            // The words are lower-cased into a set, so order, letter case and repeats do not
            // matter. Words that match no option are ignored.
            var flags = new System.Collections.Generic.HashSet<string>(args.Select(a => a.ToLowerInvariant()));
            // Runs the test as a coroutine on the plugin, so it can wait across frames. This call
            // returns as soon as the test has started.
            Plugin.Instance.StartCoroutine(KitchenTest.Run(player, flags.Contains("two"),
                flags.Contains("silent"), flags.Contains("stranger"),
                flags.Contains("corner"), flags.Contains("eatoff")));
        }
    }
}
