using System; using System.Collections.Generic; using System.Linq;

namespace GalriTix.Core {
public class FrameStats {
 // Tail sizes that a percentile floor needs: 20+ frames is reliable, 5+ is rough, fewer is unreliable.
 public const int ReliableTail = 20, RoughTail = 5;
 // Alternating cadence above a gate means "alternated": 0.8 when frame generation was declared,
 // 1.0 for detection without any declaration, 1.4 when no GPU-busy data is available to rule out
 // rendering alternation.
 public const double AlternationConfirm = 0.8, AlternationDetect = 1.0, AlternationDetectNoGpu = 1.4;
 public const double GpuLag1Max = 0.5;   // lag-1 autocorrelation of MsGpuBusy above this = rendering alternation
 public int Frames { get; set; }
 public double DurationSec { get; set; }
 public double AvgFps { get; set; } = double.NaN;
 public double P1Fps { get; set; } = double.NaN;
 public double P02Fps { get; set; } = double.NaN;
 public double P01Fps { get; set; } = double.NaN;
 public double P5Fps { get; set; } = double.NaN;
 public int Tail1Frames { get; set; }      // frames beyond the 99th percentile (see TailFrames)
 public int Tail02Frames { get; set; }
 public int Tail01Frames { get; set; }
 public double Low1AvgFps { get; set; } = double.NaN;
 public double Low02AvgFps { get; set; } = double.NaN;
 public double Low01AvgFps { get; set; } = double.NaN;
 public double SpikesPerMin { get; set; } = double.NaN;
 public double HitchesPerMin { get; set; } = double.NaN;
 public double MinFps { get; set; } = double.NaN;
 public double MaxFps { get; set; } = double.NaN;
 public double MedianFps { get; set; } = double.NaN;
 public double AvgFrameTimeMs { get; set; } = double.NaN;
 public double MedianFrameTimeMs { get; set; } = double.NaN;
 public double P99FrameTimeMs { get; set; } = double.NaN;
 public double StdDevFrameTimeMs { get; set; } = double.NaN;
 public double AvgDeltaMs { get; set; } = double.NaN;
 public int Spikes { get; set; }
 public int Hitches { get; set; }
 public double SpikeTimePct { get; set; }
 public double DisplayedFps { get; set; } = double.NaN;
 public double DisplayedP1Fps { get; set; } = double.NaN;
 public double DisplayedP02Fps { get; set; } = double.NaN;
 public double DisplayedP01Fps { get; set; } = double.NaN;
 public int DisplayedFrames { get; set; }
 public int RepeatedRows { get; set; }          // display rows repeated by the driver — driver-generated frames
 // Frame generation, detected from the capture. True when the capture shows frame generation —
 // repeated display rows, frame types other than Application, paired or alternating cadence,
 // or a share of frames without a game simulation.
 public bool FrameGenDetected { get; set; }
 // Exactly the reasons FrameGenDetected was set.
 public string FrameGenEvidence { get; set; } = "";
 public double FgPairFraction { get; set; } = double.NaN;   // share of presents whose interval is under 0.3× the median display interval
 public double PresentAlternation { get; set; } = double.NaN;   // median over 64-present windows of |mean(odd) − mean(even)| / spread — high = two intervals interleaved
 public bool FrameGenDeclared { get; set; }   // frame generation declared by the caller — lowers the alternation gate and re-bases the metrics onto displayed frames
 public double GpuBusyLag1 { get; set; } = double.NaN;   // lag-1 autocorrelation of MsGpuBusy — above 0.5 it is rendering alternation, not frame generation
 public int PresentedFrames { get; set; }
 public bool Tearing { get; set; }
 public int SyncInterval { get; set; }          // most common value
 // Share of presents carrying a game simulation (Reflex markers).
 public double SimStartShare { get; set; } = double.NaN;
 public double RenderedFps { get; set; } = double.NaN;
 public double RenderedP1Fps { get; set; } = double.NaN;
 public string RenderedFpsSource { get; set; } = "";   // "measured…" when counted from the capture, "estimated…" when guessed with a factor
 public string MetricBasis { get; set; } = "presented";   // "displayed" when the headline was re-based onto displayed frames
 public double PresentedAvgFps { get; set; } = double.NaN;   // the same pass's raw present cadence, kept beside a re-based headline
 public double PresentedP1Fps { get; set; } = double.NaN;
 public double AvgCpuBusyMs { get; set; } = double.NaN;
 public double AvgGpuBusyMs { get; set; } = double.NaN;
 public double GpuBusyPct { get; set; } = double.NaN;          // GPU busy time / frame time, 0–100
 public double AvgPcLatencyMs { get; set; } = double.NaN;
 public double AvgInputToPhotonMs { get; set; } = double.NaN;
 public string Bottleneck { get; set; } = "";    // GPU-limited / CPU-limited / Frame-capped / mixed / V-Sync / frame cap
 public string PresentMode { get; set; } = "";
 public string FrameTypes { get; set; } = "";
 public string Api { get; set; } = "";

