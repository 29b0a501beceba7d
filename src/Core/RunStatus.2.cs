using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>
    /// One line of the test banner: what is said, and whether it is news that something went wrong.
    /// </summary>
    public sealed class BannerLine
    {
        public string Text;
        /// <summary>Any colouring is the display's to pick, so the model stays free of it.</summary>
        public bool Warn;
    }

    /// <summary>
    /// What a settlement-test run is said to be doing, written by the test and read back by the game
    /// to show a banner while a run is under way.
    /// </summary>
    public sealed class RunStatus
    {
        /// <summary>A status not refreshed for longer than this is taken as stale.</summary>
        public const int StaleSeconds = 30;
        /// <summary>The longest a banner line may be.</summary>
        public const int MaxLine = 120;
        public const string Heading = "A test is running: please don't play. It ends by itself.";

        public string Scenario { get; private set; } = "";
        public string Who { get; private set; } = "";
        public long UpdatedAt { get; private set; }
        public long StartedAt { get; private set; }
        public string Text { get; private set; } = "";
        public int Step { get; private set; }
        public int Steps { get; private set; }
        public string Test { get; private set; } = "";
        public int Passed { get; private set; }
        public int Failed { get; private set; }
        public int Expected { get; private set; }
        public string Last { get; private set; } = "";
        public bool Done { get; private set; }

        /// <summary>
        /// A status read from text: each line is a name, a space and a value.  Lines without a
        /// space after the name, and names that are not known, are skipped.
        /// </summary>
        public static RunStatus Parse(string text)
        {
            // Fields not in the text keep their defaults of empty and zero.
            RunStatus run = new RunStatus();
            if (string.IsNullOrEmpty(text))
            {
                return run;
            }
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int space = line.IndexOf(' ');
                // A space at the very start leaves an empty name, so that line is skipped too.
                if (space <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, space);
                string value = line.Substring(space + 1).Trim();
                switch (name)
                {
                    case "updated_at": run.UpdatedAt = Int64(value); break;
                    case "started_at": run.StartedAt = Int64(value); break;
                    case "scenario": run.Scenario = value; break;
                    case "who": run.Who = value; break;
                    case "step": run.Step = Int(value); break;
                    case "steps": run.Steps = Int(value); break;
                    case "text": run.Text = value; break;
                    case "test": run.Test = value; break;
                    case "passed": run.Passed = Int(value); break;
                    case "failed": run.Failed = Int(value); break;
                    case "expected": run.Expected = Int(value); break;
                    case "last": run.Last = value; break;
                    // Only the exact word "yes" marks the run done.
                    case "done": run.Done = value == "yes"; break;
                }
            }
            return run;
        }

        private static long Int64(string value)
        {
            long number;
            // NumberStyles.None rejects signs and spaces, so "-5" reads as 0.
            return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0L;
        }

        private static int Int(string value)
        {
            int number;
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        public bool IsFresh(long now)
        {
            // Abs lets a clock set slightly behind the writer still count; a time of 0 is never
            // fresh.
            return UpdatedAt > 0L && Math.Abs(now - UpdatedAt) <= StaleSeconds;
        }

        /// <summary>
        /// The banner's lines in order: the heading, how the scenario stands, what it has checked,
        /// and how long it has been running and who holds the game.  The checks line warns when
        /// any check failed.
        /// </summary>
        public List<BannerLine> Lines(long now)
        {
            List<BannerLine> lines = new List<BannerLine>();
            lines.Add(new BannerLine { Text = Heading });
            string scenario = Scenario.Length > 0 ? Scenario : "a scenario";
            lines.Add(Line(Step > 0
                ? string.Format("{0} · step {1} of {2}: {3}", scenario, Step, Steps, Text)
                : scenario + " · " + Text, false));
            if (Test.Length > 0)
            {
                // Trailing underscore because "checked" is a C# keyword.
                int checked_ = Passed + Failed;
                string what;
                if (Done)
                {
                    what = string.Format("{0} done: {1} passed, {2} failed", Test, Passed, Failed);
                }
                else if (checked_ == 0)
                {
                    what = Test + ": started, no checks yet";
                }
                else
                {
                    // "of about" appears only when more checks are expected than done.
                    what = string.Format("{0}: {1}{2} checks done ", Test, checked_,
                        Expected > checked_ ? " of about " + Expected : "")
                        + string.Format("({0} passed, {1} failed){2}", Passed, Failed,
                            Last.Length > 0 ? " · last: " + Last : "");
                }
                lines.Add(Line(what, Failed > 0));
            }
            string elapsed = StartedAt > 0L ? Elapsed(now - StartedAt) + " so far" : "";
            string held = Who.Length > 0 ? "the game is held by " + Who : "";
            if (elapsed.Length > 0 || held.Length > 0)
            {
                lines.Add(Line(elapsed + (elapsed.Length > 0 && held.Length > 0 ? " · " : "") + held, false));
            }
            return lines;
        }

        private static BannerLine Line(string text, bool warn)
        {
            // Cut to one short of the limit so the ellipsis keeps it at MaxLine.
            return new BannerLine { Text = text.Length > MaxLine ? text.Substring(0, MaxLine - 1) + "…" : text, Warn = warn };
        }

        /// <summary>
        /// How long a run has been going, in minutes, or hours and minutes past an hour.
        /// </summary>
        public static string Elapsed(long seconds)
        {
            if (seconds < 60L)
            {
                return "under a minute";
            }
            long minutes = seconds / 60L;
            // 125 minutes read as "2 h 05 min".
            return minutes < 60L ? minutes + " min" : string.Format("{0} h {1:00} min", minutes / 60L, minutes % 60L);
        }
    }
}
