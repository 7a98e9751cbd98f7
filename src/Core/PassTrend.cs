using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriTix.Core {
    public static class PassTrend {
        public const double MinChangePct = 4.0; // below this it's run-to-run noise
        public const double SlowFirstPct = 5.0;
        // e.g. "rising: 231.0 → 238.1 → 245.6 fps (+6%)", or "" if the passes don't agree
        public static string Describe(IList<double> avgFps) {
            // NaN and non-positive passes are dropped; fewer than 3 left gives "".
            var v = (avgFps ?? new List<double>()).Where(x => !double.IsNaN(x) && x > 0).ToList();
            if (v.Count < 3) {
                return "";
            }
            double mean = v.Average();
            // First-to-last change relative to the mean: 231.0 → 238.1 → 245.6 has mean 238.2, so
            // (245.6 - 231.0) / 238.2 ≈ +6%.
            double changePct = 100.0 * (v[v.Count - 1] - v[0]) / mean;
            bool rising = true, falling = true;
            // Strictly monotone only; two equal neighbours clear both flags.
            for (int i = 1; i < v.Count; i++) {
                if (v[i] <= v[i - 1]) {
                    rising = false;
                }
                if (v[i] >= v[i - 1]) {
                    falling = false;
                }
            }
            string seq = string.Join(" → ", v.Select(x => x.ToString("0.0", Fmt.Inv))) + " fps";
            if (rising && changePct >= MinChangePct) {
                return "rising: " + seq + " (+" + changePct.ToString("0", Fmt.Inv) + "%)";
            }
            if (falling && -changePct >= MinChangePct) {
                return "falling: " + seq + " (" + changePct.ToString("0", Fmt.Inv) + "%)";
            }
            // pass 1 below the rest but no clear trend across them - the classic cold start
            double restMean = v.Skip(1).Average();
            // Measured against the later passes: 200, 220, 218 gives restMean 219 and a dip of
            // about 8.7%.
            double firstDip = 100.0 * (restMean - v[0]) / restMean;
            if (firstDip >= SlowFirstPct) {
                return "first slow: " + seq + " (pass 1 is " + firstDip.ToString("0", Fmt.Inv)
                    + "% below the others)";
            }
            return "";
        }
        // afterWarmup: the persistent warm-up already ran and these are the real passes, so the
        // cold-start explanation no longer applies - point at other causes instead
        public static string Advice(string trend, bool afterWarmup = false) {
            // Anything not falling, including rising and first slow, gets the warm-up or
            // background-load advice.
            if ((trend ?? "").StartsWith("falling")) {
                return "the device may be heating up (thermal throttling) or its power changed;"
                    + " let it cool, check it's plugged in, or interleave configurations"
                    + " (Batch → Interleaved)";
            }
            return afterWarmup
                ? "and a warm-up pass already ran first, so it's more than warm-up:"
                    + " check for background load or power changes, or add passes"
                : "the first pass may include warm-up (shaders compiling, assets streaming in);"
                    + " turn on the warm-up pass (Benchmark → Run) or leave pass 1 out";
        }
    }
}