 public static double Percentile(double[] sortedAsc, double p) {
  if (sortedAsc.Length == 0) return double.NaN;
  if (sortedAsc.Length == 1) return sortedAsc[0];
  double pos = p * (sortedAsc.Length - 1);
  int i = (int)Math.Floor(pos);
  int j = Math.Min(sortedAsc.Length - 1, i + 1);
  return sortedAsc[i] + (pos - i) * (sortedAsc[j] - sortedAsc[i]);
 }

 // Frames at or beyond percentile p: floor((1 - p) · (frames - 1)). It is a floor, not a ceiling,
 // and it is not the slowest n.
 public static int TailFrames(int frames, double fraction) {
  // Example: 1000 frames at 0.01 gives 999 − floor(989.01) = 10. The 1e-9 keeps a product that
  // should be a whole number from dropping one below it.
  return frames > 1 ? frames - 1 - (int)Math.Floor((1 - fraction) * (frames - 1) + 1e-9) : 0;
 }
 // Whether a tail is large enough for its percentile floor: 20+ frames is OK, 5+ is rough, fewer is unreliable.
 public static string Reliability(int tailFrames) => tailFrames >= ReliableTail ? "OK" : tailFrames >= RoughTail ? "rough" : "unreliable";
 // The run length that gives a reliable tail at the given fraction.
 public static int FramesNeeded(double fraction) => (int)Math.Ceiling(ReliableTail / fraction - 1e-9);
 // Average of the slowest ceil(fraction · frames) frame times (at least one).
 static double SlowestAvg(double[] sortedAsc, double fraction) {
  // With 1000 frames, 0.01 averages the slowest 10 and 0.001 the slowest 1. The floor of one keeps
  // short runs from dividing by zero.
  int n = Math.Max(1, (int)Math.Ceiling(sortedAsc.Length * fraction));
  double s = 0; for (int i = sortedAsc.Length - n; i < sortedAsc.Length; i++) s += sortedAsc[i];
  return s / n;
 }

