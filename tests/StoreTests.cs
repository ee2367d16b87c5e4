/*
 * Round-trips action items through Store: saving and reloading the item list, saving a bitmap with
 * an HTML card beside it, deleting both, and the numbering and overdue rules. Store.Items is
 * shared state; the last test shows it is empty at the start of a test.
 */
namespace ActionClipper.Tests;

public class StoreTests : TestData
{
    [Fact]
    public void Round_trip_keeps_the_item_its_image_and_card_until_deleted()
    {
        // The angle brackets in the title check that the card escapes HTML.
        var item = Item(Store.NextNumber(), "Fix <railing>", ActionStatus.InProgress, new DateTime(2030, 1, 2), "Bob");
        item.Priority = ActionPriority.Critical;
        item.FollowUps.Add(new FollowUp { At = new DateTime(2030, 1, 1, 9, 30, 0), Body = "Called Bob" });
        using (var bmp = new Bitmap(8, 6)) item.ImageFile = Store.SaveImage(bmp, item);
        Store.Items.Add(item);
        Store.Save();
        Store.WriteCard(item);

        // Load replaces the in-memory list with what Save wrote, so Single also proves nothing was
        // duplicated.
        Store.Load();
        var back = Assert.Single(Store.Items);
        Assert.Equal((1, "Fix <railing>", ActionStatus.InProgress, ActionPriority.Critical, new DateTime(2030, 1, 2), "Bob"),
            (back.Number, back.Title, back.Status, back.Priority, back.DueDate!.Value, back.Owner));
        Assert.Equal("Called Bob", Assert.Single(back.FollowUps).Body);
        Assert.Equal(2, Store.NextNumber());

        var image = Store.ImagePath(back)!;
        using (var img = Image.FromFile(image)) Assert.Equal(new Size(8, 6), img.Size);
        // The card has the image's name with an .html extension, and it embeds the image as a
        // base64 PNG data URI.
        var card = Path.ChangeExtension(image, ".html");
        var html = File.ReadAllText(card);
        Assert.Contains("#1 - Fix &lt;railing&gt;", html);
        Assert.Contains("data:image/png;base64,", html);

        Store.DeleteCaptureFiles(back);
        Assert.False(File.Exists(image));
        Assert.False(File.Exists(card));
    }

    [Fact]
    public void An_item_without_an_image_has_no_path_and_deletes_cleanly()
    {
        var item = Item(4, "No shot");
        Assert.Null(Store.ImagePath(item));
        Store.WriteCard(item);
        Store.DeleteCaptureFiles(item);
        // The captures folder exists but holds nothing, so an item without an image leaves no card
        // or image behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(Root, "captures")));
    }

    [Fact]
    public void Overdue_means_not_done_and_due_before_today()
    {
        Assert.True(Item(1, "a", due: DateTime.Today.AddDays(-1)).IsOverdue);
        // A due date of today is not yet overdue; only dates before today count.
        Assert.False(Item(2, "b", due: DateTime.Today).IsOverdue);
        Assert.False(Item(3, "c", ActionStatus.Done, DateTime.Today.AddDays(-5)).IsOverdue);
        Assert.False(Item(4, "d").IsOverdue);
    }

    [Fact]
    public void Next_number_follows_the_highest_number_not_the_count()
    {
        Assert.Equal(1, Store.NextNumber());
        Store.Items.Add(Item(7, "x"));
        Store.Items.Add(Item(3, "y"));
        // Numbers 7 and 3 give 8, the highest plus one, where counting the items would give 3.
        Assert.Equal(8, Store.NextNumber());
    }
}
