using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ActionClipper;

/// <summary>Action Clipper: capture a text action from anywhere, keep a register, follow up safely.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The name is system-wide, so a second launch fails to take ownership and exits at once;
        // the using keeps the mutex alive for the whole message loop.
        using var mutex = new Mutex(true, "ActionClipper.SingleInstance.v1", out var owned);
        if (!owned) return; // already running in the tray

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor scaling has to be set before any window is created.
#if NETCOREAPP // .NET Framework and Mono have no SetHighDpiMode
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.Run(new TrayContext());
    }
}

public sealed class RegisterForm : Form
{
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new();
    private readonly ComboBox _filter = new();
    /// <summary>
    /// -1 means no column sort, so the default order of open first, then due date, then newest is
    /// used.
    /// </summary>
    private int _sortCol = -1;
    private bool _sortAsc = true;

    public Action? NewCaptureRequested;
    public Action? Changed;

    public RegisterForm()
    {
        Text = "Action Clipper — Action Register";
        ClientSize = new Size(1060, 660);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(860, 500);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Ui.AppBg;
        if (TrayContext.AppIcon != null) Icon = TrayContext.AppIcon;

        // ---- header (stacked, so the wider buttons do not fight each other) --
        var primary = Ui.PrimaryButton("New Capture", 34);
        primary.Margin = new Padding(0, 0, 12, 0);
        primary.Click += (_, _) => NewCaptureRequested?.Invoke();

        var heading = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Ui.AppBg, Padding = new Padding(14, 12, 14, 6) };
        heading.Controls.Add(primary);
        heading.Controls.Add(Btn("Edit", EditSelected));
        heading.Controls.Add(Btn("Mark Done", () => SetStatus(ActionStatus.Done)));
        heading.Controls.Add(Btn("Reopen", () => SetStatus(ActionStatus.Open)));
        heading.Controls.Add(Btn("Delete", DeleteSelected));
        heading.Controls.Add(Gap());
        heading.Controls.Add(ShareButton());
        heading.Controls.Add(Gap());
        heading.Controls.Add(Btn("Lists", OpenSettings));

        // ---- search / filter row (labels and fields on one line, aligned) ---
        var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Padding = new Padding(14, 2, 14, 10) };
        filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, ForeColor = Ui.LabelInk, Margin = new Padding(0, 8, 8, 0) });
        _search.BorderStyle = BorderStyle.None;
        _search.Font = new Font("Segoe UI", 10f);
        _search.BackColor = Ui.FieldFill;
        _search.ForeColor = Ui.Ink;
#if NETCOREAPP // nor TextBox.PlaceholderText
        _search.PlaceholderText = "title, owner, company, note…";
