/*
 * Pops up a borderless, always-on-top notice at the bottom right of the primary screen. It closes
 * after nine seconds through a WinForms timer, or when its text is clicked, and then disposes its
 * timer and itself.
 */
namespace ActionClipper;

/// <summary>A small notice at the bottom right of the screen that closes itself (or on a click).</summary>
internal sealed class ReminderToast : Form
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 9000 };

    private ReminderToast(string text)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Ui.AccentDeep;
        Padding = new Padding(2);
        Font = new Font("Segoe UI", 10f);
        var label = new Label
        {
            Text = text, Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Ui.Accent,
            Padding = new Padding(16, 12, 16, 12), Cursor = Cursors.Hand,
        };
        label.Click += (_, _) => Close();
        Controls.Add(label);
        ClientSize = new Size(380, 130);
        var area = Screen.PrimaryScreen.WorkingArea;
        // Sits 16 pixels in from the right and bottom edges of WorkingArea, which excludes the
        // taskbar.
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    /// <summary>
    /// Shown modeless and not kept anywhere; OnFormClosed frees it.
    /// </summary>
    public static void Show(string text) => new ReminderToast(text).Show();

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Dispose();
        base.OnFormClosed(e);
        Dispose();
    }
}
