using System.Diagnostics;

namespace LannoRel.Modbus
{
    /// <summary>
    /// High-resolution timer for the response timeouts, on the Stopwatch.
    /// </summary>
    public class HiPerfTimer
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Starts the time from zero.
        /// </summary>
        public void Start()
        {
            // Restart clears the elapsed time, so each call begins a fresh measurement.
            _stopwatch.Restart();
        }

        /// <summary>
        /// True when more than the given milliseconds passed since Start.
        /// </summary>
        public bool TimeoutReached(double milliseconds)
        {
            // Strictly greater. Before the first Start the elapsed time is zero, so no
            // non-negative limit is reached.
            return _stopwatch.Elapsed.TotalMilliseconds > milliseconds;
        }
    }
}
