using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ActionClipper;

/// <summary>
/// IDisplayEnumerator over WMI's WmiMonitorID class (namespace root\WMI) —
/// connected displays with manufacturer and friendly names. On Windows only.
/// </summary>
public sealed class WindowsDisplayEnumerator : IDisplayEnumerator
{
    public IEnumerable<DisplayInfo> EnumerateDisplays()
    {
        ManagementObjectSearcher searcher;
        try
        {
            searcher = new ManagementObjectSearcher("root\\WMI",
                "SELECT ManufacturerName, UserFriendlyName, Active FROM WmiMonitorID");
        }
        catch
        {
            yield break; // WMI searcher construction can throw on some systems
        }

        using (searcher)
        {
            ManagementObjectCollection results;
            try
            {
                // If the query fails here, the sequence ends with no items instead of throwing, so
                // callers see the same result as having no displays.
                results = searcher.Get();
            }
            catch
            {
                yield break;
            }

            using (results)
            foreach (ManagementObject monitor in results)
            {
                using (monitor)
                {
                    DisplayInfo? display = null;
                    try
                    {
                        // A monitor that reports Active as false is skipped; when the property is
                        // missing or not a bool, the monitor is still listed.
                        if (monitor["Active"] is bool active && !active) continue;

                        var vendor = DecodeUshortString(monitor["ManufacturerName"] as ushort[]);
                        var friendly = DecodeUshortString(monitor["UserFriendlyName"] as ushort[]);
                        // Displays with no manufacturer code are dropped, because callers match on
                        // ManufacturerId. An empty friendly name is allowed.
                        if (string.IsNullOrEmpty(vendor)) continue;

                        display = new DisplayInfo(vendor, friendly);
                    }
                    catch
                    {
                        // Per-display failure: skip and continue rather than poisoning the stream.
                    }
                    // The yield sits outside the try because C# does not allow yield return inside
                    // a try block that has a catch clause.
                    if (display is not null)
                        yield return display;
                }
            }
        }
    }

    private static string DecodeUshortString(ushort[]? codes)
    {
        // A missing array becomes an empty string, which the caller treats as "no vendor".
        if (codes is null) return "";
        // UTF-16 code units up to the first null terminator.
        return new string(codes.TakeWhile((c) => (ushort)c != 0).Select((c) => (char)c).ToArray());
    }
}
