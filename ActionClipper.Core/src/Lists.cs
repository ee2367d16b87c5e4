using System.Text.Json;

namespace ActionClipper.Core;

/// <summary>
/// The user's lists and preferences (<see cref="ListsData"/>), kept as lists.json in the data folder.
/// Ensure/Set calls save at once, since the capture flows never call Save themselves.
/// </summary>
public static class Lists
{
    private static ListsData _data = new();

    private static string FilePath => Path.Combine(Store.RootDir, "lists.json");

    public static List<string> Owners => _data.Owners;
    public static List<string> Companies => _data.Companies;
    public static List<string> Categories => _data.Categories;
    public static Dictionary<string, string> Contacts => _data.Contacts;

    /// <summary>"default" (desktop mail), "gmail" or "outlook".</summary>
    public static string EmailProvider { get => _data.EmailProvider; set => _data.EmailProvider = value; }
    public static string EmailAddress { get => _data.EmailAddress; set => _data.EmailAddress = value; }
    /// <summary>"default" or the name of a browser program.</summary>
    public static string Browser { get => _data.Browser; set => _data.Browser = value; }

    public static void Load()
    {
        _data = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<ListsData>(File.ReadAllText(FilePath)) ?? new ListsData()
            : new ListsData();
    }

    public static void Save()
    {
        Directory.CreateDirectory(Store.RootDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The stored address for an owner (name matched without regard to case), or "".</summary>
    public static string EmailFor(string? owner)
    {
        var name = (owner ?? "").Trim();
        return _data.Contacts.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
    }

    public static void EnsureOwner(string? name) => Ensure(_data.Owners, name);
    public static void EnsureCompany(string? name) => Ensure(_data.Companies, name);

    // Blank names are not kept, and a name already there in any case is not added twice.
    private static void Ensure(List<string> list, string? name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0 || list.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return;
        list.Add(name);
        Save();
    }

    /// <summary>Remembers the owner's address; a blank owner or address changes nothing.</summary>
    public static void SetContact(string? owner, string? email)
    {
        owner = (owner ?? "").Trim();
        email = (email ?? "").Trim();
        if (owner.Length == 0 || email.Length == 0 || EmailFor(owner) == email) return;
        var old = _data.Contacts.Keys.FirstOrDefault(k => string.Equals(k, owner, StringComparison.OrdinalIgnoreCase));
        if (old != null) _data.Contacts.Remove(old);
        _data.Contacts[owner] = email;
        Save();
    }
}
