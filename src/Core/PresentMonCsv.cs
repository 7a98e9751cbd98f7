using System.Collections.Generic;

namespace GalriTix.Core
{
    /// <summary>
    /// One row per PresentMon "present" event.
    /// QPC values are 64-bit counts of the CPU performance counter.
    /// </summary>
    public class FrameRecord
    {
        public int Pid;
        public string SwapChain;
        public long Qpc;
        public long PresentQpc;
        public double MsBetweenPresents;
        public string PresentMode;
        public string FrameType;
        public int SyncInterval;
        public bool AllowsTearing;
        public string Runtime;

        // Frametime (per-present): MsBetweenDisplayChange is what actually reached the screen.
        public double MsBetweenDisplayChange = double.NaN;
        // Latency (per-present).
        public double MsCpuBusy = double.NaN;
        /// <summary>
        /// Defaults to NaN, so a value that was never set can be told apart from a measured zero.
        /// </summary>
        public double MsGpuBusy = double.NaN;
        public double MsGpuTime = double.NaN;
        public double MsPcLatency = double.NaN;
        public double MsInputToPhoton = double.NaN;
        public double MsBetweenSimStart = double.NaN;
    }

    public class CaptureSelection
    {
        public List<FrameRecord> Presents = new List<FrameRecord>();
        public List<FrameRecord> DisplayRows = new List<FrameRecord>();   // reached-the-screen rows
        public int RepeatedRows;
    }
}
