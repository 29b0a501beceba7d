/*
 * Reads a test run's status text and turns it into the lines of a banner. Parse fills one
 * RunStatus from "key value" lines, and IsFresh tells whether the writer stamped it recently
 * enough to show. Lines builds the heading, step, check count, elapsed time and holder, and queue
 * lines, each passed through Line so that none is longer than MaxLine characters. Only a count
 * with failures comes back marked as a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One line to show: already words, already clipped, marked if it should read as a concern.</summary>
    public sealed class BannerLine { public string Text; public bool Warn; }

    /// <summary>
    /// One test queued behind the one running.
    /// </summary>
    public sealed class QueuedRun
    {
        /// <summary>What it is: a test file name, or a scenario's title.</summary>
        public string What = "";
        /// <summary>Who queued it, when the queue names them.</summary>
        public string Who = "";
    }

    /// <summary>
    /// What a test run is doing, where the rest of the world can be shown it.
    ///
    /// <para>The format is one "key value" per line, so a shell script can
    /// write it too; the times are seconds since the epoch.</para>
    /// </summary>
    public sealed class RunStatus
    {
        /// <summary>A stamp older than this means the run that wrote it is gone.</summary>
        public const int StaleSeconds = 30;

        /// <summary>
        /// The longest a line is shown at.
        /// </summary>
        public const int MaxLine = 120;

        public string Scenario { get; private set; } = "";
        public string Who { get; private set; } = "";
        public long UpdatedAt { get; private set; }
        public long StartedAt { get; private set; }
        public int Step { get; private set; }
        public int Steps { get; private set; }
        public string Text { get; private set; } = "";
        public string Test { get; private set; } = "";
        public int Passed { get; private set; }
        public int Failed { get; private set; }
        public int Expected { get; private set; }
        public string Last { get; private set; } = "";
        public bool Done { get; private set; }
        /// <summary>runs waiting behind this one; -1 when the run did not say.</summary>
        public int Queue { get; private set; } = -1;
        /// <summary>runs queued for the night.</summary>
        public int QueueNight { get; private set; }
        /// <summary>the runs waiting next.</summary>
        public List<QueuedRun> Next { get; } = new List<QueuedRun>();

        /// <summary>
        /// Reads the status text: one "key value" per line; unknown keys and
        /// lines without a key are skipped.
        /// </summary>
        public static RunStatus Parse(string text)
        {
            var s = new RunStatus();
            if (string.IsNullOrEmpty(text)) return s;

            foreach (var raw in text.Split('\n'))
            {
                // Lines may end in CRLF, and the key is everything before the first space.
                var line = raw.TrimEnd('\r');
                int at = line.IndexOf(' ');
                // A line with no space, or one that starts with a space, has no key and is
                // skipped.
                if (at <= 0) continue;
                var key = line.Substring(0, at);
                var value = line.Substring(at + 1).Trim();

                // A key given twice keeps its last value, except next, where each line adds one
                // more run.
                switch (key)
                {
                    case "updated_at": s.UpdatedAt = Long(value); break;
                    case "started_at": s.StartedAt = Long(value); break;
                    case "scenario": s.Scenario = value; break;
                    case "who": s.Who = value; break;
                    case "step": s.Step = Int(value); break;
                    case "steps": s.Steps = Int(value); break;
                    case "text": s.Text = value; break;
                    case "test": s.Test = value; break;
                    case "passed": s.Passed = Int(value); break;
                    case "failed": s.Failed = Int(value); break;
                    case "expected": s.Expected = Int(value); break;
                    case "last": s.Last = value; break;
                    // Only exactly "yes" counts, so any other value, "Yes" included, sets Done to
                    // false.
                    case "done": s.Done = value == "yes"; break;
                    case "queue":
                        // An unparsable count leaves -1, the same as a missing key, so no queue
                        // line is shown.
                        s.Queue = int.TryParse(value, NumberStyles.None,
                                               CultureInfo.InvariantCulture, out var q) ? q : -1;
                        break;
                    case "queue_night": s.QueueNight = Int(value); break;
                    case "next":
                        // "what|who" — the who may be missing.
                        int bar = value.IndexOf('|');
                        // The value splits at its first bar, so "a.cs|host" gives a.cs as what and
                        // host as who; a value with no bar is all what.
                        s.Next.Add(bar < 0
                            ? new QueuedRun { What = value }
                            : new QueuedRun { What = value.Substring(0, bar).Trim(),
                                              Who = value.Substring(bar + 1).Trim() });
                        break;
                }
            }
            return s;
        }

        /// <summary>Seconds as the invariant culture writes them.</summary>
        private static long Long(string value)
        {
            // NumberStyles.None takes digits only, so a sign, a separator or a space fails and
            // gives 0, and "-5" reads as 0.
            return long.TryParse(value, NumberStyles.None,
                                 CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        private static int Int(string value)
        {
            // The same digits-only rule applies, and a number beyond the range of int also gives
            // 0.
            return int.TryParse(value, NumberStyles.None,
                                CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        /// <summary>
        /// Whether the run that wrote this is still there to say it.  A run
        /// can die without clearing its status, and a stopped run must not be
        /// announced.
        /// </summary>
        public bool IsFresh(long now)
        {
            // A missing or unparsable stamp reads as 0 and is never fresh. The difference counts
            // both ways: with now at 1000, a stamp of 975 or 1025 is fresh and 965 is not.
            return UpdatedAt > 0 && Math.Abs(now - UpdatedAt) <= StaleSeconds;
        }

        // ---------------- the lines shown ----------------

        /// <summary>The warning line, stated once.</summary>
        public const string Heading = "A test is running: please don't play. It ends by itself.";

        /// <summary>
        /// What is shown, returned as data: the heading, the step, the test's
        /// count, the time and holder, and the queue.  Warn is true for a
        /// count with failures.
        /// </summary>
        public System.Collections.Generic.List<BannerLine> Lines(long now)
        {
            // The heading always comes first and never warns.
            var lines = new System.Collections.Generic.List<BannerLine>
            {
                new BannerLine
                {
                    Text = Heading,
                },
            };

            string scenario = Scenario.Length > 0 ? Scenario : "a scenario";

            // Step 3 of 10 with the text loading gives "a scenario · step 3 of 10: loading"; with
            // no step, the text follows the scenario directly, even when the text is empty.
            if (Step > 0)
                lines.Add(Line(string.Format("{0} · step {1} of {2}: {3}",
                    new object[] { scenario, Step, Steps, Text }), false));
            else
                lines.Add(Line(scenario + " · " + Text, false));

            // The count the test has already done.
            if (Test.Length > 0)
            {
                int ticked = Passed + Failed;
                string count;
                // With 3 passed, 1 failed, 10 expected and last x, a running test reads "T: 4 of
                // about 10 checks done (3 passed, 1 failed) · last: x"; "of about" appears only
                // while fewer checks than expected are done.
                if (Done)
                    count = string.Format("{0} done: {1} passed, {2} failed",
                                          Test, Passed, Failed);
                else if (ticked == 0)
                    count = Test + ": started, no checks yet";
                else
                    count = string.Format("{0}: {1}{2} checks done ",
                                          Test, ticked,
                                          Expected > ticked ? " of about " + Expected : "")
                            + string.Format("({0} passed, {1} failed){2}",
                                            Passed, Failed,
                                            Last.Length > 0 ? " · last: " + Last : "");
                // Any failure warns, whether the test is done or still running.
                lines.Add(Line(count, Failed > 0));
            }

            // A start stamp later than now gives a negative length, which Elapsed reads as under a
            // minute.
            string elapsed = StartedAt > 0 ? Elapsed(now - StartedAt) + " so far" : "";
            string hold = Who.Length > 0 ? "the game is held by " + Who : "";
            // The separator appears only when both parts are present, and with neither part no
            // line is added.
            if (elapsed.Length > 0 || hold.Length > 0)
                lines.Add(Line(elapsed + (elapsed.Length > 0 && hold.Length > 0 ? " · " : "")
                               + hold, false));

            // The queue, so a player can tell whether more runs follow.
            if (Queue >= 0) lines.Add(Line(QueueWords(), false));
            return lines;
        }

        /// <summary>The runs behind this one, and what the night queue holds.</summary>
        private string QueueWords()
        {
            // 1 gives the singular, and these words are only used when QueueNight is above zero.
            string night = QueueNight == 1 ? "1 night run" : QueueNight + " night runs";
            // Queue 0 means nothing waits now, but any night runs are still named.
            if (Queue == 0)
                return QueueNight > 0
                    ? "The queue: nothing waits now · " + night + " at 01:00"
                    : "The queue: nothing waits after this run";

            // Queue 2 with 3 night runs gives "The queue: 2 waiting, 3 more at 01:00".
            string head = string.Format("The queue: {0} waiting{1}", Queue,
                QueueNight > 0 ? string.Format(", {0} more at 01:00", QueueNight) : "");
            if (Next.Count == 0) return head;

            // Only whole names that fit; what does not fit becomes an
            // ellipsis — never half a word.
            head += " · next: ";
            var names = new System.Collections.Generic.List<string>();
            // At most Queue names are taken, even when Next lists more.
            foreach (var queued in Next.Take(Queue))
            {
                string name = queued.Who.Length > 0 ? queued.What + " (" + queued.Who + ")" : queued.What;
                var trial = new System.Collections.Generic.List<string>(names) { name };
                // When this name completes the queue, the length test leaves out the trailing
                // ellipsis.
                bool all = trial.Count >= Queue;
                // The first name is always kept, even when it is too long, and Line then clips the
                // result.
                if (names.Count > 0 && (head + string.Join(", ", trial) + (all ? "" : ", …")).Length > MaxLine)
                    break;
                names = trial;
            }
            // The ellipsis also stands for runs the file did not list: Queue 3 with one next entry
            // gives that name followed by ", …".
            return head + string.Join(", ", names) + (names.Count < Queue ? ", …" : "");
        }

        /// <summary>A line clipped at MaxLine.</summary>
        private static BannerLine Line(string text, bool warn)
        {
            // Clipped text is MaxLine - 1 characters plus one ellipsis character, exactly MaxLine
            // long.
            return new BannerLine { Text = text.Length > MaxLine ? text.Substring(0, MaxLine - 1) + "…" : text, Warn = warn };
        }

        /// <summary>A run length as a player reads it.</summary>
        public static string Elapsed(long seconds)
        {
            // Negative seconds also read as under a minute.
            if (seconds < 60) return "under a minute";
            long minutes = seconds / 60;
            // 3725 seconds is 62 minutes, shown as "1 h 02 min"; past an hour, the minutes always
            // take two digits.
            return minutes < 60 ? minutes + " min"
                                : (minutes / 60) + " h " + (minutes % 60).ToString("00") + " min";
        }
    }
}
