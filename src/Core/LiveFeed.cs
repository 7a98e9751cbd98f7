/*
 * Turns a live stream of PresentMon CSV lines into rolling frame-rate figures. The constructor
 * reads the header once to find column positions, then AddRow parses each later line. Under a
 * shared lock, each frame time goes into a six-second window of recent frames, and also into a
 * capture-wide list once MarkCaptureStart has set a positive start QPC. Read takes the same lock
 * and derives current fps, the last five seconds of frame times, average fps and a 1% low. The 1%
 * low is recomputed from a sorted copy at most about once a second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GalriTix.Core
{
    /// <summary>
    /// Live view of the capture, fed PresentMon's CSV lines as they are written.
    /// Columns are located from the CSV header by name; rows without a usable QPC column
    /// are stamped with the current QPC instead.
    /// </summary>
    public sealed class LiveFeed : IDisposable
    {
        /// <summary>
        /// Fields left at NaN mean there is not enough data yet: Fps and FrameTimeMs need at least
        /// one recent frame, and AvgFps and Low1Fps need more than 10 captured frames.
        /// </summary>
        public class Snapshot
        {
            public int Frames;
            public double Fps = double.NaN;
            public double FrameTimeMs = double.NaN;
            public double AvgFps = double.NaN;
            public double Low1Fps = double.NaN;
            public double[] Last5s = new double[0];
        }

        private readonly object _gate = new object();
        /// <summary>
        /// Pairs of QPC stamp and frame time in ms, kept in arrival order and trimmed to six
        /// seconds behind the newest row; _all holds only frame times captured since
        /// MarkCaptureStart.
        /// </summary>
        private readonly List<(long qpc, double ft)> _recent = new List<(long, double)>();
        private readonly List<double> _all = new List<double>();
        private long _startQpc;
        private int _colQpc = -1, _colFt = -1, _colPid = -1;
        /// <summary>
        /// Cached 1% low and the UTC time it was computed, so Read does not sort the whole capture
        /// on every call.
        /// </summary>
        private double _lowCache = double.NaN;
        private DateTime _lowAt = DateTime.MinValue;

        /// <summary>Parses the PresentMon header line.</summary>
        public LiveFeed(string csvHeader)
        {
            if (!string.IsNullOrEmpty(csvHeader)) ParseHeader(csvHeader);
        }

        /// <summary>QPC at Record — frames before it are discarded.</summary>
        public void MarkCaptureStart(long qpc) { lock (_gate) { _startQpc = qpc; _all.Clear(); _lowCache = double.NaN; } }

        public void AddRow(string line)
        {
            // Any exception from a malformed line is swallowed, so a bad row is simply skipped.
            try { ParseRow(line); } catch { }
        }

        private void ParseHeader(string line)
        {
            var cols = line.Split(',');
            for (int i = 0; i < cols.Length; i++)
            {
                var name = cols[i].Trim();
                // CPUStartQPC always wins; TimeInQPC is only taken while no QPC column has been found.
                if (name.Equals("CPUStartQPC", StringComparison.OrdinalIgnoreCase) || (_colQpc < 0 && name.Equals("TimeInQPC", StringComparison.OrdinalIgnoreCase))) _colQpc = i;
                else if (name.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase)) _colFt = i;
                else if (name.Equals("ProcessID", StringComparison.OrdinalIgnoreCase)) _colPid = i;
            }
        }

        private void ParseRow(string line)
        {
            if (_colFt < 0) return;       // header not seen yet
            var c = line.Split(',');
            if (c.Length <= _colFt) return;
            var ft = Fmt.ParseD(c[_colFt], double.NaN);
            // Frame times that fail to parse, or are zero or negative, are dropped before anything
            // is stored.
            if (double.IsNaN(ft) || ft <= 0) return;

            long qpc;
            if (_colQpc >= 0 && long.TryParse(c[_colQpc], out var q) && q > 0) qpc = q;
            else qpc = Qpc.Now;

            lock (_gate)
            {
                _recent.Add((qpc, ft));
                // Example: with Stopwatch.Frequency 10,000,000 and a row at 100,000,000, the
                // cutoff is 40,000,000. Trimming scans from the front and stops at the first entry
                // inside the window, so it relies on rows arriving in rising QPC order.
                long cutoff = qpc - 6 * Stopwatch.Frequency;
                int drop = 0;
                while (drop < _recent.Count && _recent[drop].qpc < cutoff) drop++;
                if (drop > 0) _recent.RemoveRange(0, drop);
                // A _startQpc of 0 means no capture is marked, so nothing goes into _all.
                if (_startQpc > 0 && qpc >= _startQpc) _all.Add(ft);
            }
        }

        public Snapshot Read()
        {
            var s = new Snapshot();
            lock (_gate)
            {
                if (_recent.Count > 0)
                {
                    // Current fps from the last half-second at most.
                    long last = _recent[_recent.Count - 1].qpc;
                    // Walks back from the newest frame over half a second of QPC. Example: 30
                    // frames summing 500 ms give FrameTimeMs 16.67 and Fps 60.
                    long window = last - Stopwatch.Frequency / 2;
                    double sum = 0; int n = 0;
                    for (int i = _recent.Count - 1; i >= 0 && _recent[i].qpc >= window; i--)
                    { sum += _recent[i].ft; n++; }
                    if (n > 0) { s.FrameTimeMs = sum / n; s.Fps = 1000.0 / s.FrameTimeMs; }
                    var cut5 = last - 5 * Stopwatch.Frequency;
                    s.Last5s = _recent.Where(r => r.qpc >= cut5).Select(r => r.ft).ToArray();
                }
                s.Frames = _all.Count;
                if (_all.Count > 10)
                {
                    // Example: 600 frames summing 10,000 ms give 1000 × 600 / 10,000 = 60 fps.
                    s.AvgFps = 1000.0 * _all.Count / _all.Sum();
                    // Recomputed when the cache is over a second old or NaN, as it is right after
                    // MarkCaptureStart. Percentile gets a sorted copy, and the 99th-percentile
                    // frame time becomes fps, so 25 ms gives 40.
                    if ((DateTime.UtcNow - _lowAt) > TimeSpan.FromSeconds(1) || double.IsNaN(_lowCache)) { var arr = _all.ToArray(); Array.Sort(arr); _lowCache = 1000.0 / FrameStats.Percentile(arr, 0.99); _lowAt = DateTime.UtcNow; }
                    s.Low1Fps = _lowCache;
                }
            }
            return s;
        }

        public void Dispose() { }
    }
}
