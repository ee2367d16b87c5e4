namespace ActionClipper;

/// <summary>Lists the displays connected to this machine.</summary>
public interface IDisplayEnumerator
{
    IEnumerable<DisplayInfo> EnumerateDisplays();
}

public enum LicenseState { Licensed, Trial, Expired }
