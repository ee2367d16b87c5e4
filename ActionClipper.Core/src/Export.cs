/*
 * Renders action items as plain text returned for an email, as a CSV file, and as HTML that is
 * either written as a recap file or returned as a single card. Both HTML paths build the page
 * shell with HtmlHead, add one block per item with AppendAction, and then close body and html
 * themselves. Files are written under Store.ExportsDir with a timestamp to the second in the name.
 * User text goes through H for HTML and C for CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ActionClipper;

public static class Export
{
    /// <summary>Human-readable status label ("In progress", not "InProgress").</summary>
    public static string Pretty(ActionStatus s) => s == ActionStatus.InProgress ? "In progress" : s.ToString();

    /// <summary>Plain text for pasting an action (list) in an email. Returned, not written to disk.</summary>
    public static string EmailText(IEnumerable<ActionItem> items)
    {
        var sb = new StringBuilder();
        foreach (var a in items)
        {
            sb.AppendLine($"Action #{a.Number}: {a.Title}");
            // The company is shown in parentheses only on an owner line, so a company without an
            // owner is left out of the email text.
            if (!string.IsNullOrWhiteSpace(a.Owner)) sb.AppendLine($"Owner: {a.Owner}{(string.IsNullOrWhiteSpace(a.Company) ? "" : " (" + a.Company + ")")}");
            // DueDate is nullable, and a missing date prints "-".
            sb.AppendLine($"Due: {(a.DueDate?.ToString("yyyy-MM-dd") ?? "-")}");
            sb.AppendLine($"Priority: {a.Priority}");
            sb.AppendLine($"Status: {Pretty(a.Status)}");
            sb.AppendLine($"Category: {a.Category}");
            if (!string.IsNullOrWhiteSpace(a.SourceTitle)) sb.AppendLine($"Source: {a.SourceTitle}");
            if (!string.IsNullOrWhiteSpace(a.Note)) sb.AppendLine($"Note: {a.Note}");
            if (a.FollowUps is { Count: > 0 })
            {
                sb.AppendLine("Follow-ups:");
                foreach (var f in a.FollowUps) sb.AppendLine($"  {f.At:yyyy-MM-dd HH:mm} - {f.Body}");
            }
            sb.AppendLine();
        }
        // TrimEnd removes the blank separator line after the last item, so the text ends without
        // trailing whitespace, and empty input gives "".
        return sb.ToString().TrimEnd();
    }

    /// <summary>Write a CSV of the given actions; returns the file path.</summary>
    public static string WriteCsv(IEnumerable<ActionItem> items)
    {
        var path = Path.Combine(Store.ExportsDir, "actions_" + Stamp() + ".csv");
        var sb = new StringBuilder();
        // The header order must match the Join below column for column, and the description column
        // is filled from Note.
        sb.AppendLine("number,title,description,owner,company,due_date,status,priority,category,source_app,source_title,created_at,updated_at,image_file");
        foreach (var a in items)
            sb.AppendLine(string.Join(",",
                a.Number, C(a.Title), C(a.Note), C(a.Owner), C(a.Company), a.DueDate?.ToString("yyyy-MM-dd") ?? "", Pretty(a.Status), a.Priority,
                C(a.Category), C(a.SourceApp), C(a.SourceTitle), a.CreatedAt.ToString("yyyy-MM-dd HH:mm"), a.UpdatedAt.ToString("yyyy-MM-dd HH:mm"), C(a.ImageFile)));
        // Encoding.UTF8 makes WriteAllText put a UTF-8 byte order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>Self-contained HTML "recap" (printable / shareable); returns the file path.</summary>
    public static string WriteHtmlRecap(IEnumerable<ActionItem> items)
    {
        // The items are materialised once because both the count in the header line and the loop
        // read them.
        var list = items.ToList();
        var sb = new StringBuilder();
        sb.Append(HtmlHead("Action Recap"));
        sb.Append($"<h1>Action Recap</h1><div class='meta'>{list.Count} action(s) - generated {DateTime.Now:yyyy-MM-dd HH:mm}</div>");
        foreach (var a in list)
            AppendAction(sb, a);
        sb.Append("</body></html>");
        var path = Path.Combine(Store.ExportsDir, "recap_" + Stamp() + ".html");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    public static string ActionCardHtml(ActionItem a)
    {
        var sb = new StringBuilder();
        sb.Append(HtmlHead($"Action #{a.Number}"));
        AppendAction(sb, a);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The result ends right after the opening body tag, so each caller must append
    /// "&lt;/body&gt;&lt;/html&gt;" after its content. Only the title is encoded.
    /// </summary>
    private static string HtmlHead(string title) => "<!doctype html><html><head><meta charset='utf-8'><title>"
        + H(title) + @"</title><style>
body{font-family:'Segoe UI',Arial,sans-serif;margin:32px;color:#1a1a1a}
h1{margin:0 0 2px;font-size:26px} .meta{color:#667;margin-bottom:22px;font-size:13px}
.a{border:1px solid #d9e0e8;border-radius:10px;padding:16px 18px;margin:0 0 16px;page-break-inside:avoid}
.a h2{margin:0 0 10px;font-size:16px}
.row{font-size:13px;color:#333;margin:3px 0} .k{display:inline-block;min-width:84px;color:#6a727b}
.note{margin-top:10px;white-space:pre-wrap;font-size:13px;background:#f7f9fb;border-radius:6px;padding:8px 10px}
img{max-width:100%;border:1px solid #ccd3da;border-radius:6px;margin-top:12px}
@media print{body{margin:12px}.a{border-color:#bbb}}
</style></head><body>";

    private static void AppendAction(StringBuilder sb, ActionItem a)
    {
        sb.Append("<div class='a'>");
        sb.Append($"<h2>#{a.Number} - {H(a.Title)}</h2>");
        // Unlike the email text, the owner row is always written, even when the owner is empty.
        sb.Append(Row("Owner", H(a.Owner) + (string.IsNullOrWhiteSpace(a.Company) ? "" : " - " + H(a.Company))));
        if (!string.IsNullOrWhiteSpace(a.OwnerEmail))
            sb.Append(Row("Email", H(a.OwnerEmail)));
        sb.Append(Row("Due", a.DueDate?.ToString("yyyy-MM-dd") ?? "-"));
        sb.Append(Row("Priority", a.Priority.ToString()));
        sb.Append(Row("Status", Pretty(a.Status)));
        sb.Append(Row("Category", H(a.Category)));
        // The source row is built like this: with a title and an app it reads "Title (App)", with
        // no title it shows the app alone, and with neither the row is left out.
        var src = H(a.SourceTitle);
        if (string.IsNullOrWhiteSpace(src)) src = H(a.SourceApp);
        else if (!string.IsNullOrWhiteSpace(a.SourceApp)) src = src + " (" + H(a.SourceApp) + ")";
        if (!string.IsNullOrWhiteSpace(src))
            sb.Append(Row("Source", src));
        sb.Append(Row("Captured", a.CreatedAt.ToString("yyyy-MM-dd HH:mm")));
        if (!string.IsNullOrWhiteSpace(a.Note))
            sb.Append($"<div class='note'>{H(a.Note)}</div>");
        if (a.FollowUps is { Count: > 0 })
        {
            // A Row with an empty value works as a label. The entries below are indented 84px to
            // line up with the .k label's min-width.
            sb.Append(Row("Follow-ups", ""));
            foreach (var f in a.FollowUps)
                sb.Append($"<div class='row' style='margin-left:84px'>{f.At:yyyy-MM-dd HH:mm} - {H(f.Body)}</div>");
        }
        // ImagePath may return null, so the path is checked before reading. The bytes are embedded
        // as a data URI labelled image/png, which keeps the HTML self-contained. A read failure
        // drops only the image.
        var img = Store.ImagePath(a);
        if (img is not null && File.Exists(img))
        {
            try
            {
                var b64 = Convert.ToBase64String(File.ReadAllBytes(img));
                sb.Append($"<div><img src='data:image/png;base64,{b64}'/></div>");
            }
            catch { /* skip unreadable image */ }
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// Neither argument is encoded here, so callers pass text that is already encoded or fixed.
    /// </summary>
    private static string Row(string k, string v) => $"<div class='row'><span class='k'>{k}</span>{v}</div>";

    /// <summary>
    /// A field is quoted only if it holds a comma, a quote, CR or LF, and inner quotes are doubled.
    /// For example, a,"b" becomes "a,""b""". Null becomes an empty field.
    /// </summary>
    private static string C(string? s)
    {
        s ??= "";
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// The timestamp resolves to the second and uses local time.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd_HHmmss");
}
