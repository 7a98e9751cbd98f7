using GalriTix.Core;

namespace GalriTix.UI
{
    /// <summary>An entry of the route combo (Benchmark) and the route list (Setup).</summary>
    public class RouteItem
    {
        public RouteKind Kind { get; set; }
        /// <summary>The route file of a recorded route, else empty.</summary>
        public string File { get; set; } = "";
        public double LengthSec { get; set; }
        public string Text { get; set; } = "";

        public override string ToString() => Text;
    }
}
