/*
 * Builds a one-time snapshot of the machine's CPU, memory, graphics adapter, OS, display and power
 * state for a session summary. Collect fills a fresh SystemInfo from the registry, WMI and Win32
 * calls. Each probe sits in its own try block, so one that fails leaves its field at the default
 * empty string or zero while the rest still fill in. ShortLine and ToTable then turn the same
 * fields into a one-line summary and a labelled table. RefreshPower, DisplayText and the RAM
 * helpers are public so callers can re-read just those values later without a full Collect.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace GalriTix.Core
{
    /// <summary>
    /// String properties start as empty strings, not null, so the formatting methods can
    /// concatenate and Replace on them even when a probe failed.
    /// </summary>
    public class SystemInfo
    {
        public string Machine { get; set; } = "";
        public string Model { get; set; } = "";
        public string Cpu { get; set; } = "";
        public int Cores { get; set; }
        public int Threads { get; set; }
        public double RamGB { get; set; }
        public string Gpu { get; set; } = "";
        public double GpuVramGB { get; set; }
        public string GpuDriver { get; set; } = "";
        public string Os { get; set; } = "";
        public string Display { get; set; } = "";
        public string PowerSource { get; set; } = "";
        public string PowerMode { get; set; } = "";

        /// <summary>
        /// Joins the GPU, CPU and RAM parts that are present, e.g. a GPU, a CPU and 15.7 GB give
        /// "GPU  ·  CPU  ·  16 GB"; a missing part is simply left out, and an all-empty snapshot
        /// gives "".
        /// </summary>
        public string ShortLine()
        {
            List<string> p = new List<string>();
            // Vendor prefixes and trademark marks are stripped here so the short line keeps only
            // the model part of the name.
            if (!String.IsNullOrEmpty(Gpu)) p.Add(Gpu.Replace("NVIDIA ", "").Replace("GeForce ", "").Replace("AMD ", "").Replace("(TM)", ""));
            if (!String.IsNullOrEmpty(Cpu)) p.Add(Cpu.Replace("AMD ", "").Replace(" Processor", "").Replace("(R)", "").Replace("(TM)", "").Replace("Intel ", "").Trim());
            if (RamGB > 0) p.Add(Math.Round(RamGB) + " GB");
            return String.Join("  ·  ", p);
        }

        /// <summary>
        /// Always returns the same eight keys, even when values are empty, so a table built from it
        /// has a fixed set of rows.
        /// </summary>
        public Dictionary<string, string> ToTable()
        {
            Dictionary<string, string> t = new Dictionary<string, string>();
            // With no model, only the machine name is shown; otherwise the model comes first and
            // the machine name goes in brackets.
            t["Device"] = String.IsNullOrEmpty(Model) ? Machine : (Model + " (" + Machine + ")");
            // Cores stays 0 when the WMI query failed, so the cores/threads suffix is omitted,
            // e.g. 8 cores and 16 threads give "  (8C/16T)".
            t["CPU"] = Cpu + (Cores > 0 ? ("  (" + Cores + "C/" + Threads + "T)") : "");
            t["GPU"] = Gpu + (GpuVramGB > 0 ? ("  (" + Math.Round(GpuVramGB) + " GB)") : "");
            t["GPU driver"] = GpuDriver;
            // Unlike ShortLine, this row is kept even when RAM could not be read, and then shows
            // "0 GB".
            t["RAM"] = Math.Round(RamGB) + " GB";
            t["OS"] = Os;
            t["Display"] = Display;
            t["Power"] = PowerSource + (String.IsNullOrEmpty(PowerMode) ? "" : " · " + PowerMode);
            return t;
        }

        // ---- Win32 ----
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Declared as a class so the marshaller passes it by reference with [In, Out]. dwLength is
        /// set to the struct's own size on construction because GlobalMemoryStatusEx requires that
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Field order and the two 32-character ANSI strings must match the native ANSI
        /// display-mode structure exactly, or the width, height and frequency land at the wrong
        /// offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency,
                dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        // ---- Collection ----
        public static SystemInfo Collect()
        {
            SystemInfo s = new SystemInfo();
            s.Machine = Environment.MachineName;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    s.Cpu = ((k == null ? null : k.GetValue("ProcessorNameString")) as string ?? "").Trim();
            }
            catch { }
            // Threads comes from the logical processor count, not from WMI, so it is filled even
            // when the core query below fails.
            s.Threads = Environment.ProcessorCount;
            try
            {
                // Cores are summed over every processor row, so a multi-socket machine reports its
                // total core count.
                using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
                    foreach (ManagementObject o in q.Get())
                        s.Cores += Convert.ToInt32(o["NumberOfCores"]);
            }
            catch { }
            // device / laptop model -> full PC spec
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Manufacturer, Model, SystemFamily FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in q.Get())
                    {
                        string mf = (o["Manufacturer"] as string ?? "").Trim();
                        string md = (o["Model"] as string ?? "").Trim();
                        string fam = "";
                        // SystemFamily is read in its own guard so a failure there still keeps the
                        // manufacturer and model already read.
                        try { fam = (o["SystemFamily"] as string ?? "").Trim(); } catch { }
                        // Lenovo's Model is a machine code (e.g. "83DC") — use the marketing family name
                        if (mf.StartsWith("LENOVO", StringComparison.OrdinalIgnoreCase) && fam.Length > 0) md = fam;
                        // A generic placeholder model is ignored. The manufacturer is prefixed
                        // only when the model does not already start with it, so manufacturer
                        // "Maker" with model "Z1" gives "Maker Z1", and model "Maker Z1" stays as
                        // it is.
                        if (md.Length > 0 && !md.Equals("System Product Name", StringComparison.OrdinalIgnoreCase))
                            s.Model = (mf.Length > 0 && !md.StartsWith(mf, StringComparison.OrdinalIgnoreCase) ? mf + " " : "") + md;
                    }
            }
            catch { }
            s.RamGB = TotalRamGB();
            // Pick the REAL GPU: if WMI lists the integrated Intel/AMD adapter first, the summary
            // would show an iGPU instead of the card the game runs on. Prefer a discrete card by
            // known product families, then by dedicated memory.
            try
            {
                // best starts at -1 so the first adapter that is not skipped wins even with 0 GB
                // (score 0 > -1); later adapters replace it only with a strictly higher score.
                double best = -1;
                using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Name, DriverVersion, AdapterRAM, PNPDeviceID FROM Win32_VideoController"))
                    foreach (ManagementObject o in q.Get())
                    {
                        string n = (o["Name"] as string ?? "").Trim();
                        // Adapters whose names contain "Basic" or "Virtual" are never candidates.
                        if (n.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        double vram = QwMemoryGB(o["PNPDeviceID"] as string, n);
                        if (vram <= 0 && o["AdapterRAM"] != null)
                        {   // WMI AdapterRAM is 32-bit: capped at ~4095 MB — last-resort fallback only
                            // Bytes divided by 2^30 give GB, so 4294967296 becomes 4.0.
                            vram = Convert.ToDouble(o["AdapterRAM"]) / 1073741824.0;
                        }
                        bool disc = n.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("RX ", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0;
                        // The discrete-name bonus outweighs any memory size. A flagged card with 4
                        // GB scores 1004 and beats an unflagged adapter with 8 GB, which scores 8;
                        // between two flagged cards the larger memory wins.
                        double score = vram + (disc ? 1000 : 0);
                        if (score > best) { best = score; s.Gpu = n; s.GpuVramGB = vram; s.GpuDriver = o["DriverVersion"] as string ?? ""; }
                    }
            }
            catch { }
            // NVIDIA advertises a synthetic driver version via WMI (e.g. 32.0.15.9626);
            // the real public number is the last 5 digits of that, as XXX.YY (596.26).
            if (s.Gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The NVML reading is preferred; only when it returns nothing is the WMI string
                // converted by NvidiaFromWindowsVersion.
                string real = Nvml.DriverVersion();
                if (!String.IsNullOrEmpty(real)) s.GpuDriver = real;
                else s.GpuDriver = NvidiaFromWindowsVersion(s.GpuDriver);
            }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string prod = (k == null ? null : k.GetValue("ProductName")) as string ?? "Windows";
                    string build = (k == null ? null : k.GetValue("CurrentBuildNumber")) as string ?? "";
                    string disp = (k == null ? null : k.GetValue("DisplayVersion")) as string ?? "";
                    // The product name is rewritten to Windows 11 for build 22000 and above; if
                    // the build is missing or unparsable the name is left as read.
                    int b; if (Int32.TryParse(build, out b) && b >= 22000) prod = prod.Replace("Windows 10", "Windows 11");
                    s.Os = prod + (disp.Length > 0 ? " " + disp : "") + " (build " + build + ")";
                }
            }
            catch { }
            s.Display = DisplayText();
            // Power is read through the same method that callers use to refresh it later, so both
            // paths fill the two rows the same way.
            RefreshPower(s);
            return s;
        }

        /// <summary>Re-read the power rows (AC vs battery + Windows power mode). The power mode can only be
        /// read here because it is a per-USER overlay scheme — a process running as SYSTEM cannot see it.</summary>
        public static void RefreshPower(SystemInfo si)
        {
            // If the battery query throws, PowerSource keeps its previous value rather than being
            // cleared.
            try { si.PowerSource = Battery.OnAc() ? "AC power" : "Battery"; } catch { }
            si.PowerMode = GetPowerMode();
        }

        public static string DisplayText()
        {
            var d = DisplayMode();
            if (d.w <= 0 || d.h <= 0) return "";
            // Frequencies of 0 or 1 count as unknown and are left out, so 2560, 1440, 165 gives
            // "2560 x 1440 @ 165 Hz", while the screen-bounds fallback gives just "2560 x 1440".
            return d.w + " x " + d.h + (d.hz > 1 ? " @ " + d.hz + " Hz" : "");
        }
        /// <summary>Current display mode. EnumDisplaySettings can be wrong (or fail) under
        /// launchers that hide the process window, so fall back to the System.Windows.Forms
        /// screen bounds.</summary>
        public static (int w, int h, int hz) DisplayMode()
        {
            try
            {
                DEVMODE dev = new DEVMODE();
                // dmSize must hold the structure size before the call so the API knows which
                // layout it is filling.
                dev.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                // Mode number -1 asks for the current settings of the primary display; a zero
                // width or height is treated as a failed read and falls through to the fallback.
                if (EnumDisplaySettings(null, -1, ref dev) && dev.dmPelsWidth > 0 && dev.dmPelsHeight > 0)
                    return (dev.dmPelsWidth, dev.dmPelsHeight, dev.dmDisplayFrequency);
            }
            catch { }
            try
            {
                // The fallback has no refresh rate, so it returns 0 for hz.
                var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                return (b.Width, b.Height, 0);
            }
            catch { }
            return (0, 0, 0);
        }

        /// <summary>GPU dedicated memory (GB) from the display adapter's registry
        /// HardwareInformation.qwMemorySize (64-bit) value.
        /// Matches the card by its exact registry DriverDesc, so multi-GPU rigs stay correct.</summary>
        static double QwMemoryGB(string pnp, string name)
        {
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls == null) return 0;
                    // Each all-digit subkey under this class key is one adapter driver instance;
                    // other subkey names are skipped by the check below.
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        if (!sub.All(char.IsDigit)) continue;
                        using (RegistryKey k = cls.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            string desc = k.GetValue("DriverDesc") as string;
                            // Matching is by exact, case-insensitive DriverDesc, so two different
                            // cards each get their own memory size even in the same machine.
                            if (desc == null || !desc.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                            object v = k.GetValue("HardwareInformation.qwMemorySize");
                            // The size may be stored either as a 64-bit integer or as raw bytes,
                            // and both forms are read; anything else returns 0 so the caller falls
                            // back to AdapterRAM.
                            if (v is long b) return b / 1073741824.0;
                            byte[] raw = v as byte[];
                            if (raw != null && raw.Length >= 8) return BitConverter.ToInt64(raw, 0) / 1073741824.0;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>Public NVIDIA driver version from the WMI synthetic value (…15.5926 -> 559.26).</summary>
        static string NvidiaFromWindowsVersion(string v)
        {
            try
            {
                // Keeps only the digits, then formats the last five as three digits, a dot and two
                // digits: "31.0.15.5222" gives "310155222", then "55222", then "552.22". Fewer
                // than five digits, or a null input, returns the input unchanged.
                string digits = new string(v.Where(char.IsDigit).ToArray());
                if (digits.Length >= 5)
                {
                    string last = digits.Substring(digits.Length - 5);
                    return last.Substring(0, 3) + "." + last.Substring(3);
                }
            }
            catch { }
            return v;
        }

        public static double TotalRamGB()
        {
            try
            {
                MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                // Returns 0, not NaN, on failure, which makes ShortLine drop the RAM part and
                // ToTable show "0 GB".
                return GlobalMemoryStatusEx(m) ? m.ullTotalPhys / 1073741824.0 : 0;
            }
            catch { return 0; }
        }
        /// <summary>System-wide physical RAM in use right now (GB). NaN if it can't be read.</summary>
        public static double UsedRamGB()
        {
            try
            {
                MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                // Used memory is total physical minus available physical, e.g. 32 GB total with 20
                // GB available gives 12.
                return GlobalMemoryStatusEx(m) ? (m.ullTotalPhys - m.ullAvailPhys) / 1073741824.0 : double.NaN;
            }
            catch { return double.NaN; }
        }
        [DllImport("powrprof.dll")]
        static extern uint PowerGetEffectiveOverlayScheme(out Guid overlay);

        static string GetPowerMode()
        {
            try
            {
                Guid g; if (PowerGetEffectiveOverlayScheme(out g) != 0) return "";   // 0 = success
                // The GUID is lower-cased before matching so the case labels compare reliably.
                switch (g.ToString().ToLowerInvariant())
                {
                    case "961cc777-2547-4f9d-8174-7d86181b8a7a": return "Best power efficiency";
                    case "3af9b8d9-7c97-431d-ad78-34a8bfea439f": return "Balanced (better performance)";
                    case "ded574b5-45a0-4f42-8737-46345c09c238": return "Best performance";
                    case "00000000-0000-0000-0000-000000000000": return "Balanced";   // no overlay scheme bound
                    // An unrecognised overlay scheme is shown by the first eight hex characters of
                    // its GUID.
                    default: return "Power mode " + g.ToString().Substring(0, 8);
                }
            }
            catch { return ""; }
        }
    }
}