 public static FrameStats Compute(IList<double> frameTimesMs) {
  var s = new FrameStats();
  double[] ft = frameTimesMs.Where(v => v > 0 && !double.IsNaN(v)).ToArray();
  s.Frames = ft.Length;
  // Fewer than two valid frames leaves every metric NaN and only Frames set. AvgDeltaMs below
  // divides by Length − 1.
  if (ft.Length < 2) return s;
  double total = ft.Sum();
  s.DurationSec = total / 1000.0;
  s.AvgFrameTimeMs = total / ft.Length;
  s.AvgFps = 1000.0 * ft.Length / total;
  double[] sorted = ft.ToArray(); Array.Sort(sorted);
  s.MedianFrameTimeMs = Percentile(sorted, 0.5);
  s.MedianFps = 1000.0 / s.MedianFrameTimeMs;
  s.P99FrameTimeMs = Percentile(sorted, 0.99);
  double t998 = Percentile(sorted, 0.998), t999 = Percentile(sorted, 0.999);
  s.P1Fps = 1000.0 / s.P99FrameTimeMs;
  s.P02Fps = 1000.0 / t998;   // 99.8th percentile
  s.P01Fps = 1000.0 / t999;   // 99.9th percentile
  s.P5Fps = 1000.0 / Percentile(sorted, 0.95);
  s.Low1AvgFps = 1000.0 / SlowestAvg(sorted, 0.01);
  s.Low02AvgFps = 1000.0 / SlowestAvg(sorted, 0.002);
  s.Low01AvgFps = 1000.0 / SlowestAvg(sorted, 0.001);
  s.Tail1Frames = TailFrames(ft.Length, 0.01);
  s.Tail02Frames = TailFrames(ft.Length, 0.002);
  s.Tail01Frames = TailFrames(ft.Length, 0.001);
  // The minimum takes the single slowest frame, but the maximum takes the 1st percentile, so one
  // very short frame does not set it.
  s.MinFps = 1000.0 / sorted[sorted.Length - 1];
  s.MaxFps = 1000.0 / Percentile(sorted, 0.01);
  double avgMs = s.AvgFrameTimeMs, sq = 0, dsum = 0;
  for (int i = 0; i < ft.Length; i++) { sq += (ft[i] - avgMs) * (ft[i] - avgMs); if (i > 0) dsum += Math.Abs(ft[i] - ft[i - 1]); }
  // Population deviation, dividing by N rather than N − 1.
  s.StdDevFrameTimeMs = Math.Sqrt(sq / ft.Length);
  s.AvgDeltaMs = dsum / (ft.Length - 1);
  const int win = 30;
  var buf = new List<double>(win);
  double spikeMs = 0;
  for (int i = 0; i < ft.Length; i++) {
   // Each frame is judged against the median of up to 30 earlier frames, never itself. The first
   // 10 frames cannot count as spikes.
   if (buf.Count >= 10) {
    // For an even count this takes the upper of the two middle values.
    var b = buf.ToArray(); Array.Sort(b); double median = b[b.Length / 2];
    // Both tests must hold. At a 8 ms median a spike needs over 16 ms; at a 3 ms median it needs
    // over 7 ms, because the 4 ms margin then dominates.
    if (ft[i] > 2.0 * median && ft[i] - median > 4.0) { s.Spikes++; spikeMs += ft[i]; }
   }
   // Hitches use a fixed 50 ms limit, independent of the window, so a frame can be both a spike
   // and a hitch.
   if (ft[i] > 50.0) s.Hitches++;
   buf.Add(ft[i]);
   if (buf.Count > win) buf.RemoveAt(0);
  }
  s.SpikeTimePct = 100.0 * spikeMs / total;
  double minutes = total / 60000.0;
  if (minutes > 0) { s.SpikesPerMin = s.Spikes / minutes; s.HitchesPerMin = s.Hitches / minutes; }
  return s;
 }

 const int LagMax = 64;

 // Cadence alternation over the intervals between presents: 64-present windows,
 // |mean(odd) − mean(even)| over the pooled spread (population variance per half, averaged over
 // the two halves); the median over windows, NaN below four windows. Rendering alternation is
 // judged separately by GpuBusyLag1.
 public static double Alternation(IList<double> v, int window = LagMax) {
  var ratios = new List<double>();
  if (v == null) return double.NaN;
  // A trailing partial window is ignored, so at least 256 values are needed for the four windows
  // required below.
  for (int start = 0; start + window <= v.Count; start += window) {
   double sumOdd = 0, sumEven = 0; int nOdd = 0, nEven = 0;
   for (int i = start; i < start + window; i++) {
    // Position parity is relative to the window start: offsets 0, 2, 4… go to the "odd" sums.
    if (((i - start) & 1) == 0) { sumOdd += v[i]; nOdd++; } else { sumEven += v[i]; nEven++; }
   }
   double meanOdd = sumOdd / nOdd, meanEven = sumEven / nEven;
   double varOdd = 0, varEven = 0;
   for (int i = start; i < start + window; i++) {
    bool isOdd = ((i - start) & 1) == 0;
    double d = v[i] - (isOdd ? meanOdd : meanEven);
    if (isOdd) varOdd += d * d; else varEven += d * d;
   }
   double pooled = Math.Sqrt((varOdd / nOdd + varEven / nEven) / 2.0);
   // The 1e-9 keeps a window of perfectly constant intervals at 0 instead of dividing by zero.
   // Exact alternation with no spread gives a very large ratio.
   ratios.Add(Math.Abs(meanOdd - meanEven) / (pooled + 1e-9));
  }
  // One window containing NaN makes the whole result NaN.
  if (ratios.Count < 4 || ratios.Any(double.IsNaN)) return double.NaN;
  ratios.Sort();
  return ratios.Count % 2 == 1 ? ratios[ratios.Count / 2] : (ratios[ratios.Count / 2 - 1] + ratios[ratios.Count / 2]) / 2.0;
 }

