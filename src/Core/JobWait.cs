/*
 * Counts continuous idle time for one settler from timed reports.
 */
namespace VikingColonies.Core
{
    // How long a man will stand around with nothing to do before he counts as free.
    //
    // Waiting only counts while the reports keep coming: a gap longer than GapSeconds since the
    // last one, or the clock going back, starts the count again.
    public sealed class JobWait
    {
        public const double FreeTimeAfter = 30;
        public const double GapSeconds = 5.0;

        public bool Waited(double now)
        {
            // A NaN start means no report yet. Example: reports every 4 s turn free at 30 s, and a
            // 6 s gap restarts the count from that report.
            if (double.IsNaN(_since) || now < _last || now - _last > GapSeconds)
                _since = now;
            _last = now;
            return now - _since >= FreeTimeAfter;
        }

        double _last;
        double _since = double.NaN;
    }
}
