/*
 * Builds the key that decides which runs count as one configuration, plus a short ID for it. Key
 * joins machine, hardware, power, game build, display name, settings, route, verification state,
 * overlay and recording flags and metric basis with "|", so a difference in any of them yields a
 * separate summary.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalriTix.Core {
    public static class RunGrouping {
        public static bool SettingsChanged(RunResult r) {
            return (r.SettingsVerification ?? "").StartsWith("Game changed");
        }
        public static bool ObsActive(RunResult r) {
            return r.ObsRecordingDuringCapture || !string.IsNullOrEmpty(r.ObsClipPath);
        }
        // manual runs carry a route ID; older manual runs predate that and stay distinct by name
        public static string RouteKey(RunResult r) {
            return !string.IsNullOrEmpty(r.RouteId) ? r.RouteId : "name:" + r.Route;
        }
        public static string Key(RunResult r) {
            var c = r.Settings ?? new BenchConfig();
            var sys = r.System ?? new SystemInfo();
            // RAM is rounded to whole GB before joining, e.g. 15.8 and 16.2 both give 16.
            var parts = new[] {
                sys.Machine, sys.Model, sys.Cpu, Math.Round(sys.RamGB).ToString(Fmt.Inv),
                sys.Gpu, sys.GpuDriver, sys.Display, sys.PowerSource, sys.PowerMode,
                r.GameBuild ?? "", r.DisplayName, c.Signature(), c.Upscaler, c.FrameGen, c.Reflex,
                RouteKey(r), SettingsChanged(r) ? "changed" : "ok",
                r.LiveOverlayDuringCapture ? "overlay" : "",
                ObsActive(r) ? "obs" : "",
                r.Stats?.MetricBasis ?? ""
            };
            return string.Join("|", parts);
        }
        public static string ShortId(string key) {
            using (var sha = SHA1.Create()) {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                // The ID is the first four SHA-1 bytes as eight lowercase hex digits.
                return BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