 // Lag-1 autocorrelation over positive samples, mean-removed; requires 65+ accepted samples
 // and 64+ neighbouring pairs that are both accepted. Returns NaN below that — callers treat it
 // as no evidence.
 public static double Lag1(IList<double> v) {
  bool Ok(double x) => !double.IsNaN(x) && x > 0;
  if (v == null) return double.NaN;
  double mean = 0; int count = 0;
  foreach (double x in v) if (Ok(x)) { mean += x; count++; }
  if (count < LagMax + 1) return double.NaN;
  mean /= count;
  double den = 0, num = 0; int n = 0;
  foreach (double x in v) if (Ok(x)) den += (x - mean) * (x - mean);
  for (int i = 1; i < v.Count; i++) if (Ok(v[i]) && Ok(v[i - 1])) { num += (v[i] - mean) * (v[i - 1] - mean); n++; }
  // The covariance is averaged over accepted pairs and the variance over accepted samples, so gaps
  // from rejected samples do not bias the ratio. All-equal samples give den 0 and NaN.
  return (n < LagMax || den <= 0) ? double.NaN : (num / n) / (den / count);
 }

 // The capture-wide detection: repeated rows, frame types other than Application, present pairing
 // (share of presents under 0.3× the median display interval), present alternation, and the
 // share of frames without a Reflex simulation marker. When frame generation is found, the rendered
 // rate is measured from the game's own presents or the simulation-bearing frames, else estimated.
 public static FrameStats Compute(CaptureSelection sel, bool declared = false, int factor = 0) {
  FrameStats s = Compute(sel.Presents);
  s.RepeatedRows = sel.RepeatedRows;
  // Saved before CopyFrameMetrics can overwrite AvgFps and P1Fps with displayed values.
  s.PresentedAvgFps = s.AvgFps;   // the raw present cadence, kept beside a displayed-re-based headline
  s.PresentedP1Fps = s.P1Fps;
  s.PresentedFrames = s.Frames;
  double durMs = s.DurationSec * 1000.0;

  var disp = sel.DisplayRows.Select(f => f.MsBetweenDisplayChange).Where(v => !double.IsNaN(v) && v > 0).ToList();
  double[] d = disp.ToArray();
  s.DisplayedFrames = d.Length;
  // Cleared so the displayed rate comes only from DisplayRows. It stays NaN with 10 or fewer rows,
  // and FgPairFraction then stays NaN too.
  s.DisplayedFps = double.NaN;
  if (d.Length > 10) {
   s.DisplayedFps = 1000.0 * d.Length / d.Sum();
   double[] dSorted = (double[])d.Clone(); Array.Sort(dSorted);
   s.DisplayedP1Fps = 1000.0 / Percentile(dSorted, 0.99);
   s.DisplayedP02Fps = 1000.0 / Percentile(dSorted, 0.998);
   s.DisplayedP01Fps = 1000.0 / Percentile(dSorted, 0.999);
   double cadence = Percentile(dSorted, 0.5);
   // Example: a 8 ms median display interval counts presents under 2.4 ms as paired.
   if (sel.Presents.Count > 0 && cadence > 0)
    s.FgPairFraction = (double)sel.Presents.Count(f => f.MsBetweenPresents < 0.3 * cadence) / sel.Presents.Count;
  }
  if (sel.DisplayRows.Count > 0) {
   s.FrameTypes = string.Join(", ", sel.DisplayRows.Where(f => !string.IsNullOrEmpty(f.FrameType)).GroupBy(f => f.FrameType)
     .Select(g => g.Key + " " + (100.0 * g.Count() / sel.DisplayRows.Count).ToString("0", Fmt.Inv) + "%"));
  }

  // How frame generation paces: pairs (neighbouring presents) vs alternation (consecutive gaps).
  var presents = sel.Presents;
  double[] gapsAll = presents.Select(f => f.MsBetweenPresents).ToArray();
  s.FrameGenDeclared = declared;
  s.PresentAlternation = Alternation(gapsAll);
  s.GpuBusyLag1 = Lag1(presents.Select(f => f.MsGpuBusy).ToList());
  var sims = presents.Where(f => !double.IsNaN(f.MsBetweenSimStart) && f.MsBetweenSimStart > 0).ToList();
  s.SimStartShare = presents.Count > 0 ? sims.Count / (double)presents.Count : double.NaN;
  // Simulation markers count only when at least 10% of presents carry them. Otherwise dropShare is
  // 0 and cannot add evidence.
  bool simsPresent = presents.Count > 0 && sims.Count >= 0.1 * presents.Count;
  double dropShare = simsPresent ? 1.0 - s.SimStartShare : 0.0;
  var evidence = new List<string>();
  if (sel.RepeatedRows > 0) evidence.Add("repeated display rows (driver frame generation)");
  var fts = sel.DisplayRows.Where(f => !string.IsNullOrEmpty(f.FrameType) && f.FrameType != "Application" && f.FrameType != "NotSet").Select(f => f.FrameType).Distinct().ToList();
  if (fts.Count > 0) evidence.Add("frame types: " + string.Join(", ", fts));
  // PairingFloor: a pairing share below this reads as GPU load balancing, not frame generation.
  const double PairingFloor = 0.25;
  bool paired = !double.IsNaN(s.FgPairFraction) && s.FgPairFraction >= PairingFloor;
  if (paired) evidence.Add("presents arrive in pairs");
  // RenderedDropMin/Max: the share of frames without a simulation that reads as frame generation's
  // render/display split.
  const double RenderedDropMin = 0.3, RenderedDropMax = 0.9;
  // Example: 1000 presents with 500 simulations gives dropShare 0.5, inside 0.3–0.9.
  bool renderedDrop = simsPresent && dropShare >= RenderedDropMin && dropShare <= RenderedDropMax;
  if (renderedDrop) evidence.Add((100.0 * dropShare).ToString("0", Fmt.Inv) + "% of frames have no game simulation (Reflex markers)");
  // AlternationConfirm/Detect/DetectNoGpu (see those constants).
  double alternation = s.PresentAlternation;
  bool alternated = false;
  if (!double.IsNaN(alternation)) {
   // Without GPU-busy data the alternation must reach 1.4 even when frame generation was declared,
   // since that bar replaces the lag-1 check.
   bool gpuClean = !double.IsNaN(s.GpuBusyLag1) ? s.GpuBusyLag1 <= GpuLag1Max : alternation >= AlternationDetectNoGpu;
   // Alternation only counts when the most common sync interval is 0.
   alternated = alternation >= (declared ? AlternationConfirm : AlternationDetect) && gpuClean && s.SyncInterval == 0;
   // Only listed when pairing was not. alternated still feeds the factor-2 estimate below.
   if (alternated && !paired) evidence.Add("presents alternate between two intervals");
  }
  s.FrameGenDetected = evidence.Count > 0;
  s.FrameGenEvidence = string.Join("; ", evidence);
  // A declaration alone re-bases the headline, but rendered fps is only filled when something was
  // detected.
  if (s.FrameGenDetected || declared) {
   if (d.Length > 10) {   // the headline moves onto displayed frames
    // Only frame metrics move. Displayed*, Presented*, frame-generation and diagnostic fields keep
    // their values.
    CopyFrameMetrics(Compute(disp), s);
    s.MetricBasis = "displayed";
   }
  }
  if (s.FrameGenDetected) {
   // Rendered fps — how many frames the engine draws: the game's own presents (repeated rows),
   // else the frames carrying a game simulation, else estimated from the cadence and factor.
   // RenderedFpsSource says which.
   if (sel.RepeatedRows > 0 && !double.IsNaN(s.PresentedAvgFps)) {   // PresentedAvgFps, not the displayed-based AvgFps
    s.RenderedFps = s.PresentedAvgFps;
    s.RenderedFpsSource = "measured: the game's own presents (the driver adds the generated frames)";
   } else if (renderedDrop && durMs > 0) {
    // Simulation count over the presents' duration, not over the displayed frames.
    s.RenderedFps = 1000.0 * sims.Count / durMs;
    double[] gaps = sims.Select(f => f.MsBetweenSimStart).ToArray();
    if (gaps.Length > 10) { Array.Sort(gaps); s.RenderedP1Fps = 1000.0 / Percentile(gaps, 0.99); }
    s.RenderedFpsSource = "measured: frames with a game simulation (Reflex markers)";
   } else {
    // An explicit factor of 2 or more wins. Otherwise 2 is assumed only for alternation or
    // pairing, so detection from frame types alone leaves RenderedFps NaN. Example: 120 fps with
    // factor 3 gives 40.
    int f = factor >= 2 ? factor : (alternated || paired) ? 2 : 0;
    if (f >= 2 && !double.IsNaN(s.AvgFps)) { s.RenderedFps = s.AvgFps / f; s.RenderedFpsSource = "estimated: " + f + "\u00d7 frame generation"; }
   }
  }
  return s;
 }

