/*
 * Resolves every folder and file the app uses against its own base directory. Each folder property
 * creates its directory every time it is read. SaveAnchor and the file paths are only combined and
 * never created.
 */
using System;

namespace GalriTix.Core;

/// <summary>
/// Portable folder layout. Everything hangs off the application directory.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The base directory normally ends in a separator, which is trimmed so Root is a bare folder
    /// path.
    /// </summary>
    public static string Root => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

    public static string Tools => Ensure(System.IO.Path.Combine(Root, "tools"));
    public static string Results => Ensure(System.IO.Path.Combine(Root, "Results"));
    public static string Warmups => Ensure(System.IO.Path.Combine(Results, "_warmup"));
    public static string Backups => Ensure(System.IO.Path.Combine(Root, "Backups"));
    public static string Routes => Ensure(System.IO.Path.Combine(Root, "Routes"));
    public static string Presets => Ensure(System.IO.Path.Combine(Root, "Presets"));
    public static string Exports => Ensure(System.IO.Path.Combine(Root, "Exports"));
    public static string SaveAnchor => System.IO.Path.Combine(Root, "SaveAnchor");
    public static string ConfigFile => System.IO.Path.Combine(Root, "config.json");
    public static string LogFile => System.IO.Path.Combine(Root, "GalriTix.log");
    public static string AllRunsCsv => System.IO.Path.Combine(Results, "all_runs.csv");
    public static string PresentMonDefault => System.IO.Path.Combine(Root, "tools", "PresentMon.exe");

    public static string Ensure(string dir)
    {
        // Creation failures are swallowed, so the path is still returned and any problem shows up
        // later at the caller's own file access.
        try {System.IO.Directory.CreateDirectory(dir);} catch {}
        return dir;
    }
}
