namespace ActionClipper;

/// <summary>
/// Identifying info for one connected display, as Windows reports it.
/// <see cref="ManufacturerId"/> is the PnP vendor code (e.g. "DVL" for Velbezo).
/// </summary>
public sealed record DisplayInfo(string ManufacturerId, string FriendlyName);
