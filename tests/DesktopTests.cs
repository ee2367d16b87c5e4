/*
 * UI tests that drive the real forms through DesktopTestData helpers. Field and Call reach members
 * by name, Click presses a button by its text, and Answer acts on each dialog as it opens while
 * Dialogs collects them. Until waits for a condition. Most tests seed the store, open a form or
 * the tray context, act on it, and then reload the store or Lists to check what was persisted.
 */
using Microsoft.Win32;

namespace ActionClipper.Tests;

public class DesktopTests : DesktopTestData
{
    private void SaveItems(params ActionItem[] items)
    {
        // Writes through the Store, so forms created afterwards load these items.
        Store.Items.AddRange(items);
        Store.Save();
    }

    [Fact]
    public void Start_loads_the_register_and_shows_counts_and_trial_in_the_tray()
    {
        SaveItems(Item(1, "Late", due: DateTime.Today.AddDays(-2)), Item(2, "Done", ActionStatus.Done));
        // Emptying memory makes the tray prove that it loads the register itself.
        Store.Items.Clear();

        var tray = new TrayContext();
        var register = Application.OpenForms.OfType<RegisterForm>().Single();
        Assert.True(register.Visible);
        Assert.Equal(2, Grid(register).Rows.Count);
        // One item is open and overdue and the other is done; a fresh install reports a 14-day
        // trial in both the tooltip and the menu.
        Assert.Equal("Action Clipper · 1 open · 1 overdue · trial: 14 days left", Field<NotifyIcon>(tray, "_tray").Text);
        Assert.Equal("Licence…  (trial: 14 days left)", Field<ToolStripMenuItem>(tray, "_licenceItem").Text);
        tray.ExitThread();
    }

    [Fact]
    public void Register_searches_filters_sorts_and_colours_rows()
    {
        var late = Item(1, "Fix railing", due: DateTime.Today.AddDays(-1), owner: "Bob");
        var done = Item(2, "Order paint", ActionStatus.Done, owner: "Ann");
        var busy = Item(3, "Call crane hire", ActionStatus.InProgress, DateTime.Today.AddDays(3), "Bob");
        busy.Note = "railing parts";
        SaveItems(late, done, busy);
        var f = new RegisterForm();
        var grid = Grid(f);
        int[] Numbers() => grid.Rows.Cast<DataGridViewRow>().Select(r => ((ActionItem)r.Tag).Number).ToArray();

        // Default order: open first, then due date.
        Assert.Equal(new[] { 1, 3, 2 }, Numbers());
        // Overdue rows use red ink and done rows gray.
        Assert.Equal(Color.FromArgb(184, 42, 42), grid.Rows[0].DefaultCellStyle.ForeColor);
        Assert.Equal(Color.Gray, grid.Rows[2].DefaultCellStyle.ForeColor);

        // Search ignores case and also looks in notes: item 3 matches through its note alone.
        Field<TextBox>(f, "_search").Text = "RAILING";
        Assert.Equal(new[] { 1, 3 }, Numbers());
        // The window title reports shown and total counts while a search narrows the rows.
        Assert.EndsWith("(2 shown · 3 total)", f.Text);
        Field<TextBox>(f, "_search").Text = "";

        var filter = Field<ComboBox>(f, "_filter");
        // Overdue keeps only the open item whose due date has passed.
        foreach (var (show, expected) in new[] { ("Open", new[] { 1 }), ("In progress", new[] { 3 }), ("Done", new[] { 2 }), ("Overdue", new[] { 1 }) })
        {
            filter.SelectedItem = show;
            Assert.Equal(expected, Numbers());
        }
        filter.SelectedItem = "All";

        // A header click sorts by that column; a second click on it flips the order.
        f.Show();
        // The protected header handler is called directly. The first click orders the rows 3, 1, 2
        // and the second reverses them, with a descending glyph.
        Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.Equal(new[] { 3, 1, 2 }, Numbers());
        Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.Equal(new[] { 2, 1, 3 }, Numbers());
        Assert.Equal(SortOrder.Descending, grid.Columns[1].HeaderCell.SortGlyphDirection);
    }

