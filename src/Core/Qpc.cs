using System;
using System.Diagnostics;

namespace GalriTix.Core;

/// <summary>High-resolution timing and small filesystem helpers.</summary>
public static class Qpc
{
    /// <summary>Monotonic SYSTEM-WIDE timestamp (ticks) -- directly comparable to PresentMon's QPC column.</summary>
    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// For example, 25,000,000 ticks at a Frequency of 10,000,000 gives 2500 ms.
    /// </summary>
    public static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}

public static class FileUtil
{
    /// <summary>Short SHA-1 content hash (first 4 bytes as hex) for provenance strips.</summary>
    public static string Hash8(string path)
    {
        try
        {
            using var sha = System.Security.Cryptography.SHA1.Create();
            using var fs = System.IO.File.OpenRead(path);
            var h = sha.ComputeHash(fs);
            // The first 4 bytes give 8 hex characters. Any failure returns "".
            return BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant();
        }
        catch {return "";}
    }

    /// <summary>True when the file exists but can't be opened for write (game running / EAC hold).</summary>
    public static bool IsLocked(string path)
    {
        if (!System.IO.File.Exists(path)) return false;
        try
        {
            // FileShare.None fails if any other handle is open. Exceptions other than IO and
            // access errors propagate.
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) {return true;}
    }

    /// <summary>Recursively copy, creating the destination; with touch set, copies get last-write time now.</summary>
    public static void CopyTree(string src, string dst, bool touch)
    {
        System.IO.Directory.CreateDirectory(dst);
        foreach (var d in System.IO.Directory.GetDirectories(src, "*", System.IO.SearchOption.AllDirectories))
            System.IO.Directory.CreateDirectory(d.Replace(src, dst));
        foreach (var f in System.IO.Directory.GetFiles(src, "*", System.IO.SearchOption.AllDirectories))
        {
            string to = f.Replace(src, dst);
            // Clears read-only first, so the overwriting copy does not fail on it.
            if (System.IO.File.Exists(to)) System.IO.File.SetAttributes(to, System.IO.FileAttributes.Normal);
            System.IO.File.Copy(f, to, true);
            if (touch) System.IO.File.SetLastWriteTime(to, DateTime.Now);
        }
    }

    public static long TreeSize(string dir)
    {
        long n = 0;
        // The first failure stops the scan, and the partial sum so far is returned.
        try {foreach (var f in System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories)) n += new System.IO.FileInfo(f).Length;}
        catch {}
        return n;
    }
}
