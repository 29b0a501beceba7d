/*
 * Keeps a short, time-stamped list of a settler's recent states, dropping the oldest first, and
 * formats it newest first with how long ago each state began.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // A tiny record of what a settler just did, for the `vc_report` command. Logic only: it keeps
    // the newest few entries with their times and nothing depends on the engine.
    public sealed class StateHistory
    {
        private readonly int _capacity;
        private readonly List<string> _states = new List<string>();
        private readonly List<double> _times = new List<double>();

        public StateHistory(int capacity = 10)
        {
            // A capacity below 1 is raised to 1.
            _capacity = Math.Max(1, capacity);
        }

        public void Add(string state, double at)
        {
            state = state ?? "";
            if (_states.Count > 0 && _states[_states.Count - 1] == state) return; // a repeated state is kept once
            _states.Add(state);
            _times.Add(at);
            // Once over capacity, the oldest state and its time are removed together, so the two
            // lists stay the same length.
            if (_states.Count <= _capacity) return;
            _states.RemoveAt(0);
            _times.RemoveAt(0);
        }

        // Newest first, with how long ago each one was, translated by words where given.
        public List<string> Lines(double now, Func<string, string> words)
        {
            var lines = new List<string>();
            for (int i = _states.Count - 1; i >= 0; i--)
            {
                // An empty state prints as "-".
                string text = _states[i].Length == 0 ? "-" : (words != null ? words(_states[i]) : _states[i]);
                lines.Add(text + " (" + Ago(now - _times[i]) + ")");
            }
            return lines;
        }

        private static string Ago(double seconds)
        {
            // Under 120 seconds the age is shown in seconds, with a negative age shown as 0; 90
            // gives "90 s ago" and 300 gives "5 min ago". The negated test also sends NaN to the
            // minutes branch.
            if (!(seconds < 120)) return string.Format(CultureInfo.InvariantCulture, "{0:0} min ago", seconds / 60);
            return string.Format(CultureInfo.InvariantCulture, "{0:0} s ago", Math.Max(0, seconds));
        }
    }
}
