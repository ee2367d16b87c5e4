using System.Diagnostics;

namespace ActionClipper;

internal static class BrowserLauncher
{
    /// <summary>
    /// Opens the url in the browser program chosen in Lists (a name on the PATH, or a full path),
    /// or in the system default browser for "default". A browser that won't start is ignored, as
    /// the About link does.
    /// </summary>
    public static void Open(string url, string? browser)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(browser) || browser == "default")
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(browser!.Trim(), "\"" + url + "\"") { UseShellExecute = true });
        }
        catch { }
    }
}
