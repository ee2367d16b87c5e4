using System.IO;

namespace ActionClipper;

/// <summary>Shared email behavior: draft in the configured provider (Gmail/Outlook-web/mailto) and put the details + screenshots on the clipboard.</summary>
internal static class MailUx
{
    /// <summary>Email the given actions to fulfill them. Opens a draft and copies the details (and, for a single screenshot, the image). Returns an info message, or null when it opened something without a notable note.</summary>
    public static string? Email(IList<ActionItem> items)
    {
        // Nothing to draft for an empty or missing selection, so no window opens and no message is
        // shown.
        if (items == null || items.Count == 0)
            return null;

        var provider = Lists.EmailProvider;
        var body = Export.EmailText(items);
        // Only screenshots whose file still exists count, so a deleted image never decides which
        // clipboard path is taken.
        var screenshots = items.Select(Store.ImagePath).Where(p => p != null && File.Exists(p)).Cast<string>().ToList();

        // Any other provider value falls through to desktop mail.
        if (provider == "gmail" || provider == "outlook")
        {
            OpenWebmail(provider, items, body);
            // One action with a shot gets the screenshot on the clipboard to paste into the draft. When that lands, the info is said once
            // (the toast) instead of a second message on top of it.
            if (screenshots.Count == 1 && RichClip.SetImageOnly(screenshots[0]))
            {
                ReminderToast.Show("Your screenshot is on the clipboard - click in the email and press Ctrl+V to add it.\n\nIt is also saved with this action, so it is never lost.");
                return null;
            }
            // With several screenshots only one could go on the clipboard, so the message asks for
            // attachments from the data folder instead.
            return (provider == "gmail" ? "Opened a Gmail draft" : "Opened an Outlook draft") + (screenshots.Count > 1 ? " - attach the screenshots from your data folder." : " - the details are filled in, just send.");
        }

        // Desktop mail: native MAPI first, then a mailto: draft.
        if (MapiMail.TrySendViaMapi(items)) return null;
        // A draft still opens when MAPI fails, so the user always gets a compose window.
        MapiMail.OpenMailtoDraft(items);

        try
        {
            // Body and image go on the clipboard together only when there is exactly one
            // screenshot; otherwise plain text is used.
            if (screenshots.Count == 1 && RichClip.SetActionContent(body, screenshots[0]))
            {
                ReminderToast.Show("Your action details + screenshot are on the clipboard - click in the email and press Ctrl+V to paste them.\n\nThe screenshot is also saved with this action, so it is never lost.");
                return null;
            }
            if (!string.IsNullOrEmpty(body)) System.Windows.Forms.Clipboard.SetText(body);
            return screenshots.Count >= 1
                ? "Opened your email - press Ctrl+V to paste the details, then attach the screenshot(s) from your data folder."
                : "Opened your email - press Ctrl+V to paste the details.";
        }
        catch
        {
            // Clipboard calls can throw while another process holds the clipboard; a second
            // text-only try is made, and its failure is ignored so a message still comes back.
            try { if (!string.IsNullOrEmpty(body)) System.Windows.Forms.Clipboard.SetText(body); } catch { }
            return "Opened your email - press Ctrl+V to paste the action details.";
        }
    }

    /// <summary>Opens a web compose window with the details pre-filled.</summary>
    private static void OpenWebmail(string provider, IList<ActionItem> items, string body)
    {
        var (to, subject) = MapiMail.Address(items);
        // URLs have practical length limits; keep the pre-filled body comfortably under them.
        var text = body ?? "";
        // A body of 2,000 characters is cut to its first 1,500 before escaping, so the escaped URL
        // grows from a known size.
        if (text.Length > 1500) text = text[..1500];

        var account = Lists.EmailAddress; // optional: sign the compose window into a specific account
        string url;
        if (provider == "gmail")
        {
            url = "https://mail.google.com/mail/?view=cm&fs=1"
                  + "&to=" + Uri.EscapeDataString(to)
                  + "&su=" + Uri.EscapeDataString(subject)
                  + "&body=" + Uri.EscapeDataString(text);
            // The account is added only when one is set, so Gmail otherwise uses its default
            // signed-in account.
            if (!string.IsNullOrEmpty(account)) url += "&authuser=" + Uri.EscapeDataString(account);
        }
        else
        {
            url = "https://outlook.office.com/mail/deeplink/compose"
                  + "?to=" + Uri.EscapeDataString(to)
                  + "&subject=" + Uri.EscapeDataString(subject)
                  + "&body=" + Uri.EscapeDataString(text);
        }
        BrowserLauncher.Open(url, Lists.Browser);
    }
}
