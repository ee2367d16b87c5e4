/*
 * A small movable window placed in the bottom-right of the work area, whose buttons pass capture,
 * list and exit requests to the App instance.
 */
using System.Windows;
using System.Windows.Input;

namespace ActionClipper.Touch
{
    // Small floating window with capture, list and exit buttons.
    public partial class FloatingButton : Window
    {
        public FloatingButton()
        {
            InitializeComponent();

            // drop it in the bottom-right, inside the working area
            Loaded += (s, e) =>
            {
                var area = SystemParameters.WorkArea;
                Left = area.Right - Width - 24;
                Top = area.Bottom - Height - 24;
            };
        }

        private void Grip_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so the handler checks the button state
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).Capture();
        }

        private void List_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).ShowListWindow();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).ExitToDesktop();
        }
    }
}
