using System.Net;
using System.Text;

namespace ActionClipper;

/// <summary>Puts a screenshot, or an action's text and screenshot together, on the clipboard.</summary>
internal static class RichClip
{
    /// <summary>Just the image, to paste into a web mail draft. False when the clipboard or the file failed.</summary>
    public static bool SetImageOnly(string imagePath)
    {
        try
        {
            using var img = Store.LoadImage(imagePath);
            Clipboard.SetImage(img);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Text, HTML (the text with the image inline) and the image in one clipboard item, so each
    /// mail program pastes the richest form it takes. False when the clipboard or the file failed.
    /// </summary>
    public static bool SetActionContent(string body, string imagePath)
    {
        try
        {
            using var img = Store.LoadImage(imagePath);
            var html = "<pre style=\"font-family:Segoe UI,Arial,sans-serif\">" + WebUtility.HtmlEncode(body) + "</pre>"
                       + "<img src=\"data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(imagePath)) + "\"/>";
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, body);
            data.SetData(DataFormats.Html, ClipboardHtml(html));
            data.SetData(DataFormats.Bitmap, img);
            Clipboard.SetDataObject(data, true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The CF_HTML clipboard format: a header of byte offsets (UTF-8) to the document and to the
    /// fragment, then the document. The offsets are written with a fixed width, so the header
    /// length is known before they are filled in.
    /// </summary>
    private static string ClipboardHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        var pre = "<html><body><!--StartFragment-->";
        var post = "<!--EndFragment--></body></html>";
        int start = Encoding.UTF8.GetByteCount(string.Format(header, 0, 0, 0, 0));
        int fragStart = start + Encoding.UTF8.GetByteCount(pre);
        int fragEnd = fragStart + Encoding.UTF8.GetByteCount(fragment);
        int end = fragEnd + Encoding.UTF8.GetByteCount(post);
        return string.Format(header, start, end, fragStart, fragEnd) + pre + fragment + post;
    }
}
