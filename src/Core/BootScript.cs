using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace GalriTix.Core;

/// <summary>
/// The boot sequence of the Auto start trigger: a small script that presses through the title
/// screen. One command per line, '#' starts a comment:
///   waitwindow &lt;sec&gt;   wait up to sec for the game's window
///   focus              bring the game to the front
///   wait &lt;sec&gt;         pause
///   key &lt;NAME&gt; [ms]    tap a key (held ms, default 60)
///   hold &lt;NAME&gt; &lt;ms&gt;   hold a key for ms
///   click              left click
///   mouse &lt;dx&gt; &lt;dy&gt;   relative mouse move
/// </summary>
public static class BootScript
{
    const int TapMs = 60;
    const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;

    /// <summary>The key names the script accepts (F9 / F10 belong to the hotkeys).</summary>
    static readonly Dictionary<string, int> KeyNames = BuildKeys();

    static Dictionary<string, int> BuildKeys()
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["ENTER"] = 0x0D, ["ESC"] = 0x1B, ["SPACE"] = 0x20,
            ["LEFT"] = VK_LEFT, ["UP"] = VK_UP, ["RIGHT"] = VK_RIGHT, ["DOWN"] = VK_DOWN,
            ["F11"] = 0x7A, ["F12"] = 0x7B,
        };
        for (int i = 1; i <= 8; i++) d["F" + i] = 0x70 + i - 1;
        for (char c = 'A'; c <= 'Z'; c++) d[c.ToString()] = c;
        for (char c = '0'; c <= '9'; c++) d[c.ToString()] = c;
        return d;
    }

    /// <summary>One parsed command.</summary>
    class Step
    {
        public int Line;
        public string Cmd = "";
        public string Text = "";
        public string Comment = "";
        public double Sec;
        public int Vk, Ms, Dx, Dy;
    }

    /// <summary>Every problem in the script, each naming its line; empty when it can run.</summary>
    public static List<string> Validate(string script)
    {
        var errors = new List<string>();
        Parse(script, errors);
        return errors;
    }

    /// <summary>
    /// Runs the script against the game. report(text) says which step runs; cancelled() stops it
    /// between and during steps. Throws when the game window never appears, or when a key would go
    /// to another app because the game can't be brought to the front.
    /// </summary>
    public static void Run(string script, Func<IntPtr> gameWindow, Func<int> gamePid, Func<bool> cancelled, Action<string> report)
    {
        var errors = new List<string>();
        var steps = Parse(script, errors);
        if (errors.Count > 0) throw new Exception("Boot sequence has errors: " + string.Join("; ", errors));
        for (int n = 0; n < steps.Count; n++)
        {
            if (cancelled()) return;
            var s = steps[n];
            string what = (n + 1) + "/" + steps.Count + ": " + s.Text + (s.Comment.Length > 0 ? "  ·  " + s.Comment : "");
            report(what);
            Log.Info("Boot sequence " + what);
            switch (s.Cmd)
            {
                case "waitwindow":
                    // Process.MainWindowHandle stays 0 for some games (and always under Mono), so a
                    // game window in front counts as well.
                    if (!WaitFor(() => gameWindow() != IntPtr.Zero || Win32Input.IsForegroundPid(gamePid()), s.Sec, cancelled, what, report)
                        && !cancelled())
                        throw new Exception("The game window didn't appear within " + Fmt.F0(s.Sec) + " s (boot sequence line " + s.Line + ").");
                    break;
                case "focus":
                    if (!Win32Input.IsForegroundPid(gamePid()))
                    {
                        Win32Input.Focus(gameWindow());
                        if (!WaitFor(() => Win32Input.IsForegroundPid(gamePid()), 1, cancelled, what, null))
                            Log.Warn("Boot sequence line " + s.Line + ": couldn't bring the game to the front.");
                    }
                    break;
                case "wait":
                    WaitFor(() => false, s.Sec, cancelled, what, report);
                    break;
                case "key":
                case "hold":
                    EnsureFront(s, gameWindow, gamePid);
                    try
                    {
                        Win32Input.Key(s.Vk, true, IsExtended(s.Vk));
                        Sleep(s.Ms, cancelled);
                    }
                    finally
                    {
                        Win32Input.Key(s.Vk, false, IsExtended(s.Vk));
                    }
                    break;
                case "click":
                    EnsureFront(s, gameWindow, gamePid);
                    try
                    {
                        Win32Input.Button(Win32Input.ButtonLeft, true);
                        Sleep(TapMs, cancelled);
                    }
                    finally
                    {
                        Win32Input.Button(Win32Input.ButtonLeft, false);
                    }
                    break;
                case "mouse":
                    EnsureFront(s, gameWindow, gamePid);
                    Win32Input.MouseMove(s.Dx, s.Dy);
                    break;
            }
        }
    }

    static List<Step> Parse(string script, List<string> errors)
    {
        var steps = new List<Step>();
        var lines = (script ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];
            int hash = raw.IndexOf('#');
            string comment = hash >= 0 ? raw.Substring(hash + 1).Trim() : "";
            string body = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (body.Length == 0) continue;
            var p = body.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            var s = new Step {Line = i + 1, Cmd = p[0].ToLowerInvariant(), Text = string.Join(" ", p), Comment = comment};
            string? err = s.Cmd switch
            {
                "waitwindow" => Args(p, 1, 1) ?? Seconds(p[1], 1, out s.Sec),
                "wait" => Args(p, 1, 1) ?? Seconds(p[1], 0, out s.Sec),
                "focus" or "click" => Args(p, 0, 0),
                "key" => Args(p, 1, 2) ?? KeyName(p[1], out s.Vk) ?? (p.Length > 2 ? Millis(p[2], out s.Ms) : null),
                "hold" => Args(p, 2, 2) ?? KeyName(p[1], out s.Vk) ?? Millis(p[2], out s.Ms),
                "mouse" => Args(p, 2, 2) ?? Counts(p[1], out s.Dx) ?? Counts(p[2], out s.Dy),
                _ => "unknown command '" + p[0] + "'",
            };
            if (s.Cmd == "key" && p.Length <= 2) s.Ms = TapMs;
            if (err != null) errors.Add("Line " + s.Line + ": " + err);
            else steps.Add(s);
        }
        return steps;
    }

    static string? Args(string[] p, int min, int max)
    {
        int n = p.Length - 1;
        if (n >= min && n <= max) return null;
        string want = min == max ? (min == 0 ? "no arguments" : min == 1 ? "1 argument" : min + " arguments") : min + " or " + max + " arguments";
        return p[0] + " takes " + want + ", not " + n;
    }

    static string? Seconds(string v, double min, out double sec)
    {
        sec = Fmt.ParseD(v);
        // An hour covers any boot; more is a typo (ms written as seconds).
        if (double.IsNaN(sec) || sec < min || sec > 3600) return "'" + v + "' isn't a number of seconds (" + min + "–3600)";
        return null;
    }

    static string? Millis(string v, out int ms)
    {
        if (!int.TryParse(v, System.Globalization.NumberStyles.None, Fmt.Inv, out ms) || ms < 1 || ms > 60000)
            return "'" + v + "' isn't a time in ms (1–60000)";
        return null;
    }

    static string? Counts(string v, out int c)
    {
        if (!int.TryParse(v, System.Globalization.NumberStyles.AllowLeadingSign, Fmt.Inv, out c) || Math.Abs(c) > 100000)
            return "'" + v + "' isn't a mouse count (-100000–100000)";
        return null;
    }

    static string? KeyName(string v, out int vk)
    {
        if (KeyNames.TryGetValue(v, out vk)) return null;
        return "unknown key '" + v + "'";
    }

    static bool IsExtended(int vk) => vk is VK_LEFT or VK_UP or VK_RIGHT or VK_DOWN;

    /// <summary>Input only goes out while the game is in front; one focus attempt first.</summary>
    static void EnsureFront(Step s, Func<IntPtr> gameWindow, Func<int> gamePid)
    {
        if (Win32Input.IsForegroundPid(gamePid())) return;
        Win32Input.Focus(gameWindow());
        Thread.Sleep(250);
        if (!Win32Input.IsForegroundPid(gamePid()))
            throw new Exception("The game isn't in front, so the boot sequence stopped at line " + s.Line + " (" + s.Text + "); no keys were sent to other apps.");
    }

    /// <summary>Waits up to sec for done(), reporting the seconds left once a second. False on timeout or cancel.</summary>
    static bool WaitFor(Func<bool> done, double sec, Func<bool> cancelled, string what, Action<string>? report)
    {
        var sw = Stopwatch.StartNew();
        long shown = -1;
        while (true)
        {
            if (done()) return true;
            if (cancelled()) return false;
            double left = sec - sw.Elapsed.TotalSeconds;
            if (left <= 0) return false;
            long whole = (long)Math.Ceiling(left);
            if (report != null && whole != shown)
            {
                shown = whole;
                report(what + "  (" + whole + " s left)");
            }
            Thread.Sleep((int)Math.Min(100, Math.Ceiling(left * 1000)));
        }
    }

    static void Sleep(int ms, Func<bool> cancelled) => WaitFor(() => false, ms / 1000.0, cancelled, "", null);
}
