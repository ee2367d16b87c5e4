/*
 * Edits the shared Lists settings: three suggestion lists as one-entry-a-line text,
 * owner-to-e-mail contacts in a grid, the mail provider, the user's address and the browser. The
 * constructor copies the current values into the controls. Nothing reaches Lists until Save, which
 * runs SaveLists to rebuild every setting and persist it with Lists.Save, and then closes with OK.
 * Cancel leaves Lists untouched.
 */
namespace ActionClipper;

/// <summary>The "Lists" window: suggestion lists, owners' e-mail contacts, and how e-mail and links are opened.</summary>
internal sealed class SettingsForm : Form
{
    // Shown name -> the value kept in Lists.EmailProvider, which MailUx tests.
    private static readonly (string Name, string Value)[] Providers =
        { ("Desktop mail (default)", "default"), ("Gmail", "gmail"), ("Outlook on the web", "outlook") };

    /// <summary>
    /// These initialisers read Lists when the form is built, so the form shows the values of that
    /// moment.
    /// </summary>
    private readonly TextBox _owners = LinesBox(Lists.Owners);
    private readonly TextBox _companies = LinesBox(Lists.Companies);
    private readonly TextBox _categories = LinesBox(Lists.Categories);
    private readonly DataGridView _contacts = new() { Width = 560, Height = 150, BackgroundColor = Ui.CardBg, BorderStyle = BorderStyle.None, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly ComboBox _provider = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _address = new() { Text = Lists.EmailAddress };
    private readonly ComboBox _browser = new() { DropDownStyle = ComboBoxStyle.DropDown };

    public SettingsForm()
    {
        Text = "Action Clipper — Lists";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Ui.AppBg;
        if (TrayContext.AppIcon != null) Icon = TrayContext.AppIcon;

        _contacts.Columns.Add("Owner", "Owner");
        _contacts.Columns.Add("Email", "E-mail");
        // Each contact becomes an owner/e-mail row; the grid's own empty row lets the user add
        // more.
        foreach (var c in Lists.Contacts) _contacts.Rows.Add(c.Key, c.Value);
        _provider.Items.AddRange(Providers.Select(p => (object)p.Name).ToArray());
        // FindIndex gives -1 for an unknown stored provider, and Math.Max turns that into the
        // first entry, desktop mail.
        _provider.SelectedIndex = Math.Max(0, Array.FindIndex(Providers, p => p.Value == Lists.EmailProvider));
        // Only "default" is suggested; any typed program name is accepted.
        _browser.Items.Add("default");
        _browser.Text = Lists.Browser;

        var col = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Ui.AppBg, Padding = new Padding(16, 14, 16, 0) };
        var lists = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Margin = new Padding(0) };
        lists.Controls.Add(Ui.Labelled("Owners (one a line)", _owners, 176));
        lists.Controls.Add(Ui.Labelled("Companies", _companies, 176));
        lists.Controls.Add(Ui.Labelled("Categories", _categories, 176));
        col.Controls.Add(lists);
        col.Controls.Add(new Label { Text = "Contacts (owner → e-mail)", AutoSize = true, ForeColor = Ui.LabelInk, Margin = new Padding(2, 4, 0, 3) });
        col.Controls.Add(_contacts);
        var mail = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Margin = new Padding(0, 10, 0, 0) };
        mail.Controls.Add(Ui.Labelled("Send e-mail with", _provider, 176));
        mail.Controls.Add(Ui.Labelled("Your e-mail address", _address, 176));
        mail.Controls.Add(Ui.Labelled("Browser (default, or a program)", _browser, 176));
        col.Controls.Add(mail);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Ui.AppBg, Padding = new Padding(16, 8, 16, 4) };
        var save = Ui.PrimaryButton("Save", 36);
        save.Click += (_, _) => { SaveLists(); DialogResult = DialogResult.OK; };
        var cancel = Ui.ToolButton("Cancel", 36);
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange(new Control[] { save, cancel });
        CancelButton = cancel;

        Controls.Add(col);
        Controls.Add(buttons);
        Controls.Add(Ui.Footer(this));
    }

    private static TextBox LinesBox(List<string> items) => new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, items) };

    private void SaveLists()
    {
        Replace(Lists.Owners, _owners);
        Replace(Lists.Companies, _companies);
        Replace(Lists.Categories, _categories);
        // Contacts are rebuilt from the grid, so a deleted row disappears. Rows missing either
        // cell, including the grid's empty new-entry row, are skipped.
        Lists.Contacts.Clear();
        foreach (DataGridViewRow r in _contacts.Rows)
        {
            var owner = (r.Cells[0].Value as string ?? "").Trim();
            var email = (r.Cells[1].Value as string ?? "").Trim();
            // If an owner appears twice, the indexer keeps the later row's address.
            if (owner.Length > 0 && email.Length > 0) Lists.Contacts[owner] = email;
        }
        // Math.Max guards against -1 when nothing is selected.
        Lists.EmailProvider = Providers[Math.Max(0, _provider.SelectedIndex)].Value;
        Lists.EmailAddress = _address.Text.Trim();
        // An empty browser box is stored as "default".
        Lists.Browser = _browser.Text.Trim().Length == 0 ? "default" : _browser.Text.Trim();
        // Saving comes last, so the file receives the complete new set.
        Lists.Save();
    }

    // One entry a line; blank lines and repeats (in any case) are dropped.
    private static void Replace(List<string> list, TextBox box)
    {
        // The list is cleared in place rather than replaced, so holders of the same List see the
        // new entries. For example, lines "Bob", "bob", "", "Ann" give Bob and Ann, because the
        // first spelling wins.
        list.Clear();
        foreach (var line in box.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            if (!list.Any(n => string.Equals(n, line, StringComparison.OrdinalIgnoreCase))) list.Add(line);
    }
}
