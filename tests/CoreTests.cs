/*
 * Unit tests for Lists, Export and MapiMail, each class building on TestData, which supplies Item
 * and Root. The Lists tests reload after changing values, proving the change was already written.
 * The Export tests share one two-item sample: a comma in a title, quotes in a note and angle
 * brackets in a follow-up, plus a second item with every optional field empty. Between them they
 * cover both escaping and blank fields.
 */
namespace ActionClipper.Tests;

public class ListsTests : TestData
{
    [Fact]
    public void Owners_and_companies_skip_blanks_and_repeats_and_are_saved_at_once()
    {
        // Input is trimmed and repeats match in any case, so only the first spelling, "Bob",
        // survives; blank and null owners are dropped.
        Lists.EnsureOwner("  Bob ");
        Lists.EnsureOwner("bob");
        Lists.EnsureOwner(" ");
        Lists.EnsureOwner(null);
        Lists.EnsureCompany("Acme");
        Lists.EnsureCompany("ACME");

        // Reloading shows that the Ensure calls saved without an explicit Save.
        Lists.Load();
        Assert.Equal(new[] { "Bob" }, Lists.Owners);
        Assert.Equal(new[] { "Acme" }, Lists.Companies);
    }

    [Fact]
    public void Contacts_match_owners_in_any_case_and_keep_one_address_each()
    {
        // A later address for the same owner, in other case and with spaces, replaces the earlier
        // one. A blank address or a blank owner is not stored.
        Lists.SetContact("Bob", "bob@old.example");
        Lists.SetContact("BOB ", "bob@new.example");
        Lists.SetContact("Ann", " ");
        Lists.SetContact("", "x@example.com");

        Lists.Load();
        Assert.Equal("bob@new.example", Lists.EmailFor("bob"));
        // Unknown and null owners yield an empty string, not null.
        Assert.Equal("", Lists.EmailFor("Ann"));
        Assert.Equal("", Lists.EmailFor(null));
        Assert.Single(Lists.Contacts);
    }

    [Fact]
    public void A_new_install_mails_through_desktop_mail_and_the_default_browser()
    {
        // Checks the defaults before any setting has been written.
        Assert.Equal(("default", "", "default"), (Lists.EmailProvider, Lists.EmailAddress, Lists.Browser));
        Lists.EmailProvider = "gmail";
        Lists.Browser = "firefox";
        Lists.Save();
        Lists.Load();
        Assert.Equal(("gmail", "firefox"), (Lists.EmailProvider, Lists.Browser));
    }
}

public class ExportTests : TestData
{
    private List<ActionItem> Sample()
    {
        var a = Item(1, "Fix railing, level 3", due: new DateTime(2030, 5, 6), owner: "Bob");
        a.Company = "Acme";
        a.Note = "He said \"soon\"";
        a.Category = "Safety";
        a.SourceTitle = "Site plan.pdf";
        a.FollowUps.Add(new FollowUp { At = new DateTime(2030, 5, 1, 8, 0, 0), Body = "Chased <Bob>" });
        var b = Item(2, "Order paint", ActionStatus.InProgress);
        return new() { a, b };
    }

    [Fact]
    public void Csv_quotes_only_fields_that_need_it_and_puts_the_note_under_description()
    {
        var path = Export.WriteCsv(Sample());
        Assert.StartsWith(Path.Combine(Root, "exports"), path);
        var lines = File.ReadAllLines(path);
        // One header line plus one line per item.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("number,title,description,owner,company,due_date,status,priority", lines[0]);
        // The title with a comma and the note with quotes are quoted, with inner quotes doubled,
        // and the note fills the description column.
        Assert.StartsWith("1,\"Fix railing, level 3\",\"He said \"\"soon\"\"\",Bob,Acme,2030-05-06,Open,Normal,Safety,,Site plan.pdf,", lines[1]);
        // Empty fields stay empty rather than quoted.
        Assert.StartsWith("2,Order paint,,,,,In progress,Normal,", lines[2]);
    }

    [Fact]
    public void Html_recap_escapes_user_text_and_lists_follow_ups()
    {
        var html = File.ReadAllText(Export.WriteHtmlRecap(Sample()));
        Assert.Contains("2 action(s)", html);
        // Follow-up text is HTML-escaped in the recap.
        Assert.Contains("2030-05-01 08:00 - Chased &lt;Bob&gt;", html);
        Assert.Contains("He said &quot;soon&quot;", html);
        Assert.DoesNotContain("<Bob>", html);
    }

    [Fact]
    public void Email_text_reads_as_one_block_per_action()
    {
        var text = Export.EmailText(Sample());
        // Owner and company share one line, with the company in parentheses.
        Assert.StartsWith("Action #1: Fix railing, level 3" + Environment.NewLine + "Owner: Bob (Acme)" + Environment.NewLine + "Due: 2030-05-06", text);
        Assert.Contains("Follow-ups:" + Environment.NewLine + "  2030-05-01 08:00 - Chased <Bob>", text);
        // An item without a due date shows "Due: -", and its block ends at the category line; an
        // empty list gives an empty string.
        Assert.EndsWith("Action #2: Order paint" + Environment.NewLine + "Due: -" + Environment.NewLine + "Priority: Normal" + Environment.NewLine + "Status: In progress" + Environment.NewLine + "Category:", text);
        Assert.Equal("", Export.EmailText(new ActionItem[0]));
    }
}

public class MapiMailTests : TestData
{
    [Fact]
    public void Address_takes_each_owner_address_once_falling_back_to_contacts()
    {
        Lists.SetContact("Ann", "ann@example.com");
        var a = Item(1, "One", owner: "Bob");
        a.OwnerEmail = " bob@example.com ";
        var b = Item(2, "Two", owner: "ann");
        var c = Item(3, "Three", owner: "Bob");
        c.OwnerEmail = "BOB@example.com";
        var d = Item(4, "Four", owner: "Nobody");

        // Addresses are trimmed, compared in any case and listed once in first-seen order. An
        // owner without an address of their own falls back to the contacts, matched in any case,
        // and one with neither adds none. Several items give a count subject, and a single item
        // gives its number and title.
        Assert.Equal(("bob@example.com,ann@example.com", "4 actions"), MapiMail.Address(new[] { a, b, c, d }));
        Assert.Equal(("ann@example.com", "Action #2: Two"), MapiMail.Address(new[] { b }));
    }

    [Fact]
    public void Without_simple_mapi_the_draft_falls_to_mailto()
    {
        // This machine has no MAPI32, which is what makes MailUx and the touch app open mailto:.
        Assert.False(MapiMail.TrySendViaMapi(new[] { Item(1, "One") }));
    }
}
