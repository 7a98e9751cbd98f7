/*
 * Converts objects to indented JSON and back with JavaScriptSerializer, and supplies shared
 * formatting for numbers, file names and CSV cells. Each Make call builds a serializer carrying
 * NanSafeConverter for the three registered types, so NaN doubles are written as null and read
 * back as NaN. Serialize reformats the compact output through Pretty, Save writes it via a
 * temporary file, and Load turns any read or parse error into null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GalriTix.Core;

/// <summary>
/// NaN/Infinity-safe JSON. Stock JavaScriptSerializer throws on them, which would mean missing-data
/// values crash the save; missing values are serialised as null, never as NaN.
/// </summary>
public class NanSafeConverter : JavaScriptConverter
{
    private readonly System.Type[] _types;
    public NanSafeConverter(params System.Type[] types) {_types = types;}
    public override IEnumerable<System.Type> SupportedTypes => _types;

    public override IDictionary<string, object?> Serialize(object? obj, JavaScriptSerializer serializer)
    {
        var d = new Dictionary<string, object?>();
        foreach (var p in obj!.GetType().GetProperties())
        {
            // Only read-write, non-indexed properties are emitted, so every key written can be set
            // again on load.
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0) continue;
            object? v = p.GetValue(obj, null);
            // NaN and both infinities become null, and Deserialize turns a null double back into
            // NaN, so an infinity returns as NaN.
            if (v is double dv && (double.IsNaN(dv) || double.IsInfinity(dv))) v = null;
            d[p.Name] = v;
        }
        return d;
    }

    public override object Deserialize(IDictionary<string, object?> dict, System.Type type, JavaScriptSerializer serializer)
    {
        // Needs a public parameterless constructor; a property whose key is absent keeps the value
        // that constructor gave it.
        var o = Activator.CreateInstance(type)!;
        foreach (var p in type.GetProperties())
        {
            if (!p.CanWrite) continue;
            if (!dict.TryGetValue(p.Name, out var v)) continue;
            try
            {
                // A null double becomes NaN and numbers are converted with the invariant culture;
                // a null for any other type is skipped. Conversion errors are swallowed per
                // property, so one bad field does not lose the rest.
                if (p.PropertyType == typeof(double))
                    p.SetValue(o, v == null ? double.NaN : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture), null);
                else if (v != null)
                    p.SetValue(o, serializer.ConvertToType(v, p.PropertyType), null);
            }
            catch {}
        }
        return o;
    }
}

public static class Json
{
    private static readonly NanSafeConverter Conv = new NanSafeConverter(typeof(FrameStats), typeof(TelemetrySummary), typeof(TelemetrySample));

    private static JavaScriptSerializer Make()
    {
        // MaxJsonLength is set to its largest value so long documents are not refused by the
        // default size limit.
        var s = new JavaScriptSerializer {MaxJsonLength = int.MaxValue, RecursionLimit = 64};
        s.RegisterConverters(new JavaScriptConverter[] {Conv});
        return s;
    }

    public static string Serialize(object o) => Pretty(Make().Serialize(o));

    public static T Deserialize<T>(string s) => Make().Deserialize<T>(s);

    /// <summary>Loads JSON, returning null on any problem -- config corruption must never kill the app.</summary>
    public static T? Load<T>(string path) where T : class
    {
        try
        {
            // A missing file returns null without a warning; only read or parse failures are
            // logged.
            if (System.IO.File.Exists(path)) return Deserialize<T>(System.IO.File.ReadAllText(path));
        }
        catch (Exception ex) {Log.Warn($"Could not read {path}: {ex.Message}");}
        return null;
    }

    /// <summary>Save via a temp file + rename, so the target is never left half-written.</summary>
    public static void Save(string path, object o)
    {
        string tmp = path + ".tmp";
        // Written as UTF-8 without a byte-order mark; a .tmp left by an earlier failure is
        // overwritten.
        System.IO.File.WriteAllText(tmp, Serialize(o), new System.Text.UTF8Encoding(false));
        // File.Move refuses an existing destination, hence the delete first; exceptions from these
        // steps reach the caller.
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        System.IO.File.Move(tmp, path);
    }

    /// <summary>Indent a compact serialisation with 2-space steps for a human-readable record.</summary>
    private static string Pretty(string json)
    {
        var sb = new System.Text.StringBuilder(json.Length * 2);
        int depth = 0;
        bool inStr = false;
        // Tracks nesting depth and whether it is inside a string, e.g. {"a":1,"b":[1,2]} becomes a
        // brace line, then "a": 1 and "b": [1,2] at a two-space indent, then a closing brace line.
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            if (inStr)
            {
                sb.Append(c);
                // A backslash copies the following character too, so an escaped quote does not end
                // the string.
                if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                else if (c == '"') inStr = false;
                continue;
            }
            switch (c)
            {
                case '"': inStr = true; sb.Append(c); break;
                // Keep numeric arrays on one line so long frame arrays stay compact.
                case '[' when LooksNumericArray(json, i):
                {
                    // LooksNumericArray has already found the closing bracket, so the array is
                    // copied verbatim and the index jumps to its end.
                    int end = json.IndexOf(']', i);
                    sb.Append(json, i, end - i + 1); i = end; break;
                }
                case '[' or '{':
                    sb.Append(c); sb.Append('\n'); depth++; sb.Append(' ', depth * 2); break;
                case ']' or '}':
                    // Math.Max keeps the indent non-negative on unbalanced input.
                    sb.Append('\n'); depth--; sb.Append(' ', Math.Max(0, depth) * 2); sb.Append(c); break;
                case ',':
                    sb.Append(c); sb.Append('\n'); sb.Append(' ', depth * 2); break;
                case ':':
                    sb.Append(": "); break;
                default:
                    sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    private static bool LooksNumericArray(string s, int start)
    {
        // Scans up to the first ']'; a quote, brace, whitespace or letters such as null make it
        // false, so such arrays are expanded. An empty [] counts as numeric.
        for (int i = start + 1; i < s.Length; i++)
        {
            char c = s[i];
            if (c == ']') return true;
            if (!char.IsDigit(c) && c != '.' && c != '-' && c != ',' && c != 'E' && c != 'e' && c != '+') return false;
        }
        return false;
    }
}

/// <summary>Shared number/file formatting.</summary>
public static class Fmt
{
    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>NaN formats as an em dash so unavailable telemetry reads as "no data", not zero.</summary>
    public static string F0(double v) => double.IsNaN(v) ? "—" : v.ToString("0", Inv);
    public static string F1(double v) => double.IsNaN(v) ? "—" : v.ToString("0.0", Inv);
    public static string F2(double v) => double.IsNaN(v) ? "—" : v.ToString("0.00", Inv);

    /// <summary>Parse an invariant-culture number, returning the fallback on garbage.</summary>
    public static double ParseD(string? s, double fallback = double.NaN)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        s = s!.Trim();
        if (s == "NA" || s == "N/A") return fallback;
        // NumberStyles.Float accepts sign, decimal point, exponent and surrounding whitespace but
        // no thousands separator, so "1,234" returns the fallback.
        return double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var v) ? v : fallback;
    }

    /// <summary>Filesystem-safe fragment of a run label (profile names contain '·').</summary>
    public static string SafeFile(string? s, int max = 60)
    {
        if (string.IsNullOrWhiteSpace(s)) return "run";
        var sb = new System.Text.StringBuilder();
        // The spaced separator collapses to one dash first, then invalid characters and spaces
        // become underscores, e.g. "Ultra · High Q" gives "Ultra-High_Q".
        foreach (char c in s!.Trim().Replace(" · ", "-").Replace("·", "-"))
            sb.Append(System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 || c == ' ' ? '_' : c);
        string r = sb.ToString();
        // A cut at max may end on a separator, so trailing underscores and dashes are trimmed.
        return r.Length <= max ? r : r.Substring(0, max).TrimEnd('_', '-');
    }

    public static string Csv(string? s)
    {
        if (s == null) return "";
        // A CSV record is one physical line; embedded CR/LF splits it and corrupts the analysis.
        if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0) s = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Quoted only when a comma or quote is present, with inner quotes doubled: say "hi"
        // becomes "say ""hi""".
        return s.IndexOfAny(new[] {',', '"'}) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
