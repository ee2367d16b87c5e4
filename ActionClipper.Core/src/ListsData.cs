using System.Collections.Generic;

namespace ActionClipper;

/// <summary>
/// User-managed suggestion lists (owners / companies / categories), contacts, and the
/// e-mail and browser preferences.
/// </summary>
public sealed class ListsData
{
    public List<string> Owners { get; set; } = new();
    public List<string> Companies { get; set; } = new();
    public List<string> Categories { get; set; } = new();

    /// <summary>
    /// Owner name → e-mail address.
    /// </summary>
    public Dictionary<string, string> Contacts { get; set; } = new();

    /// <summary>e-mail software the owner's mail is sent with — "default" or an EmailProviders id.</summary>
    public string EmailProvider { get; set; } = "default";
    /// <summary>this person's own e-mail address.</summary>
    public string EmailAddress { get; set; } = "";

    /// <summary>browser used to open links, or "default" to use Windows's default browser.</summary>
    public string Browser { get; set; } = "default";
}
