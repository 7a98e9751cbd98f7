using System;

namespace GalriTix.Core;

/// <summary>Session log: appended to GalriTix.log in the app folder and mirrored to the UI.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Fired on arbitrary threads; the UI trampolines via BeginInvoke.</summary>
    public static event Action<string>? Line;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERR ", msg);

    private static void Write(string level, string msg)
    {
        // The UI gets only time and message; the file line also carries the date and level.
        string line = DateTime.Now.ToString("HH:mm:ss", Fmt.Inv) + "  " + msg;
        // The lock serialises appends from threads within this process.
        lock (Gate)
        {
            try
            {
                string day = DateTime.Now.ToString("yyyy-MM-dd", Fmt.Inv);
                System.IO.File.AppendAllText(AppPaths.LogFile, $"{day} {level} {line}{Environment.NewLine}");
            }
            catch {}
        }
        // Raised outside the lock on the caller's thread. A throwing handler cannot break logging.
        try {Line?.Invoke(line);} catch {}
    }
}