    private ActionItem CaptureThroughTray(Action<ActionForm> fill)
    {
        var tray = new TrayContext();
        int before = Store.Items.Count;
        Answer = f => { if (f is ActionForm a) fill(a); else f.Close(); };
        Call(tray, "NewCapture");
        Until(() => !Field<bool>(tray, "_capturing"));
        tray.ExitThread();
        return Store.Items.Skip(before).SingleOrDefault()!;
    }

    [Fact]
    public void New_capture_saves_the_item_image_card_and_lists()
    {
        var item = CaptureThroughTray(a =>
        {
            Field<TextBox>(a, "_title").Text = "Check scaffold";
            Field<ComboBox>(a, "_owner").Text = "Dana";
            Field<TextBox>(a, "_email").Text = "dana@example.com";
            Field<ComboBox>(a, "_company").Text = "Builders Ltd";
            Click(a, "Save");
        });

        // A new capture in an empty store is numbered 1, starts Open and is due tomorrow.
        Assert.Equal((1, "Check scaffold", "Dana", ActionStatus.Open, DateTime.Today.AddDays(1)), (item.Number, item.Title, item.Owner, item.Status, item.DueDate!.Value));
        Assert.True(File.Exists(Store.ImagePath(item)));
        // An HTML card is written beside the image, with the same name and an .html extension.
        Assert.Contains("Check scaffold", File.ReadAllText(Path.ChangeExtension(Store.ImagePath(item)!, ".html")));
        Store.Load();
        Assert.Single(Store.Items);
        Lists.Load();
        // Saving a capture also records its owner, company and the owner's address in Lists.
        Assert.Equal(("Dana", "Builders Ltd", "dana@example.com"), (Lists.Owners.Single(), Lists.Companies.Single(), Lists.EmailFor("dana")));
    }

    [Fact]
    public void A_capture_without_a_title_is_refused_and_cancel_saves_nothing()
    {
        bool stayedOpen = false;
        // The clicks run from the form's own loop, so the refusal's message box can be answered.
        var item = CaptureThroughTray(a => a.BeginInvoke(new Action(() =>
        {
            Click(a, "Save");
            stayedOpen = a.Visible;
            Click(a, "Cancel");
        })));
        // No item is stored and no captures folder is created, so a refused or cancelled capture
        // leaves no files. The other dialog seen is the title-required message.
        Assert.Null(item);
        Assert.True(stayedOpen);
        Assert.Contains(Dialogs, d => d is not ActionForm);
        Assert.False(Directory.Exists(Path.Combine(Root, "captures")));
    }

    [Fact]
    public void An_ended_trial_refuses_the_capture_and_opens_the_licence_window()
    {
        var start = DateTime.UtcNow.AddDays(-15);
        Directory.CreateDirectory(Root);
        // Backdates the trial start by 15 days in both the licence file and the registry value,
        // past the 14-day trial.
        File.WriteAllText(Path.Combine(Root, "license.json"), "{\"TrialStartUtc\":\"" + start.ToString("o") + "\"}");
        Registry.CurrentUser.CreateSubKey(@"Software\Velbezo\ActionClipper")!.SetValue("t", start.Ticks.ToString());

        // The fill callback fails the test if the action form ever opens.
        Assert.Null(CaptureThroughTray(_ => Assert.Fail("the action form opened")));
        Assert.Contains(Dialogs, d => d is LicenseForm);
        Assert.Empty(Store.Items);
    }