#endif
        // Every keystroke rebuilds the whole grid from the store.
        _search.TextChanged += (_, _) => ReloadData();
        filterRow.Controls.Add(new RoundedField(_search) { Width = 320, Height = 32, Margin = new Padding(0) });
        filterRow.Controls.Add(new Label { Text = "Show", AutoSize = true, ForeColor = Ui.LabelInk, Margin = new Padding(20, 8, 8, 0) });
        _filter.DropDownStyle = ComboBoxStyle.DropDownList;
        _filter.FlatStyle = FlatStyle.Flat;
        _filter.Font = new Font("Segoe UI", 10f);
        _filter.BackColor = Ui.FieldFill;
        _filter.ForeColor = Ui.Ink;
        _filter.Items.AddRange(new object[] { "All", "Open", "In progress", "Done", "Overdue" });
        _filter.SelectedIndex = 0;
        _filter.SelectedIndexChanged += (_, _) => ReloadData();
        filterRow.Controls.Add(new RoundedField(_filter) { Width = 150, Height = 32, Margin = new Padding(0) });

        // ---- grid (inside a soft card) -------------------------------------
        StyleGrid();
        AddCol("#", 36);
        AddCol("Title", 260);
        AddCol("Owner", 120);
        AddCol("Company", 110);
        AddCol("Category", 130);
        AddCol("Due", 70);
        AddCol("Status", 90);
        AddCol("Priority", 70);
        AddCol("Created", 80);

        var gridCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        gridCard.Controls.Add(_grid);

        var gridHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.AppBg, Padding = new Padding(14, 0, 14, 14) };
        gridHost.Controls.Add(gridCard);
        Controls.Add(gridHost);
        Controls.Add(Ui.Footer(this));
        Controls.Add(filterRow);
        // Docked controls lay out in reverse order of adding, so the header is added last to sit
        // at the very top, the filter row below it, and the grid fills what is left.
        Controls.Add(heading);

        ReloadData();
    }

    private static Panel Gap() => new() { Width = 16, Height = 1, Margin = new Padding(0), BackColor = Ui.AppBg };

    private RoundedButton Btn(string text, Action onClick)
    {
        var b = Ui.ToolButton(text, 34);
        b.Click += (_, _) => onClick();
        return b;
    }

    private RoundedButton ShareButton()
    {
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        menu.Items.Add("Email to owners…", null, (_, _) => EmailSelected());
        menu.Items.Add("Export to CSV", null, (_, _) => ExportCsv());
        menu.Items.Add("PDF recap", null, (_, _) => ExportPdf());
        menu.Items.Add("Copy as email text", null, (_, _) => CopyEmail());
        var b = Ui.ToolButton("Share / Export  ▾", 34);
        b.Click += (_, _) => menu.Show(b, new Point(0, b.Height));
        // The menu is not a child control, so it is disposed explicitly when the form goes.
        Disposed += (_, _) => menu.Dispose();
        return b;
    }

    private void StyleGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Ui.CardBg;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(234, 238, 243);
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 242, 247);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Ink;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 242, 247);
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 38;
        _grid.RowTemplate.Height = 30;
        _grid.DefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
        _grid.DefaultCellStyle.ForeColor = Ui.Ink;
        _grid.DefaultCellStyle.SelectionBackColor = Ui.AccentSoft;
        _grid.DefaultCellStyle.SelectionForeColor = Ui.AccentDeep;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
        // Row index -1 is the header row; only double clicks on data rows open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditSelected(); };
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex < 0) return;
            // Clicking the same header again flips the direction; a new column always starts
            // ascending.
            if (_sortCol == e.ColumnIndex) _sortAsc = !_sortAsc;
            else { _sortCol = e.ColumnIndex; _sortAsc = true; }
            ReloadData();
        };
    }

    private void AddCol(string header, int fillWeight)
    {
        // Programmatic sort mode stops the grid sorting by itself, because ReloadData rebuilds the
        // rows in its own order.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = fillWeight, SortMode = DataGridViewColumnSortMode.Programmatic });
    }

    public void ReloadData()
    {
        var q = _search.Text.Trim().ToLowerInvariant();
        var filter = _filter.SelectedItem?.ToString() ?? "All";

        IEnumerable<ActionItem> view = Store.Items;
        view = filter switch
        {
            "Open" => view.Where(i => i.Status == ActionStatus.Open),
            "In progress" => view.Where(i => i.Status == ActionStatus.InProgress),
            "Done" => view.Where(i => i.Status == ActionStatus.Done),
            "Overdue" => view.Where(i => i.IsOverdue),
            _ => view,
        };
        if (q.Length > 0)
            view = view.Where(i => (i.Title ?? "").ToLowerInvariant().Contains(q)
                                   || (i.Owner ?? "").ToLowerInvariant().Contains(q)
                                   || (i.Company ?? "").ToLowerInvariant().Contains(q)
                                   || (i.Category ?? "").ToLowerInvariant().Contains(q)
                                   || (i.Note ?? "").ToLowerInvariant().Contains(q));

        List<ActionItem> rows;
        if (_sortCol < 0)
            rows = view.OrderBy(i => i.Status == ActionStatus.Done).ThenBy(i => i.DueDate ?? DateTime.MaxValue).ThenByDescending(i => i.CreatedAt).ToList();
        else
        {
            // The key indexes must match the order of the AddCol calls in the constructor.
            Func<ActionItem, object?> key = _sortCol switch
            {
                0 => a => a.Number,
                1 => a => a.Title,
                2 => a => a.Owner,
                3 => a => a.Company,
                4 => a => a.Category,
                5 => a => a.DueDate ?? DateTime.MaxValue,
                6 => a => a.Status,
                7 => a => a.Priority,
                8 => a => a.CreatedAt,
                _ => a => a.Number,
            };
            rows = _sortAsc ? view.OrderBy(key).ToList() : view.OrderByDescending(key).ToList();
        }

        _grid.Rows.Clear();
        foreach (var it in rows)
        {
            int ri = _grid.Rows.Add(it.Number, it.Title, it.Owner, it.Company, it.Category,
                it.DueDate?.ToString("MM/dd") ?? "", Export.Pretty(it.Status), it.Priority.ToString(), it.CreatedAt.ToString("MM/dd"));
            var row = _grid.Rows[ri];
            // The item on each row's Tag is how every selection action finds what it works on.
            row.Tag = it;
            if (it.Status == ActionStatus.Done)
            {
                row.DefaultCellStyle.ForeColor = Color.Gray;
                row.DefaultCellStyle.SelectionForeColor = Color.Gray;
            }
            else if (it.IsOverdue)
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(184, 42, 42);
                row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(184, 42, 42);
            }
        }

        // sort glyphs
        for (int c = 0; c < _grid.Columns.Count; c++) _grid.Columns[c].HeaderCell.SortGlyphDirection = SortOrder.None;
        // The range check keeps a stored column index from failing if there are fewer columns.
        if (_sortCol >= 0 && _sortCol < _grid.Columns.Count) _grid.Columns[_sortCol].HeaderCell.SortGlyphDirection = _sortAsc ? SortOrder.Ascending : SortOrder.Descending;

        Text = $"Action Clipper — Action Register   ({rows.Count} shown · {Store.Items.Count} total)";
    }

    private List<ActionItem> SelectedOrAll()
    {
        var sel = SelectedRows();
        // With nothing selected, this takes every row currently shown, so search and filter narrow
        // what is exported or emailed.
        return sel.Count > 0 ? sel : _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as ActionItem).Where(a => a != null).Cast<ActionItem>().ToList();
    }

    private List<ActionItem> SelectedRows()
        => _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as ActionItem).Where(a => a != null).Cast<ActionItem>().ToList();

    private ActionItem? Current()
    {
        if (_grid.SelectedRows.Count > 0) return _grid.SelectedRows[0].Tag as ActionItem;
        return _grid.CurrentRow?.Tag as ActionItem;
    }

    private void EditSelected()
    {
        var it = Current();
        if (it == null) return;
        using var f = new ActionForm(it, editMode: true);
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            // A new image is saved only when annotations were added; the bitmap is disposed on
            // both outcomes.
            if (f.AnnotationsAdded && f.FinalImage != null) it.ImageFile = Store.SaveImage(f.FinalImage, it);
            f.FinalImage?.Dispose();
            Store.Save();
            // The list is saved first, then the per-item card is rewritten from the updated item.
            Store.WriteCard(it);
            ReloadData();
            Changed?.Invoke();
            if (f.EmailAfter) { var info = MailUx.Email(new[] { it }); if (info != null) Info(info); }
        }
        else f.FinalImage?.Dispose();
    }

    private void SetStatus(ActionStatus status)
    {
        var sel = SelectedRows();
        if (sel.Count == 0)
        {
            var c = Current();
            // The current row is the fallback when no full row is selected.
            if (c != null) sel.Add(c);
        }
        if (sel.Count == 0) return;
        foreach (var it in sel) { it.Status = status; it.UpdatedAt = DateTime.Now; }
        Store.Save();
        foreach (var it in sel) Store.WriteCard(it);
        ReloadData();
        Changed?.Invoke();
    }

    private void DeleteSelected()
    {
        var sel = SelectedRows();
        if (sel.Count == 0)
        {
            var c = Current();
            if (c != null) sel.Add(c);
        }
        if (sel.Count == 0) return;
        if (MessageBox.Show($"Delete {sel.Count} action(s)? This also removes the captured image.", "Action Clipper", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        foreach (var it in sel)
        {
            // Capture files go before each item leaves the list, while the item can still name its
            // files.
            Store.DeleteCaptureFiles(it);
            Store.Items.Remove(it);
        }
        Store.Save();
        ReloadData();
        Changed?.Invoke();
    }

    private void ExportCsv()
    {
        var rows = SelectedOrAll();
        if (rows.Count == 0) { Info("No actions to export."); return; }
        var path = Export.WriteCsv(rows);
        // Opening Explorer is only a convenience; failure does not stop the confirmation.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        Info($"Exported {rows.Count} action(s) to CSV.");
    }

    private void ExportPdf()
    {
        var rows = SelectedOrAll();
        if (rows.Count == 0) { Info("No actions to export."); return; }
        var html = Export.WriteHtmlRecap(rows);
        // Shell execute opens the HTML file in the default browser.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(html) { UseShellExecute = true }); }
        catch (Exception ex) { Info("The recap could not be opened (" + ex.Message + "). It is saved at " + html); return; }
        Info("Recap opened in your browser. Use Print (Ctrl+P) → Save as PDF to keep a PDF copy.");
    }

    private void CopyEmail()
    {
        var rows = SelectedOrAll();
        if (rows.Count == 0) { Info("No actions selected."); return; }
        var text = Export.EmailText(rows);
        if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        Info($"Copied {rows.Count} action(s) to the clipboard as email text.");
    }

    private void EmailSelected()
    {
        var rows = SelectedOrAll();
        if (rows.Count == 0) { Info("No actions selected."); return; }
        var info = MailUx.Email(rows);
        if (info != null) Info(info);
    }

    private void OpenSettings()
    {
        using var f = new SettingsForm();
        f.ShowDialog(this);
    }

    private static void Info(string msg) => MessageBox.Show(msg, "Action Clipper", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
