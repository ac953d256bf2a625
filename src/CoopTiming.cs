/*
 * Accumulates wall-clock timings per step name and reports them as one summary line; Step or
 * Record add samples, and Drain formats them and resets the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace FateDiagnostics
{
    internal static class CoopTiming
    {
        private static readonly Dictionary<string, Sample> samples = new Dictionary<string, Sample>();
        private sealed class Sample { internal int count; internal double total, max; }
        internal static void Step(string name, Action work)
        {
            long start = Stopwatch.GetTimestamp();
            // The finally block records the elapsed time even when work throws, so failing steps
            // still count as calls.
            try { work(); } finally { Record(name, start); }
        }
        internal static void Record(string name, long start)
        {
            // Converts the tick delta to milliseconds: a delta of Stopwatch.Frequency ticks gives
            // 1000 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            Sample sample; if (!samples.TryGetValue(name, out sample)) samples[name] = sample = new Sample();
            sample.count++; sample.total += ms; sample.max = Math.Max(sample.max, ms);
        }
        internal static string Drain()
        {
            // The Math.Max guard keeps the average from dividing by a zero count.
            string text = string.Join(" | ", samples.Select(pair => pair.Key + " avg-ms=" + (pair.Value.total / Math.Max(1, pair.Value.count)).ToString("F3") + " max-ms=" + pair.Value.max.ToString("F3") + " calls=" + pair.Value.count));
            // Clearing after formatting starts the next window empty; with no samples the result
            // is just the prefix and a trailing space.
            samples.Clear();
            return "COOP_TIMING " + text;
        }
    }
}
