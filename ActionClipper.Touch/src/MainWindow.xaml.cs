/*
 * Lists the stored action items with open items first, and shows counts of open and overdue items.
 * Closing only hides the window unless the app is exiting, so App can show the same instance
 * again.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ActionClipper.Core;

namespace ActionClipper.Touch
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Loads again here, independent of what App loaded at startup.
            Store.Load();
            Lists.Load();
            Reload();
        }

        public void Reload()
        {
            // false sorts before true, so unfinished items come first; then earliest due, with no
            // due date placed last by MaxValue; then newest created first.
            var rows = Store.Items
                .OrderBy(i => i.Status == ActionStatus.Done)
                .ThenBy(i => i.DueDate ?? System.DateTime.MaxValue)
                .ThenByDescending(i => i.CreatedAt)
                .Select(i => new ActionRow
                {
                    Number = i.Number,
                    Title = i.Title,
                    Owner = i.Owner,
                    DueText = i.DueDate?.ToString("MM/dd") ?? "—",
                    StatusText = Export.Pretty(i.Status)
                })
                .ToList();

            ActionsList.ItemsSource = rows;
            OpenCount.Text = Store.Items.Count(i => i.Status != ActionStatus.Done).ToString();
            OverdueCount.Text = Store.Items.Count(i => i.IsOverdue).ToString();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the store before rebuilding; Reload alone only uses the items already in
            // memory.
            Store.Load();
            Reload();
        }

        private void NewCapture_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).Capture();
        }

        private void ExitToDesktop_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).ExitToDesktop();
        }

        // keep the app alive when this window closes
        protected override void OnClosing(CancelEventArgs e)
        {
            // While the app is not exiting, the close is cancelled and the window is hidden, so
            // ShowListWindow reuses this instance.
            if (!((App)System.Windows.Application.Current).IsExiting)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }

    /// <summary>
    /// Display-only projection of an item, rebuilt on every Reload.
    /// </summary>
    public class ActionRow
    {
        public int Number { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string DueText { get; set; }
        public string StatusText { get; set; }
    }
}
