/*
 * Shows an action's fields beside its screenshot and lets the user draw red strokes onto the
 * image. The constructor copies the fresh capture, or loads the saved image in edit mode, into
 * FinalImage. It then fills the fields from the ActionItem and from Lists, and wires the picture's
 * mouse events to the pen. A mouse-down records a start point in image pixels, each left-button
 * move draws a segment from that point and advances it, and a mouse-up clears it. SaveAndClose
 * writes the fields back into the item only after the title check passes, then sets DialogResult
 * to OK.
 */
using System.Drawing.Drawing2D;

namespace ActionClipper;

/// <summary>
/// The action's details beside its screenshot. The pen draws straight onto a copy of the image;
/// that copy is <see cref="FinalImage"/>, and the caller saves and disposes it.
/// </summary>
internal sealed class ActionForm : Form
{
    /// <summary>
    /// The item is changed in place, and only by SaveAndClose, so closing with Cancel leaves it
    /// untouched.
    /// </summary>
    private readonly ActionItem _item;
    private readonly TextBox _title = new();
    /// <summary>
    /// Owner, company and category are free-text drop-downs: the list only suggests values, and any
    /// typed text is kept.
    /// </summary>
    private readonly ComboBox _owner = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _email = new();
    private readonly ComboBox _company = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Priority and status are pick-only, so SaveAndClose reads back one of the values loaded in
    /// the constructor.
    /// </summary>
    private readonly ComboBox _priority = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// ShowCheckBox lets the user untick the date; the tick state, not the shown value, decides
    /// whether a due date is saved.
    /// </summary>
    private readonly DateTimePicker _due = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true };
    private readonly TextBox _note = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
    private readonly ListBox _followUps = new() { BorderStyle = BorderStyle.None, Height = 90, Width = 340, HorizontalScrollbar = true };
    private readonly TextBox _newFollowUp = new();
    /// <summary>Follow-ups added in this window; they join the item only on Save.</summary>
    private readonly List<FollowUp> _added = new();
    private readonly PictureBox _picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.CardBg, Cursor = Cursors.Cross };
    /// <summary>
    /// Previous pen point in image pixels. It is null between strokes, or when the press landed
    /// outside the image.
    /// </summary>
    private Point? _last;

    /// <summary>
    /// Null when there is neither a passed image nor a saved file; the pen and ToImage then do
    /// nothing.
    /// </summary>
    public Bitmap? FinalImage { get; }
    /// <summary>
    /// Set by the first segment drawn; a click without moving leaves it false.
    /// </summary>
    public bool AnnotationsAdded { get; private set; }
    /// <summary>
    /// True only when the form closed through Save + e-mail.
    /// </summary>
    public bool EmailAfter { get; private set; }

    /// <param name="image">The fresh screenshot of a new capture; in edit mode the saved image is used.</param>
    public ActionForm(ActionItem item, bool editMode, Image? image = null)
    {
        _item = item;
        Text = editMode ? $"Action #{item.Number}" : $"New action #{item.Number}";
        ClientSize = new Size(1160, 740);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Ui.AppBg;
        if (TrayContext.AppIcon != null) Icon = TrayContext.AppIcon;

        // Only edit mode looks up the stored path, and a passed image still wins over it.
        var path = editMode ? Store.ImagePath(item) : null;
        // Drawing goes onto this new bitmap, not onto the image the caller passed in.
        if (image != null) FinalImage = new Bitmap(image);
        else if (path != null && File.Exists(path)) FinalImage = Store.LoadImage(path);
        _picture.Image = FinalImage;
        // Only the left button starts a stroke. The press is converted at once because the zoom
        // and the centring offsets depend on the current picture size.
        _picture.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _last = ToImage(e.Location); };
        _picture.MouseMove += (_, e) => Draw(e);
        // Releasing any button ends the stroke, so the next press does not join onto it.
        _picture.MouseUp += (_, _) => _last = null;

        // ---- fields ----
        _owner.Items.AddRange(Lists.Owners.Cast<object>().ToArray());
        _company.Items.AddRange(Lists.Companies.Cast<object>().ToArray());
        _category.Items.AddRange(Lists.Categories.Cast<object>().ToArray());
        // Priority offers the enum names themselves, which lets SaveAndClose turn the selection
        // back with Enum.Parse.
        _priority.Items.AddRange(Enum.GetNames(typeof(ActionPriority)));
        // SaveAndClose reads these back by position (0 Open, 1 In progress, 2 Done), so their
        // order matters.
        _status.Items.AddRange(new object[] { "Open", "In progress", "Done" });
        // The stored address fills the e-mail only while it is empty, so a typed one is kept.
        _owner.Leave += (_, _) => { if (_email.Text.Trim().Length == 0) _email.Text = Lists.EmailFor(_owner.Text); };

        _title.Text = item.Title;
        _owner.Text = item.Owner ?? "";
        _email.Text = item.OwnerEmail ?? "";
        _company.Text = item.Company ?? "";
        // A new action with no category takes the first listed one; editing keeps a blank category
        // blank.
        _category.Text = item.Category ?? (editMode ? "" : Lists.Categories.FirstOrDefault() ?? "");
        _priority.SelectedItem = item.Priority.ToString();
        _status.SelectedItem = Export.Pretty(item.Status);
        // A new action is due tomorrow, as in the touch app; an unticked date means no due date.
        var due = editMode ? item.DueDate : DateTime.Today.AddDays(1);
        // The picker always needs a value, so a missing due date shows today with the box
        // unticked.
        _due.Value = due ?? DateTime.Today;
        _due.Checked = due != null;
        _note.Text = item.Note ?? "";

        var fields = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 400, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Ui.AppBg, Padding = new Padding(14, 12, 6, 0) };
        fields.Controls.Add(Ui.Labelled("Title", _title, 360));
        fields.Controls.Add(Ui.Labelled("Owner", _owner, 360));
        fields.Controls.Add(Ui.Labelled("Owner e-mail", _email, 360));
        fields.Controls.Add(Ui.Labelled("Company", _company, 360));
        fields.Controls.Add(Ui.Labelled("Category", _category, 360));
        var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Margin = new Padding(0) };
        pair.Controls.Add(Ui.Labelled("Priority", _priority, 110));
        pair.Controls.Add(Ui.Labelled("Status", _status, 110));
        pair.Controls.Add(Ui.Labelled("Due", _due, 114));
        fields.Controls.Add(pair);
        fields.Controls.Add(Ui.Labelled("Note", _note, 360));
        // Only editing shows follow-ups; existing ones are listed read-only and new ones go
        // through AddFollowUp.
        if (editMode)
        {
            foreach (var f in item.FollowUps) _followUps.Items.Add(Line(f));
            fields.Controls.Add(new Label { Text = "Follow-ups", AutoSize = true, ForeColor = Ui.LabelInk, Margin = new Padding(2, 4, 0, 3) });
            fields.Controls.Add(_followUps);
            var add = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.AppBg, Margin = new Padding(0, 6, 0, 6) };
            add.Controls.Add(new RoundedField(_newFollowUp) { Width = 222, Height = 32, Margin = new Padding(0, 0, 8, 0) });
            var addButton = Ui.ToolButton("Add follow-up", 32);
            addButton.Click += (_, _) => AddFollowUp();
            add.Controls.Add(addButton);
            fields.Controls.Add(add);
        }

        // ---- buttons ----
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Ui.AppBg, Padding = new Padding(14, 8, 14, 4) };
        var save = Ui.PrimaryButton("Save", 36);
        save.Click += (_, _) => SaveAndClose(false);
        var saveMail = Ui.ToolButton("Save + e-mail", 36);
        saveMail.Click += (_, _) => SaveAndClose(true);
        var cancel = Ui.ToolButton("Cancel", 36);
        // Cancel closes with DialogResult.Cancel, and as CancelButton it also answers Esc, writing
        // nothing to the item.
        cancel.DialogResult = DialogResult.Cancel;
        // The right-to-left flow puts Save at the far right, then Save + e-mail, then Cancel.
        buttons.Controls.AddRange(new Control[] { save, saveMail, cancel });
        buttons.Controls.Add(new Label { Text = "Draw on the image to mark it up.", AutoSize = true, ForeColor = Ui.HeaderInk, Margin = new Padding(0, 10, 20, 0) });
        CancelButton = cancel;

        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        card.Controls.Add(_picture);
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.AppBg, Padding = new Padding(14, 12, 0, 0) };
        host.Controls.Add(card);
        // WinForms docks the last-added control first, so the footer, buttons and fields take
        // their edges before host fills the rest.
        Controls.Add(host);
        Controls.Add(fields);
        Controls.Add(buttons);
        Controls.Add(Ui.Footer(this));
        // Focus starts in Title, the one field Save requires.
        ActiveControl = _title;
    }

    /// <summary>
    /// For example, a follow-up at 14:05 with body "Called" lists as its date, then "14:05 -
    /// Called".
    /// </summary>
    private static string Line(FollowUp f) => $"{f.At:yyyy-MM-dd HH:mm} - {f.Body}";

    private void AddFollowUp()
    {
        // Blank input is ignored. Otherwise the entry is stamped with the local time, shown at
        // once, and held in _added.
        var body = _newFollowUp.Text.Trim();
        if (body.Length == 0) return;
        var f = new FollowUp { At = DateTime.Now, Body = body };
        _added.Add(f);
        _followUps.Items.Add(Line(f));
        _newFollowUp.Clear();
    }

    private void SaveAndClose(bool email)
    {
        var title = _title.Text.Trim();
        // An empty title keeps the form open before any field is written, so the item stays
        // unchanged.
        if (title.Length == 0)
        {
            MessageBox.Show(this, "A title is required.", "Action Clipper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _title.Focus();
            return;
        }
        _item.Title = title;
        _item.Owner = _owner.Text.Trim();
        _item.OwnerEmail = _email.Text.Trim();
        _item.Company = _company.Text.Trim();
        _item.Category = _category.Text.Trim();
        // SelectedItem is one of the enum names loaded in the constructor.
        _item.Priority = (ActionPriority)Enum.Parse(typeof(ActionPriority), (string)_priority.SelectedItem);
        // Maps by list position; any other index, including -1 with nothing selected, saves Open.
        _item.Status = _status.SelectedIndex switch { 1 => ActionStatus.InProgress, 2 => ActionStatus.Done, _ => ActionStatus.Open };
        // .Date drops the picker's time part, so only the day is stored.
        _item.DueDate = _due.Checked ? _due.Value.Date : null;
        _item.Note = _note.Text.Trim();
        // Appending here rather than in AddFollowUp is what lets a cancelled window add none.
        _item.FollowUps.AddRange(_added);
        _item.UpdatedAt = DateTime.Now;
        EmailAfter = email;
        // EmailAfter is set before DialogResult, because setting DialogResult closes the modal
        // form.
        DialogResult = DialogResult.OK;
    }

    // ---- the pen ----

    /// <summary>Maps a point on the zoomed picture to image pixels; null outside the image.</summary>
    private Point? ToImage(Point p)
    {
        if (FinalImage == null) return null;
        // Zoom mode scales by the smaller ratio and centres the image. For example, a 200x100
        // image in a 400x400 box gets scale 2, with a 100-pixel band above and below.
        double scale = Math.Min(_picture.Width / (double)FinalImage.Width, _picture.Height / (double)FinalImage.Height);
        double ox = (_picture.Width - FinalImage.Width * scale) / 2, oy = (_picture.Height - FinalImage.Height * scale) / 2;
        // Continuing the example, a point at (200,150) maps to ((200-0)/2, (150-100)/2) =
        // (100,25).
        int x = (int)((p.X - ox) / scale), y = (int)((p.Y - oy) / scale);
        return x < 0 || y < 0 || x >= FinalImage.Width || y >= FinalImage.Height ? null : new Point(x, y);
    }

    private void Draw(MouseEventArgs e)
    {
        // MouseMove also fires with no button held, so a missing start point or a non-left button
        // draws nothing.
        if (_last == null || FinalImage == null || e.Button != MouseButtons.Left) return;
        var to = ToImage(e.Location);
        // Leaving the image pauses the stroke without ending it. _last stays at the last point
        // inside, so re-entering draws a straight segment from there.
        if (to == null) return;
        // Strokes go into the bitmap's own pixels, so they are part of FinalImage when it is
        // saved. Pen width is 1/400 of the image width but at least 3, so a 2000-pixel-wide
        // capture gets 5.
        using (var g = Graphics.FromImage(FinalImage))
        using (var pen = new Pen(Color.FromArgb(220, 30, 30), Math.Max(3f, FinalImage.Width / 400f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawLine(pen, _last.Value, to.Value);
        }
        _last = to;
        AnnotationsAdded = true;
        // The pixels changed behind the PictureBox, so it is repainted explicitly.
        _picture.Invalidate();
    }
}
