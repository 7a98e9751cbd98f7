using System.Windows.Forms;

namespace GalriTix.UI
{
    /// <summary>A control that paints itself – nothing of its own, nothing native behind it.</summary>
    public class Painted : Control
    {
        public Painted()
        {
            // Painting everything in one offscreen pass avoids flicker; ResizeRedraw repaints the
            // whole control on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface; ForeColor = Theme.Text;
        }
    }
}
