/*
 * Loads logo images embedded as manifest resources on first use, keeps them in static fields, and
 * builds a clickable footer picture and a fixed About dialog from them. Clicking FooterMark's
 * picture calls ShowAbout, which opens AboutForm modally. A missing or unreadable resource gives a
 * null image instead of an exception, and both layouts fall back to fixed sizes.
 */
using System.Diagnostics;
using System.Reflection;

namespace ActionClipper;

/// <summary>
/// Velbezo brand presentation in the exe: embedded logo assets,
/// an About window, and a click-to-open footer mark. Assets are optional at runtime — if a
/// file wasn't included at build, the features degrade gracefully (no image, no crash).
/// </summary>
internal static class Brand
{
    private static Image? _logo;
    private static Image? _mark;
    /// <summary>
    /// Only a non-null result is cached, so while Load keeps failing every read of the property
    /// repeats the resource search.
    /// </summary>
    public static Image? Logo => _logo ?? (_logo = Load("velbezo-logo-color-full.png"));
    public static Image? Mark => _mark ?? (_mark = Load("velbezo-mark-color-256.png"));

    private static Image? Load(string fileEndsWith)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The match is by suffix because resource names carry a namespace and folder prefix.
            // If several names share the suffix, the first one wins.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n =>
                n.EndsWith(fileEndsWith, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using var s = asm.GetManifestResourceStream(name)!;
            using var img = Image.FromStream(s);
            return new Bitmap(img); // own a copy so the stream can close
        }
        catch { return null; }
    }

    public static void ShowAbout(IWin32Window? owner)
    {
        using var f = new AboutForm();
        // With an owner, the form's CenterParent placement applies; without one, the dialog is
        // centered on the screen instead.
        if (owner != null) f.ShowDialog(owner);
        else { f.StartPosition = FormStartPosition.CenterScreen; f.ShowDialog(); }
    }

    /// <summary>Small logo mark for the bottom of every window — clicking opens About.</summary>
    public static Control FooterMark(IWin32Window? owner, int height = 27)
    {
        var img = Logo;
        // The width follows the logo's aspect ratio at the given height. For example, a 600×200
        // image at height 27 gives 81. With no image, a 120-wide box is used.
        int w = img != null ? (int)Math.Round(height * (img.Width / (double)img.Height)) : 120;
        var pb = new PictureBox
        {
            Image = img,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(w, height),
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent,
            Margin = new Padding(2, 0, 0, 0),
        };
        var tip = new ToolTip();
        tip.SetToolTip(pb, "About Action Clipper — a Velbezo utility");
        // The ToolTip is not disposed with the PictureBox on its own, so it is tied to the box's
        // Disposed event.
        pb.Disposed += (_, _) => tip.Dispose();
        pb.Click += (_, _) => ShowAbout(owner);
        return pb;
    }
}

/// <summary>Velbezo-branded About window (logo + version + link + copyright).</summary>
internal sealed class AboutForm : Form
{
    public AboutForm()
    {
        Text = "About Action Clipper";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Ui.AppBg;
        Font = new Font("Segoe UI", 9.75f);
        if (TrayContext.AppIcon != null) Icon = TrayContext.AppIcon;

        var card = new CardPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(30, 24, 30, 22) };
        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, BackColor = Ui.CardBg,
        };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Each call appends an auto-sized row and bumps RowCount, so controls stack top to bottom
        // in call order, with topGap as the space above.
        void Add(Control c, int topGap = 0) { c.Margin = new Padding(0, topGap, 0, 0); c.Anchor = AnchorStyles.None; col.RowStyles.Add(new RowStyle(SizeType.AutoSize)); col.Controls.Add(c, 0, col.RowCount++); }

        var logo = Brand.Logo;
        // The height keeps the logo's aspect at a fixed width of 300. For example, a 600×200 image
        // gives 100. With no logo, the height is 66.
        int logoW = 300; int logoH = logo != null ? (int)Math.Round(logoW * (logo.Height / (double)logo.Width)) : 66;
        var pb = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(logoW, logoH), BackColor = Color.Transparent };
        Add(pb);

        Add(new Label { Text = "Action Clipper", AutoSize = true, ForeColor = Ui.Accent, Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold) }, 16);
        // Any text after a plus sign is dropped, so 1.2.0+abc becomes 1.2.0.
        string ver = Application.ProductVersion.Split('+')[0];
        Add(new Label { Text = "Version " + ver, AutoSize = true, ForeColor = Ui.LabelInk }, 2);
        Add(new Label { Text = "Capture anything on screen and turn it into an assigned, trackable construction action.", AutoSize = true, MaximumSize = new Size(400, 0), ForeColor = Ui.LabelInk, TextAlign = ContentAlignment.MiddleCenter }, 18);
        var link = new LinkLabel { Text = "www.velbezodisplays.com", AutoSize = true, LinkColor = Ui.Accent, ActiveLinkColor = Ui.AccentDeep };
        // Shell execute hands the URL to the system's default handler, and any launch failure is
        // ignored.
        link.LinkClicked += (_, __) => { try { Process.Start(new ProcessStartInfo("https://www.velbezodisplays.com") { UseShellExecute = true }); } catch { } };
        Add(link, 16);
        Add(new Label { Text = "© 2026 Velbezo Displays", AutoSize = true, ForeColor = Ui.HeaderInk, Font = new Font("Segoe UI", 8.5f) }, 4);

        var close = Ui.PrimaryButton("Close", 42);
        close.DialogResult = DialogResult.OK;
        Add(close, 18);
        // The same button is both Accept and Cancel, so Enter and Escape both close the dialog
        // with OK.
        AcceptButton = close; CancelButton = close;

        card.Controls.Add(col);
        Controls.Add(card);
    }
}
