using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ActionClipper;

/// <summary>
/// The app's life in the tray: loads the register and lists, keeps the tray icon and its menu,
/// opens the register, and runs new captures behind the licence check.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    /// <summary>The brand mark as an icon, for the tray and the windows' title bars; null when it can't be made.</summary>
    public static Icon? AppIcon { get; private set; }

    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _licenceItem;
    private RegisterForm? _register;
    private bool _capturing;

    public TrayContext()
    {
        AppIcon = MakeIcon();
        Store.Load();
        Lists.Load();

        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        menu.Items.Add("New Capture", null, (_, _) => NewCapture());
        menu.Items.Add("Action Register", null, (_, _) => ShowRegister());
        menu.Items.Add("Lists…", null, (_, _) => { using var f = new SettingsForm(); f.ShowDialog(); });
        _licenceItem = new ToolStripMenuItem("Licence…", null, (_, _) => ShowLicence());
        menu.Items.Add(_licenceItem);
        menu.Items.Add("About Action Clipper", null, (_, _) => Brand.ShowAbout(null));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());

        _tray = new NotifyIcon { Icon = AppIcon ?? SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowRegister(); };

        UpdateTray();
        Revalidate();
        ShowRegister();
    }

    // The stored key is checked online once per start; the tray follows whatever it changed.
    private async void Revalidate()
    {
        await Licensing.RevalidateInBackgroundAsync();
        UpdateTray();
    }

    private void ShowRegister()
    {
        if (_register == null || _register.IsDisposed)
        {
            _register = new RegisterForm();
            _register.NewCaptureRequested = NewCapture;
            _register.Changed = UpdateTray;
        }
        _register.Show();
        if (_register.WindowState == FormWindowState.Minimized) _register.WindowState = FormWindowState.Normal;
        _register.Activate();
    }

    private void ShowLicence()
    {
        using var f = new LicenseForm();
        f.ShowDialog();
        UpdateTray();
    }

    /// <summary>Tray text: the open and overdue counts, and the trial's days left (the text is limited to 63 characters).</summary>
    private void UpdateTray()
    {
        var lic = Licensing.Evaluate();
        var trial = lic.State switch
        {
            LicenseState.Trial => $"trial: {lic.TrialDaysLeft} days left",
            LicenseState.Expired => "trial ended",
            _ => "",
        };
        _licenceItem.Text = trial.Length == 0 ? "Licence…" : $"Licence…  ({trial})";
        var text = $"Action Clipper · {Store.Items.Count(i => i.Status != ActionStatus.Done)} open · {Store.Items.Count(i => i.IsOverdue)} overdue"
                   + (trial.Length == 0 ? "" : " · " + trial);
        _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    /// <summary>
    /// Hides the app's windows, grabs the screen and the window in front, then opens the action
    /// form; on Save the action is stored with its image and card. An ended trial opens the licence
    /// window instead.
    /// </summary>
    private async void NewCapture()
    {
        if (_capturing) return;
        if (Licensing.Evaluate().State == LicenseState.Expired)
        {
            MessageBox.Show("Your trial has ended. Activate a licence key to capture new actions.", "Action Clipper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowLicence();
            return;
        }
        _capturing = true;
        var hidden = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
        foreach (var f in hidden) f.Hide();
        try
        {
            await Task.Delay(250); // let the windows behind repaint before the grab
            using var shot = ScreenGrab.PrimaryScreen();
            var (title, app) = ForegroundWindow();
            var item = new ActionItem { Number = Store.NextNumber(), SourceTitle = title, SourceApp = app };
            using var form = new ActionForm(item, editMode: false, shot);
            if (form.ShowDialog() == DialogResult.OK)
            {
                item.ImageFile = Store.SaveImage(form.FinalImage ?? shot, item);
                Store.Items.Add(item);
                Store.Save();
                Store.WriteCard(item);
                Lists.EnsureOwner(item.Owner);
                Lists.EnsureCompany(item.Company);
                Lists.SetContact(item.Owner, item.OwnerEmail);
                _register?.ReloadData();
                UpdateTray();
                if (form.EmailAfter)
                {
                    var info = MailUx.Email(new[] { item });
                    if (info != null) MessageBox.Show(info, "Action Clipper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            form.FinalImage?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Capture failed: " + ex.Message, "Action Clipper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            foreach (var f in hidden.Where(f => !f.IsDisposed)) f.Show();
            _capturing = false;
        }
    }

    protected override void ExitThreadCore()
    {
        _tray.Visible = false;
        _tray.Dispose();
        base.ExitThreadCore();
    }

    private static Icon? MakeIcon()
    {
        try { return Brand.Mark is Bitmap mark ? Icon.FromHandle(new Bitmap(mark, 32, 32).GetHicon()) : null; }
        catch { return null; }
    }

    // ---- the window in front (user32; empty where there is none) ----

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    private static (string title, string app) ForegroundWindow()
    {
        try
        {
            var h = GetForegroundWindow();
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            GetWindowThreadProcessId(h, out var pid);
            return (sb.ToString(), pid == 0 ? "" : Process.GetProcessById((int)pid).ProcessName);
        }
        catch { return ("", ""); }
    }
}
