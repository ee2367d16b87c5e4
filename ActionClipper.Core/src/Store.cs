using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ActionClipper.Core;

/// <summary>
/// The action register on disk. One data folder per user, shared by the desktop and touch apps:
/// actions.json, the captures folder (screenshot + HTML card per action), exports and the licence file.
/// </summary>
public static class Store
{
    /// <summary>The per-user data folder. Tests point it at a folder of their own.</summary>
    public static string RootDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ActionClipper");

    /// <summary>Where CSV and HTML exports go; created on first use.</summary>
    public static string ExportsDir => Directory.CreateDirectory(Path.Combine(RootDir, "exports")).FullName;

    private static string CapturesDir => Path.Combine(RootDir, "captures");
    private static string DataFile => Path.Combine(RootDir, "actions.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static List<ActionItem> Items { get; private set; } = new();

    /// <summary>
    /// A missing file gives an empty register. Bad JSON is not swallowed, so a damaged register
    /// is never overwritten by an empty one on the next save.
    /// </summary>
    public static void Load()
    {
        Items = File.Exists(DataFile)
            ? JsonSerializer.Deserialize<List<ActionItem>>(File.ReadAllText(DataFile), Json) ?? new()
            : new();
    }

    public static void Save()
    {
        Directory.CreateDirectory(RootDir);
        File.WriteAllText(DataFile, JsonSerializer.Serialize(Items, Json));
    }

    /// <summary>One more than the highest number in use, so numbers never repeat while an action holds them.</summary>
    public static int NextNumber() => Items.Count == 0 ? 1 : Items.Max(i => i.Number) + 1;

    /// <summary>Writes the image as the item's PNG (replacing an earlier one) and returns the name kept in ImageFile.</summary>
    public static string SaveImage(Image image, ActionItem item)
    {
        Directory.CreateDirectory(CapturesDir);
        var name = $"action_{item.Number}.png";
        image.Save(Path.Combine(CapturesDir, name), ImageFormat.Png);
        return name;
    }

    /// <summary>
    /// Reads an image into a bitmap of its own, so the file is not held open and stays free to be
    /// replaced or deleted; the caller disposes it.
    /// </summary>
    public static Bitmap LoadImage(string path)
    {
        using var s = File.OpenRead(path);
        using var img = Image.FromStream(s);
        return new Bitmap(img);
    }

    public static string? ImagePath(ActionItem item)
        => string.IsNullOrEmpty(item.ImageFile) ? null : Path.Combine(CapturesDir, item.ImageFile);

    private static string CardPath(ActionItem item) => Path.Combine(CapturesDir, $"action_{item.Number}.html");

    /// <summary>Writes the item's HTML card beside its image.</summary>
    public static void WriteCard(ActionItem item)
    {
        Directory.CreateDirectory(CapturesDir);
        File.WriteAllText(CardPath(item), Export.ActionCardHtml(item));
    }

    /// <summary>Removes the item's image and card; files already gone are skipped.</summary>
    public static void DeleteCaptureFiles(ActionItem item)
    {
        var img = ImagePath(item);
        if (img != null && File.Exists(img)) File.Delete(img);
        if (File.Exists(CardPath(item))) File.Delete(CardPath(item));
    }
}
