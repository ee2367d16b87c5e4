/*
 * Runs the touch app: it loads the stored items and lists, shows the floating button, and
 * coordinates capturing, the list window and the switch to the desktop app. Capture hides the
 * app's own windows, grabs the primary screen, runs a modal CaptureWindow on it, then restores
 * only what was visible before. The app shuts down only when told to, so hiding or closing windows
 * leaves it running. IsExiting is how MainWindow tells a real exit from a close it should turn
 * into a hide.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using ActionClipper.Core;

namespace ActionClipper.Touch
{
    public partial class App : Application
    {
        /// <summary>
        /// Created once at startup and hidden around every capture so it is not in the screenshot.
        /// </summary>
        private FloatingButton _fab;
        /// <summary>
        /// Created on first use by ShowListWindow; until then it is null, which Capture checks
        /// before touching it.
        /// </summary>
        private MainWindow _list;

        /// <summary>
        /// Set only by ExitToDesktop just before Shutdown; MainWindow.OnClosing reads it.
        /// </summary>
        public bool IsExiting { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // With explicit shutdown, closing or hiding every window keeps the process alive; only
            // Shutdown in ExitToDesktop ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Store.Load();
            Lists.Load();

            _fab = new FloatingButton();
            _fab.Show();
        }

        // Capture: hide our windows, snap the screen, then run the pin flow
        public async void Capture()
        {
            _fab?.Hide();
            // Visibility is recorded before hiding, so afterwards only a list the user actually
            // had open is reloaded and shown again.
            bool listWasOpen = _list != null && _list.IsVisible;
            if (listWasOpen)
            {
                _list.Hide();
            }

            await Task.Delay(160);  // let it repaint before we grab

            System.Drawing.Bitmap grab = null;
            try
            {
                // If grabbing throws, the message is shown and grab stays null, so the dialog is
                // skipped but the windows are still restored.
                grab = ScreenGrab.PrimaryScreen();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Capture failed: " + ex.Message, "Action Clipper");
            }

            if (grab != null)
            {
                try
                {
                    var w = new CaptureWindow(grab);
                    w.ShowDialog();
                }
                finally
                {
                    // Disposed only after the modal dialog has closed, because CaptureWindow
                    // copies from this bitmap each time a pin is saved.
                    grab.Dispose();
                }
            }

            if (listWasOpen)
            {
                // Reloaded so items saved during the capture appear in the list.
                _list.Reload();
                _list.Show();
            }
            _fab?.Show();
            _fab?.Activate();
        }

        public void ShowListWindow()
        {
            if (_list == null)
            {
                _list = new MainWindow();
            }

            _list.Reload();
            _list.Show();
            // Maximized again on every open, even if the user restored it earlier.
            _list.WindowState = WindowState.Maximized;
            _list.Activate();
        }

        // Close this touch app and start the desktop app instead.
        public void ExitToDesktop()
        {
            // Must be set before Shutdown so MainWindow stops cancelling its close.
            IsExiting = true;
            try
            {
                // the desktop app lives next to us or in a sibling folder
                string baseDir = AppContext.BaseDirectory;
                string p1 = Path.Combine(baseDir, "ActionClipper.exe");
                // Swaps the folder name inside the base path; if the name is absent, Replace
                // returns the path unchanged and p2 equals p1.
                string p2 = Path.Combine(
                    baseDir.Replace("ActionClipper.Touch", "ActionClipper.Desktop"),
                    "ActionClipper.exe");
                // The first path that exists wins; if neither exists nothing is launched.
                string exe = File.Exists(p1) ? p1 : (File.Exists(p2) ? p2 : null);
                if (exe != null)
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
                }
            }
            catch
            {
                // If the other copy won't start, just go away quietly.
            }

            // Reached whether the launch succeeded, failed or was skipped.
            Shutdown();
        }
    }
}
