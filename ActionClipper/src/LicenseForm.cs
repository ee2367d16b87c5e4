/*
 * Shows the licence state and lets the user activate a key, open the purchase page in the
 * configured browser, or remove the key. Each action that can change the licence ends with
 * ShowState. ShowState re-reads Licensing.Evaluate, so the headline and the visibility of Remove
 * key follow the actual result rather than the button pressed.
 */
namespace ActionClipper;

/// <summary>The licence window: the current state, activating a key, buying one, and removing the key.</summary>
internal sealed class LicenseForm : Form
{
    private readonly Label _state = new() { AutoSize = true, ForeColor = Ui.Ink, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };
    private readonly TextBox _key = new();
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Ui.LabelInk, Margin = new Padding(0, 10, 0, 0) };
    private readonly RoundedButton _activate = Ui.PrimaryButton("Activate", 36);
    private readonly RoundedButton _remove = Ui.ToolButton("Remove key", 36);

    public LicenseForm()
    {
        Text = "Action Clipper — Licence";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Ui.AppBg;
        if (TrayContext.AppIcon != null) Icon = TrayContext.AppIcon;

        _activate.Click += async (_, _) =>
        {
            // Activate is disabled during the await so a second click cannot start another
            // activation, and is re-enabled once the reply arrives.
            _activate.Enabled = false;
            // The success flag is discarded; the message is shown and the state line is refreshed
            // from Evaluate instead.
            var (_, message) = await Licensing.ActivateAsync(_key.Text);
            _message.Text = message;
            _activate.Enabled = true;
            ShowState();
        };
        _remove.Click += async (_, _) =>
        {
            await Licensing.DeactivateAsync();
            _message.Text = "The key was removed from this computer.";
            ShowState();
        };
        var buy = Ui.ToolButton("Buy a licence", 36);
        // Uses Lists.Browser, the same browser setting that web mail uses.
        buy.Click += (_, _) => BrowserLauncher.Open(Licensing.BuyUrl, Lists.Browser);

        var col = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Ui.AppBg, Padding = new Padding(20, 18, 20, 10) };
        col.Controls.Add(_state);
        col.Controls.Add(Ui.Labelled("Licence key", _key, 440));
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Margin = new Padding(0, 6, 0, 0) };
        var close = Ui.ToolButton("Close", 36);
        // Close returns OK, and as CancelButton it also answers Esc.
        close.DialogResult = DialogResult.OK;
        CancelButton = close;
        buttons.Controls.AddRange(new Control[] { _activate, buy, _remove, close });
        col.Controls.Add(buttons);
        col.Controls.Add(_message);
        Controls.Add(col);
        Controls.Add(Ui.Footer(this));
        // Enter in the key box triggers Activate.
        AcceptButton = _activate;
        ShowState();
    }

    private void ShowState()
    {
        var s = Licensing.Evaluate();
        // Any state other than Licensed or Trial reads as an ended trial.
        _state.Text = s.State switch
        {
            LicenseState.Licensed => "Licensed — thank you!",
            LicenseState.Trial => $"Trial: {s.TrialDaysLeft} day(s) left",
            _ => "Your trial has ended — activate a key to keep capturing.",
        };
        // Remove key is visible only while a key is active.
        _remove.Visible = s.State == LicenseState.Licensed;
    }
}
