using System.Reflection;

namespace ActionClipper.Tests;

/// <summary>
/// Windows Forms tests run on the test thread with the Windows Forms sync context, so the app's
/// awaits come back to it; the modal windows the app opens are answered from a timer, which
/// ticks inside their own message loop.
/// </summary>
public abstract class DesktopTestData : TestData
{
    protected readonly List<Form> Dialogs = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    protected Action<Form> Answer = f => f.Close();

    protected DesktopTestData()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && !Dialogs.Contains(f)).ToList())
            {
                Dialogs.Add(f);
                Answer(f);
            }
        };
        _timer.Start();
    }

    /// <summary>Pumps messages until the condition holds (or fails the test after 15 s).</summary>
    protected static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    protected static void Click(Control root, string text)
        => All(root).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

    /// <summary>Raises a protected mouse event on a control, as a real mouse would.</summary>
    protected static void Mouse(Control c, string handler, int x, int y)
        => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    protected static DataGridView Grid(RegisterForm f) => Field<DataGridView>(f, "_grid");

    protected static void Select(RegisterForm f, params int[] numbers)
    {
        var grid = Grid(f);
        grid.ClearSelection();
        foreach (DataGridViewRow r in grid.Rows) r.Selected = numbers.Contains(((ActionItem)r.Tag).Number);
    }

    public override void Dispose()
    {
        _timer.Dispose();
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        base.Dispose();
    }
}