    [Fact]
    public void Edit_changes_fields_annotates_the_image_and_adds_a_follow_up()
    {
        var item = Item(1, "Fix railing");
        // A blank 200x100 image is saved first so edit mode has a file to load and draw on.
        using (var bmp = new Bitmap(200, 100)) item.ImageFile = Store.SaveImage(bmp, item);
        SaveItems(item);
        var f = new RegisterForm();
        f.Show();
        Select(f, 1);
        Answer = d =>
        {
            if (d is not ActionForm a) { d.Close(); return; }
            Field<TextBox>(a, "_title").Text = "Fix railing today";
            Field<ComboBox>(a, "_status").SelectedItem = "In progress";
            var pic = Field<PictureBox>(a, "_picture");
            // A 40-pixel stroke through the picture's centre; zoom keeps the centre in place, so
            // it crosses image pixel (100,50).
            Mouse(pic, "OnMouseDown", pic.Width / 2 - 20, pic.Height / 2);
            Mouse(pic, "OnMouseMove", pic.Width / 2 + 20, pic.Height / 2);
            Field<TextBox>(a, "_newFollowUp").Text = "Asked the welder";
            Click(a, "Add follow-up");
            Click(a, "Save");
        };
        Call(f, "EditSelected");

        Store.Load();
        var back = Store.Items.Single();
        Assert.Equal(("Fix railing today", ActionStatus.InProgress), (back.Title, back.Status));
        Assert.Equal("Asked the welder", back.FollowUps.Single().Body);
        // After reload, the pen's red channel, 220, is found at the image centre.
        using (var img = new Bitmap(Store.ImagePath(back)!)) Assert.Equal(220, img.GetPixel(100, 50).R);
        Assert.Contains("Asked the welder", File.ReadAllText(Path.Combine(Root, "captures", "action_1.html")));
    }

    [Fact]
    public void Done_reopen_and_delete_work_on_the_selection()
    {
        var a = Item(1, "One");
        using (var bmp = new Bitmap(4, 4)) a.ImageFile = Store.SaveImage(bmp, a);
        SaveItems(a, Item(2, "Two"), Item(3, "Three"));
        var f = new RegisterForm();
        f.Show();

        // Select takes item numbers; marking 1 and 2 done leaves 3 open.
        Select(f, 1, 2);
        Call(f, "SetStatus", ActionStatus.Done);
        Assert.Equal(new[] { ActionStatus.Done, ActionStatus.Done, ActionStatus.Open }, Store.Items.Select(i => i.Status).ToArray());
        Select(f, 2);
        Call(f, "SetStatus", ActionStatus.Open);
        Assert.Equal(ActionStatus.Open, Store.Items[1].Status);

        // Every confirmation from here on is answered Yes.
        Answer = d => Click(d, "Yes");
        Select(f, 1);
        Call(f, "DeleteSelected");
        Store.Load();
        Assert.Equal(new[] { 2, 3 }, Store.Items.Select(i => i.Number).ToArray());
        // Item 1's image and card are gone; item 2 keeps the card its status change wrote.
        Assert.Equal(new[] { "action_2.html" }, Directory.GetFiles(Path.Combine(Root, "captures")).Select(Path.GetFileName).ToArray());
    }

    [Fact]
    public void Share_writes_csv_and_recap_and_copies_email_text_of_the_shown_rows()
    {
        SaveItems(Item(1, "Fix railing"), Item(2, "Order paint"));
        var f = new RegisterForm();
        f.Show();
        // Only item 2 matches and no row is selected, so each share action works on the shown
        // rows.
        Field<TextBox>(f, "_search").Text = "paint";
        Grid(f).ClearSelection();

        Call(f, "ExportCsv");
        Call(f, "ExportPdf");
        Call(f, "CopyEmail");

        var exports = Directory.GetFiles(Path.Combine(Root, "exports"));
        Assert.Contains("Order paint", File.ReadAllText(exports.Single(p => p.EndsWith(".csv"))));
        Assert.DoesNotContain("Fix railing", File.ReadAllText(exports.Single(p => p.EndsWith(".html"))));
        Assert.Equal(Export.EmailText(new[] { Store.Items[1] }), Clipboard.GetText());
        Assert.Equal(3, Dialogs.Count); // one confirmation each
    }

    [Fact]
    public void Email_through_gmail_opens_the_draft_in_the_named_browser()
    {
        var log = Path.Combine(Root, "browser.log");
        var browser = Path.Combine(Root, "test-browser");
        Directory.CreateDirectory(Root);
        // A shell script set as the browser program writes its first argument to a log file, so
        // the opened URL can be read back.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > '" + log + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser)!.WaitForExit();
        Lists.EmailProvider = "gmail";
        Lists.Browser = browser;
        var a = Item(1, "Fix railing", owner: "Bob");
        a.OwnerEmail = "bob@example.com";

        Assert.Equal("Opened a Gmail draft - the details are filled in, just send.", MailUx.Email(new[] { a }));
        Until(() => File.Exists(log) && new FileInfo(log).Length > 0);
        var url = File.ReadAllText(log);
        // The draft URL percent-encodes the address, the subject and the body.
        Assert.StartsWith("https://mail.google.com/mail/?view=cm&fs=1&to=bob%40example.com&su=Action%20%231%3A%20Fix%20railing&body=Action%20%231", url);
    }