 static void CopyFrameMetrics(FrameStats from, FrameStats to) {
  to.Frames = from.Frames; to.DurationSec = from.DurationSec;
  to.AvgFps = from.AvgFps; to.P1Fps = from.P1Fps; to.P01Fps = from.P01Fps; to.P02Fps = from.P02Fps;
  to.Low02AvgFps = from.Low02AvgFps; to.P5Fps = from.P5Fps; to.Low1AvgFps = from.Low1AvgFps; to.Low01AvgFps = from.Low01AvgFps;
  to.MinFps = from.MinFps; to.MaxFps = from.MaxFps; to.MedianFps = from.MedianFps;
  to.AvgFrameTimeMs = from.AvgFrameTimeMs; to.MedianFrameTimeMs = from.MedianFrameTimeMs; to.P99FrameTimeMs = from.P99FrameTimeMs;
  to.StdDevFrameTimeMs = from.StdDevFrameTimeMs; to.AvgDeltaMs = from.AvgDeltaMs;
  to.Spikes = from.Spikes; to.Hitches = from.Hitches; to.SpikeTimePct = from.SpikeTimePct;
  to.Tail1Frames = from.Tail1Frames; to.Tail02Frames = from.Tail02Frames; to.Tail01Frames = from.Tail01Frames;
  to.SpikesPerMin = from.SpikesPerMin; to.HitchesPerMin = from.HitchesPerMin;
 }

