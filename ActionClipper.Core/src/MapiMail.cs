using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ActionClipper.Core;

/// <summary>
/// Desktop mail: a draft through Windows Simple MAPI (the user's mail program, screenshots
/// attached), or a mailto: draft where MAPI is absent.
/// </summary>
public static class MapiMail
{
    /// <summary>The owners' addresses (the item's own, else the stored contact), each once, and a subject.</summary>
    public static (string to, string subject) Address(IEnumerable<ActionItem> items)
    {
        var list = items.ToList();
        var to = string.Join(",", list
            .Select(a => string.IsNullOrWhiteSpace(a.OwnerEmail) ? Lists.EmailFor(a.Owner) : a.OwnerEmail!.Trim())
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        var subject = list.Count == 1 ? $"Action #{list[0].Number}: {list[0].Title}" : $"{list.Count} actions";
        return (to, subject);
    }

    /// <summary>
    /// Opens the mail program's compose window with the details and screenshots. False when MAPI
    /// is not there or fails, so the caller can fall back to mailto:.
    /// </summary>
    public static bool TrySendViaMapi(IList<ActionItem> items)
    {
        var (to, subject) = Address(items);
        var files = items.Select(Store.ImagePath).Where(p => p != null && File.Exists(p)).Cast<string>().ToList();
        var recips = to.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => new MapiRecipDesc { recipClass = MapiTo, name = a, address = "SMTP:" + a }).ToList();
        var blocks = new List<IntPtr>();
        try
        {
            var msg = new MapiMessage
            {
                subject = subject,
                noteText = Export.EmailText(items),
                recipCount = recips.Count,
                recips = Block(recips, blocks),
                fileCount = files.Count,
                files = Block(files.Select(f => new MapiFileDesc { position = -1, path = f, name = Path.GetFileName(f) }).ToList(), blocks),
            };
            // The user closing the draft unsent still counts as handled, so no second draft opens.
            var rc = MAPISendMail(IntPtr.Zero, IntPtr.Zero, msg, MapiDialog | MapiLogonUi, 0);
            return rc == 0 || rc == MapiUserAbort;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return false; // no Simple MAPI on this machine
        }
        finally
        {
            foreach (var b in blocks) Marshal.FreeHGlobal(b);
        }
    }

    /// <summary>Opens a mailto: draft to the owners with the details as its body.</summary>
    public static void OpenMailtoDraft(IList<ActionItem> items)
    {
        var (to, subject) = Address(items);
        var body = Export.EmailText(items);
        // mailto: links are cut short by some mail programs, so the body is kept as short as the web drafts'.
        if (body.Length > 1500) body = body[..1500];
        var url = "mailto:" + to + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>The touch app's e-mail: MAPI first, then mailto:.</summary>
    public static void SendActions(IList<ActionItem> items)
    {
        if (!TrySendViaMapi(items)) OpenMailtoDraft(items);
    }

    // ---- Simple MAPI interop ----

    private const int MapiTo = 1;
    private const int MapiLogonUi = 0x1;
    private const int MapiDialog = 0x8;
    private const int MapiUserAbort = 1;

    [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
    private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

    // Lays the structs out one after another in unmanaged memory, as MAPI reads its arrays.
    private static IntPtr Block<T>(List<T> items, List<IntPtr> blocks) where T : struct
    {
        if (items.Count == 0) return IntPtr.Zero;
        int size = Marshal.SizeOf(typeof(T));
        var p = Marshal.AllocHGlobal(size * items.Count);
        blocks.Add(p);
        for (int i = 0; i < items.Count; i++) Marshal.StructureToPtr(items[i], p + i * size, false);
        return p;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private sealed class MapiMessage
    {
        public int reserved;
        public string? subject;
        public string? noteText;
        public string? messageType;
        public string? dateReceived;
        public string? conversationId;
        public int flags;
        public IntPtr originator;
        public int recipCount;
        public IntPtr recips;
        public int fileCount;
        public IntPtr files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiRecipDesc
    {
        public int reserved;
        public int recipClass;
        public string name;
        public string address;
        public int eIDSize;
        public IntPtr entryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiFileDesc
    {
        public int reserved;
        public int flags;
        public int position;
        public string path;
        public string name;
        public IntPtr type;
    }
}
