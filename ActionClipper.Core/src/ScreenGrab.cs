using System.Drawing;
using System.Windows.Forms;

namespace ActionClipper.Core;

public static class ScreenGrab
{
    /// <summary>A new bitmap of the whole primary screen; the caller disposes it.</summary>
    public static Bitmap PrimaryScreen()
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        var bmp = new Bitmap(bounds.Width, bounds.Height);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bmp;
    }
}
