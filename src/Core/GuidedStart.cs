/*
 * Works out the guided start from a StartFacts snapshot: Done tests one step, Next walks the steps
 * in enum order to the first unfinished one, and LastDone looks back from there. The name-code
 * helpers build each step's text codes from its enum name, and the camp step has no done line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The guided start's checklist: each step's done test, the step the player
    /// is on, and the steps' name codes.</summary>
    public static class GuidedStart
    {
        /// <summary>Each step's own test.</summary>
        public static bool Done(StartStep step, StartFacts facts)
        {
            // A null snapshot counts every step as not done, so Next returns Camp.
            if (facts == null) { return false; }
            switch (step)
            {
                case StartStep.Camp:         return facts.HasCamp;
                case StartStep.BuilderHut:   return facts.BuiltBuilderHut;
                case StartStep.Worker:       return facts.HasWorker;
                case StartStep.Longhouse:    return facts.BuiltLonghouse;
                // Steps that are switched off count as done, so Next moves past them. Example:
                // SettlersEat true, FoodEach 5 and CampFood 4 is not done; with FoodEach 0, one
                // food is enough.
                case StartStep.Food:         return !facts.SettlersEat || facts.CampFood >= Math.Max(1, facts.FoodEach);
                case StartStep.Watchtower:   return facts.BuiltWatchtower;
                case StartStep.CampLevel2:   return !facts.LevelsOn || facts.CampLevel >= 2;
                default:                     return false;
            }
        }

        /// <summary>The checklist shows on the overview while tips are on and a step is
        /// still left; 'ravenHints' does not change it.</summary>
        public static bool ShowsOnOverview(bool huginTips, bool ravenHints, StartStep next)
        {
            return huginTips && next != StartStep.None;
        }

        /// <summary>The step the player is on: the first not yet done ('None' once
        /// every step is done).</summary>
        public static StartStep Next(StartFacts facts)
        {
            // The StartStep values from Camp up to, but not including, None are the steps, so
            // their order in the enum is the checklist order; later steps already done don't move
            // Next past an earlier undone one.
            for (StartStep s = StartStep.Camp; s < StartStep.None; s++)
            {
                if (!Done(s, facts)) { return s; }
            }
            return StartStep.None;
        }

        /// <summary>The last done step before the one the player is on, 'None' where
        /// there is none.</summary>
        public static StartStep LastDone(StartFacts facts)
        {
            // When Next is Camp the loop starts below Camp and does not run, giving None.
            for (StartStep s = Next(facts) - 1; s >= StartStep.Camp; s--)
            {
                if (Done(s, facts)) { return s; }
            }
            return StartStep.None;
        }

        /// <summary>True when a roster job counts the settlement as having a worker:
        /// every job but the builder.</summary>
        public static bool CountsAsWorker(string job)
        {
            // Only the exact job 'builder' is excluded, and a null or empty job means no worker.
            return !string.IsNullOrEmpty(job)
                && job != "builder";
        }

        /// <summary>The done lines of one settlement, in step order, skipping the camp.</summary>
        public static IEnumerable<string> StaleLines(StartFacts facts)
        {
            // Iterated lazily, so the facts are read when the caller enumerates, not when it
            // calls.
            for (StartStep s = StartStep.BuilderHut; s < StartStep.None; s++)
            {
                if (Done(s, facts)) { yield return LineToken(s); }
            }
        }

        /// <summary>The name code of a step, such as '$vc_step_worker'.</summary>
        public static string Token(StartStep step)
        {
            return "$vc_step_" + Snake(step);
        }

        /// <summary>The done line's name code (empty for the camp step).</summary>
        public static string LineToken(StartStep step)
        {
            // None stands for the finished checklist and has its own line code, while Camp gives
            // an empty code. Example: Worker gives '$vc_step_worker_line'.
            if (step == StartStep.None) { return "$vc_step_done_line"; }
            if (step == StartStep.Camp) { return ""; }
            return Token(step) + "_line";
        }

        /// <summary>The done line's name code; the builder hut's line is empty once the
        /// colony tip has been said.</summary>
        public static string LineToken(StartStep step, bool colonyTipSaid)
        {
            if (step == StartStep.BuilderHut && colonyTipSaid) { return ""; }
            return LineToken(step);
        }

        // PascalCase step names to the code's snake_case words.
        static string Snake(StartStep step)
        {
            switch (step)
            {
                // Without these two cases the words would run together, as in 'builderhut'.
                case StartStep.BuilderHut: return "builder_hut";
                case StartStep.CampLevel2: return "camp_level_2";
                default:                   return step.ToString().ToLowerInvariant();
            }
        }
    }
}