    [Fact]
    public void Email_with_desktop_mail_puts_the_details_on_the_clipboard()
    {
        var a = Item(1, "Fix railing", owner: "Bob");
        Assert.Equal("Opened your email - press Ctrl+V to paste the details.", MailUx.Email(new[] { a }));
        Assert.Equal(Export.EmailText(new[] { a }), Clipboard.GetText());
        // An empty selection returns null.
        Assert.Null(MailUx.Email(new ActionItem[0]));
    }

    [Fact]
    public void Lists_are_saved_from_their_window_and_offered_on_the_next_capture()
    {
        var f = new SettingsForm();
        f.Show();
        // The lower-case repeat and the blank line are dropped, as Replace does.
        Field<TextBox>(f, "_owners").Text = "Bob\r\nbob\r\n\r\nAnn";
        Field<TextBox>(f, "_categories").Text = "Safety";
        Field<DataGridView>(f, "_contacts").Rows.Add("Ann", "ann@example.com");
        // Index 2 is the third provider, stored as "outlook".
        Field<ComboBox>(f, "_provider").SelectedIndex = 2;
        Field<ComboBox>(f, "_browser").Text = "firefox";
        Click(f, "Save");

        Lists.Load();
        Assert.Equal(new[] { "Bob", "Ann" }, Lists.Owners);
        Assert.Equal(("outlook", "firefox", "ann@example.com"), (Lists.EmailProvider, Lists.Browser, Lists.EmailFor("Ann")));

        // A new ActionForm offers the saved owners and defaults its category to the first listed
        // one.
        var form = new ActionForm(Item(1, ""), editMode: false, new Bitmap(4, 4));
        Assert.Equal(new object[] { "Bob", "Ann" }, Field<ComboBox>(form, "_owner").Items.Cast<object>());
        Assert.Equal("Safety", Field<ComboBox>(form, "_category").Text);
        Field<ComboBox>(form, "_owner").Text = "ann";
        // Leaving the owner box with "ann" fills the empty e-mail box from the contact saved as
        // "Ann".
        Call(Field<ComboBox>(form, "_owner"), "OnLeave", EventArgs.Empty);
        Assert.Equal("ann@example.com", Field<TextBox>(form, "_email").Text);
    }

    [Fact]
    public void About_opens_from_the_footer_mark_and_the_tray_menu()
    {
        var f = new RegisterForm();
        f.Show();
        // The footer's only picture is the mark that opens About.
        var mark = All(f).OfType<PictureBox>().Single();
        Assert.NotNull(mark.Image);
        Call(mark, "OnClick", EventArgs.Empty);
        Assert.IsType<AboutForm>(Assert.Single(Dialogs));

        var tray = new TrayContext();
        // The tray menu item opens a second About window.
        Field<NotifyIcon>(tray, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "About Action Clipper").PerformClick();
        Assert.Equal(2, Dialogs.OfType<AboutForm>().Count());
        tray.ExitThread();
    }

    [Fact]
    public void Licence_window_refuses_an_empty_key_and_shows_the_servers_refusal()
    {
        // The server started here is disposed when the test ends.
        using var server = StartStandIn();
        var f = new LicenseForm();
        f.Show();
        var message = Field<Label>(f, "_message");
        Assert.Equal("Trial: 14 day(s) left", Field<Label>(f, "_state").Text);

        // An empty key gets a message without being accepted.
        Click(f, "Activate");
        Until(() => message.Text.Length > 0);
        Assert.Equal("Enter a license key.", message.Text);

        Field<TextBox>(f, "_key").Text = "ABCD-1234";
        // Clearing the label lets Until wait for the fresh reply.
        message.Text = "";
        Click(f, "Activate");
        Until(() => message.Text.Length > 0);
        Assert.Equal("license_key not found.", message.Text);
    }
}
