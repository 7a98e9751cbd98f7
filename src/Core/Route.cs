using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalriTix.Core;

/// <summary>
/// A route: input events with their times, replayed by RoutePlayer. Recorded ones live in
/// AppPaths.Routes as &lt;name&gt;.route (JSON); the camera pans are generated.
/// </summary>
public class Route
{
    public string Name {get; set;} = "";
    /// <summary>Playing time; a recording runs on after its last event until it was stopped.</summary>
    public double LengthMs {get; set;}
    public List<InputEvent> Events {get; set;} = new();

    // Generated pans: one mouse move every 10 ms, the walk's sweep turning back every 3 s.
    const double PanStepMs = 10;
    const double SweepMs = 3000;
    const int VK_W = 0x57;

    public void Save(string path)
    {
        var f = new RouteFile {Version = 1, Name = Name, LengthMs = Math.Round(LengthMs, 2), Events = new List<double[]>()};
        // One short numeric array per event, [T, kind, A, B, extended], so a file of thousands of
        // mouse moves stays one line per event.
        foreach (var e in Events)
            f.Events.Add(new[] {Math.Round(e.T, 2), (int)e.Kind, e.A, e.B, e.Extended ? 1 : 0});
        Json.Save(path, f);
    }

    /// <summary>Throws on a missing or unreadable file; callers list such files by name.</summary>
    public static Route Load(string path)
    {
        var f = Json.Deserialize<RouteFile>(File.ReadAllText(path));
        if (f?.Events == null) throw new InvalidDataException("Not a route file: " + path);
        var r = new Route {Name = f.Name ?? "", LengthMs = f.LengthMs};
        foreach (var a in f.Events)
        {
            if (a == null || a.Length < 4 || !Enum.IsDefined(typeof(InputKind), (int)a[1]))
                throw new InvalidDataException("Bad event " + (r.Events.Count + 1) + " in " + path);
            r.Events.Add(new InputEvent {T = a[0], Kind = (InputKind)(int)a[1], A = (int)a[2], B = (int)a[3], Extended = a.Length > 4 && a[4] != 0});
        }
        // The events are played in time order, so a hand-edited file is sorted here; the sort is
        // stable, so a down and its up recorded at the same time keep their order.
        r.Events = r.Events.OrderBy(e => e.T).ToList();
        if (r.Events.Count > 0) r.LengthMs = Math.Max(r.LengthMs, r.Events[r.Events.Count - 1].T);
        return r;
    }

    /// <summary>
    /// The generated routes of the Run card: the camera turns at countsPerSecond mouse counts per
    /// second. Standing still it keeps turning one way (slow 360° turns); walking, W is held
    /// throughout and the camera sweeps back and forth so the path zig-zags instead of circling.
    /// </summary>
    public static Route Pan(double durationSeconds, double countsPerSecond, bool walk)
    {
        var r = new Route {Name = walk ? "Walk + pan" : "Camera pan", LengthMs = Math.Max(0, durationSeconds) * 1000};
        if (walk) r.Events.Add(new InputEvent {T = 0, Kind = InputKind.Key, A = VK_W, B = 1});
        long sent = 0;
        int steps = (int)Math.Floor(r.LengthMs / PanStepMs);
        for (int k = 1; k <= steps; k++)
        {
            double t = k * PanStepMs;
            // Counts are taken from the running total, so fractional steps add up to exactly
            // countsPerSecond over each second.
            long total = (long)Math.Round(countsPerSecond * t / 1000.0, MidpointRounding.AwayFromZero);
            int dx = (int)(total - sent);
            sent = total;
            if (dx == 0) continue;
            // The sweep direction is that of the step's start, so each sweep is SweepMs long.
            int dir = walk && ((long)((t - PanStepMs) / SweepMs)) % 2 == 1 ? -1 : 1;
            r.Events.Add(new InputEvent {T = t, Kind = InputKind.MouseMove, A = dir * dx, B = 0});
        }
        if (walk) r.Events.Add(new InputEvent {T = r.LengthMs, Kind = InputKind.Key, A = VK_W, B = 0});
        return r;
    }

    /// <summary>The .route file as stored. Events stays null when a file has none, so other JSON isn't taken for an empty route.</summary>
    public class RouteFile
    {
        public int Version {get; set;}
        public string Name {get; set;} = "";
        public double LengthMs {get; set;}
        public List<double[]> Events {get; set;}
    }
}