 // Frame times of several passes, joined before Compute.
 public static FrameStats Pooled(IEnumerable<IList<double>> passes) {
  var all = new List<double>();
  foreach (var p in passes) if (p != null) all.AddRange(p);
  // Frame times are joined, so percentiles and lows cover all frames rather than averaging
  // per-pass results. Null passes are skipped.
  return Compute(all);
 }

 // Frame diagnostics over a present list: GPU load, CPU/GPU bottleneck estimate, present mode,
 // API, sync interval, frame types.
 public static FrameStats Compute(List<FrameRecord> frames) {
  var s = Compute(frames.Select(f => f.MsBetweenPresents).ToList());
  // Returns before First() below, which would throw on an empty list.
  if (frames.Count == 0) return s;
  double[] disp = frames.Select(f => f.MsBetweenDisplayChange).Where(v => !double.IsNaN(v) && v > 0).ToArray();
  if (disp.Length > 10) s.DisplayedFps = 1000.0 * disp.Length / disp.Sum();
  // NaN and non-positive samples are dropped. A column with no valid sample yields NaN.
  double Avg(Func<FrameRecord, double> sel) { var vals = frames.Select(sel).Where(x => !double.IsNaN(x) && x > 0).ToArray(); return vals.Length == 0 ? double.NaN : vals.Average(); }
  s.AvgCpuBusyMs = Avg(f => f.MsCpuBusy); s.AvgGpuBusyMs = Avg(f => f.MsGpuBusy);
  s.AvgPcLatencyMs = Avg(f => f.MsPcLatency); s.AvgInputToPhotonMs = Avg(f => f.MsInputToPhoton);
  // Capped at 100 because busy time can exceed the average frame time.
  if (!double.IsNaN(s.AvgGpuBusyMs) && s.AvgFrameTimeMs > 0) s.GpuBusyPct = Math.Min(100, 100 * s.AvgGpuBusyMs / s.AvgFrameTimeMs);
  if (!double.IsNaN(s.GpuBusyPct)) {
   bool notCpu = false;
   // The GPU test runs first, so a run that is both GPU- and CPU-heavy reads as GPU-limited.
   if (s.GpuBusyPct >= 90) s.Bottleneck = "GPU-limited";
   else if (!double.IsNaN(s.AvgCpuBusyMs) && s.AvgCpuBusyMs >= 0.85 * s.AvgFrameTimeMs) s.Bottleneck = "CPU-limited";
   else { s.Bottleneck = "Frame-capped / mixed"; notCpu = true; }
   // Any single frame with a sync interval is enough, not a majority.
   if (notCpu && frames.Any(f => f.SyncInterval > 0)) s.Bottleneck = "V-Sync / frame cap";
  }
  // On a tie the group seen first wins, since GroupBy keeps first-seen order and OrderByDescending
  // is stable.
  s.PresentMode = frames.GroupBy(f => f.PresentMode ?? "").OrderByDescending(g => g.Count()).First().Key;
  s.Api = frames.GroupBy(f => f.Runtime ?? "").OrderByDescending(g => g.Count()).First().Key;
  // Needs strictly more than half the frames.
  s.Tearing = frames.Count(f => f.AllowsTearing) > frames.Count / 2;
  s.SyncInterval = frames.GroupBy(f => f.SyncInterval).OrderByDescending(g => g.Count()).First().Key;
  // Shares are over all frames, including those without a type, so they can sum below 100%.
  string[] types = frames.Where(f => !string.IsNullOrEmpty(f.FrameType)).GroupBy(f => f.FrameType)
    .Select(g => g.Key + " " + (100.0 * g.Count() / frames.Count).ToString("0", Fmt.Inv) + "%").ToArray();
  s.FrameTypes = string.Join(", ", types);
  return s;
 }

 // Fps time series: one value per bucket of summed frame times.
 public static List<double> FpsSeries(IList<double> frameTimesMs, double bucketMs = 500.0) {
  var outList = new List<double>();
  double acc = 0; int n = 0;
  foreach (double t in frameTimesMs) { if (t <= 0 || double.IsNaN(t)) continue; acc += t; n++;
   // A bucket closes once its sum reaches bucketMs, so it can overrun. The rate uses the real sum:
   // 30 frames of 16.7 ms give 501 ms and about 59.9 fps.
   if (acc >= bucketMs) { outList.Add(1000.0 * n / acc); acc = 0; n = 0; } }
  if (n > 5) outList.Add(1000.0 * n / acc);   // a trailing partial bucket needs more than 5 frames
  return outList;
 }
}
}
