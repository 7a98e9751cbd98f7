using System.Drawing.Text;

namespace GalriTix.UI;

/// <summary>Interface through which a custom control reports its measured height.</summary>
public interface IHeightForWidth
{
    /// <summary>
    /// Returns the height the control needs when laid out at the given width.
    /// </summary>
    int HeightFor(int width);
}
