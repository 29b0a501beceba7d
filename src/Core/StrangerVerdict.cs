/*
 * Turns one row's reply, or the absence of one, into an outcome, orders the rows for sending, and
 * sums the outcomes of a run. Each row's outcome goes into StrangerTally.Add, or into NoTarget
 * when the row was aimed at nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>How a remote call sent from another computer is judged.</summary>
    public enum StrangerOutcome
    {
        Refused,
        NotRefused,
        NotReached
    }

    public static class StrangerVerdict
    {
        /// <summary>What one row's outcome is. A row with no answer of its own is refused when its keys did not move; a
        /// row whose answer never came is unreached when it checks before acting, and not refused otherwise; any other
        /// answer is judged against the row's refusal.</summary>
        public static StrangerOutcome Judge(StrangerRpc row, string answer, bool keysMoved)
        {
            if (row.Answer == "")
            {
                return keysMoved ? StrangerOutcome.NotRefused : StrangerOutcome.Refused;
            }
            // A null answer means nothing came back. Only rows that check before acting count that
            // as not reached.
            if (answer == null)
            {
                return row.Pre ? StrangerOutcome.NotReached : StrangerOutcome.NotRefused;
            }
            return IsRefusal(row, answer) ? StrangerOutcome.Refused : StrangerOutcome.NotRefused;
        }

        /// <summary>Whether an answer is one of the row's refusals; a row with several names them joined with |.</summary>
        public static bool IsRefusal(StrangerRpc row, string answer)
        {
            // An empty refusal never matches, so such a row is never refused by its answer. For
            // example, the refusal "a|b" with the answer "b" counts as a refusal.
            return answer != null && row.Refusal != "" && row.Refusal.Split('|').Contains(answer);
        }

        /// <summary>The rows in the order to send them, with the rows named in late last, in late's order.</summary>
        public static IEnumerable<StrangerRpc> SendingOrder(IEnumerable<StrangerRpc> rows, IList<string> late)
        {
            List<StrangerRpc> all = rows.ToList();
            // Rows named in late go to the end in late's order. A name listed twice in late yields
            // its rows twice, and a name that matches no row adds nothing.
            return all.Where(r => !late.Contains(r.Name))
                .Concat(late.SelectMany(name => all.Where(r => r.Name == name)));
        }

    }

    /// <summary>What a run's rows sum to.</summary>
    public sealed class StrangerTally
    {
        /// <summary>
        /// Only the three outcomes are summed. NoTarget rows are already inside NotRefused, so
        /// WithNoTarget is never added a second time.
        /// </summary>
        public int Rows => Refused + NotRefused + NotReached;
        public int Refused { get; private set; }
        public int NotRefused { get; private set; }
        public int NotReached { get; private set; }
        public int WithNoTarget { get; private set; }

        public void Add(StrangerOutcome outcome)
        {
            if (outcome == StrangerOutcome.Refused) { Refused++; return; }
            if (outcome == StrangerOutcome.NotReached) { NotReached++; return; }
            NotRefused++;
        }

        /// <summary>A row that was aimed at nothing: counted apart, and as not refused.</summary>
        public void NoTarget() { WithNoTarget++; NotRefused++; }

        public string Summary()
        {
            return string.Format("{0} refused, {1} not refused, {2} not reached of {3} rows ({4} with no target)",
                Refused, NotRefused, NotReached, Rows, WithNoTarget);
        }
    }
}
