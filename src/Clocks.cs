using System.Collections.Generic;
using System.Diagnostics;

namespace ZallaNix
{
    /// <summary>
    /// Named timers for profiling the riser drawing: ClockS starts one, ClockE stops it and adds
    /// the time to its total. A name started again before it stopped restarts.
    /// </summary>
    public static class Clocks
    {
        private static readonly Dictionary<string, Stopwatch> running = new Dictionary<string, Stopwatch>();
        private static readonly Dictionary<string, (long Ticks, int Count)> totals = new Dictionary<string, (long, int)>();

        public static void ClockS(string sName)
        {
            lock (running)
                running[sName] = Stopwatch.StartNew();
        }

        public static void ClockE(string sName)
        {
            lock (running)
            {
                if (!running.Remove(sName, out Stopwatch sw))
                    return;
                sw.Stop();
                totals.TryGetValue(sName, out var t);
                totals[sName] = (t.Ticks + sw.ElapsedTicks, t.Count + 1);
                Debug.WriteLine($"Clock {sName}: {sw.Elapsed.TotalMilliseconds:0.###} ms (total {(t.Ticks + sw.ElapsedTicks) * 1000.0 / Stopwatch.Frequency:0.###} ms in {t.Count + 1})");
            }
        }
    }
}
