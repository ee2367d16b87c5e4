/*
 * Shows a screenshot full size and lets the user tap spots to drop numbered pins, collecting
 * action-item details for each pin in a side panel. A tap is mapped from display coordinates back
 * to screenshot pixels, draws a temporary marker on PinLayer and opens the panel; while the panel
 * is open, further taps are ignored. Saving bakes the pin into a copy of the screenshot, stores
 * the image and the item, updates the owner, company and contact lists, writes a card and
 * optionally emails the item. Cancel removes the pending marker, while Save keeps it and advances
 * _saved, which numbers the next pin and decides DialogResult. ImageInterop converts bitmaps for
 * WPF display and draws pins with System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WMath = System.Math;
using DColor = System.Drawing.Color;
using ActionClipper.Core;

namespace ActionClipper.Touch
{
    public partial class CaptureWindow : Window
    {
        /// <summary>
        /// Owned and disposed by the caller. Each save bakes onto a fresh copy of it, so every
        /// stored image shows only its own pin.
        /// </summary>
        private readonly Bitmap _grab;
        /// <summary>
        /// Pins saved in this dialog; the next pin is numbered _saved + 1.
        /// </summary>
        private int _saved;
        /// <summary>
        /// Dot and label of the pin currently being edited; Cancel removes them from the canvas,
        /// while Save just clears the list so they stay visible.
        /// </summary>
        private readonly List<UIElement> _pending = new List<UIElement>();

        // where the tap was, in grab pixel coordinates
        private bool _editing;
        /// <summary>
        /// Set in Surface_Tap and read in SavePin; both lie within 0 to the screenshot's pixel
        /// width and height.
        /// </summary>
        private float _px, _py;

        public CaptureWindow(Bitmap grab)
        {
            InitializeComponent();
            _grab = grab;
            // Its PixelWidth and PixelHeight are what Surface_Tap uses to map taps back to
            // screenshot pixels.
            Shot.Source = ImageInterop.ToSource(grab);

            // ToList takes snapshots, so owners or companies added by a save here only appear in
            // the boxes the next time a capture window opens.
            OwnerBox.ItemsSource = Lists.Owners.ToList();
            CompanyBox.ItemsSource = Lists.Companies.ToList();
            CategoryBox.ItemsSource = Lists.Categories.ToList();
            // These strings must match SavePin: priority is parsed by name into ActionPriority,
            // and status is matched against "In progress" and "Done".
            PriorityBox.ItemsSource = new[] { "Low", "Normal", "High", "Critical" };
            StatusBox.ItemsSource = new[] { "Open", "In progress", "Done" };

            // Fills in the stored address when focus leaves the owner box, but only if the email
            // box is empty, so a typed address is never overwritten.
            OwnerBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(EmailBox.Text))
                {
                    string em = Lists.EmailFor(OwnerBox.Text);
                    if (!string.IsNullOrEmpty(em)) EmailBox.Text = em;
                }
            };
        }

        // -------- tap a spot -> drop a numbered pin and open the panel --

        private void Surface_Tap(object sender, MouseButtonEventArgs e)
        {
            // Blocks a second pin until the current one is saved or cancelled.
            if (_editing) return;

            var p = e.GetPosition(Shot);   // position within the displayed image
            // Map displayed coordinate back to grab pixels (Uniform stretch).
            double dw = Shot.ActualWidth, dh = Shot.ActualHeight;
            var bs = Shot.Source as BitmapSource;
            if (bs == null || dw <= 0 || dh <= 0) return;

            double iw = bs.PixelWidth, ih = bs.PixelHeight;
            // Example: a 1920×1080 image in a 960×600 area gives scale = min(0.5, 0.556) = 0.5,
            // shown 960×540, ox = 0, oy = 30; a tap at (480, 300) maps to pixel (960, 540).
            double scale = WMath.Min(dw / iw, dh / ih);
            double shownW = iw * scale, shownH = ih * scale;
            double ox = (dw - shownW) / 2.0, oy = (dh - shownH) / 2.0;

            double gx = (p.X - ox) / scale;
            double gy = (p.Y - oy) / scale;
            // Taps in the letterbox bars map outside the image and are dropped.
            if (gx < 0 || gy < 0 || gx > iw || gy > ih) return;

            _px = (float)gx;
            _py = (float)gy;

            // The count only rises on save, so a cancelled pin's number is reused by the next tap.
            int number = _saved + 1;

            // Put the panel on the opposite side of the screen from the pin
            // so the tap point is always visible.
            Panel.HorizontalAlignment = (p.X > dw / 2.0)
                ? System.Windows.HorizontalAlignment.Left
                : System.Windows.HorizontalAlignment.Right;

            _pending.Clear();
            // draw a feedback dot over the tapped spot
            AddPinMarker(p, number);
            OpenPanel(number);
        }

        /// <summary>
        /// The dot is 36 px wide, so offsetting by 18 centres it on the tap point; both elements go
        /// into _pending so Cancel can remove them.
        /// </summary>
        private void AddPinMarker(System.Windows.Point pos, int number)
        {
            var dot = new Ellipse
            {
                Width = 36,
                Height = 36,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 220, 30, 30)),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 3
            };
            Canvas.SetLeft(dot, pos.X - 18);
            Canvas.SetTop(dot, pos.Y - 18);
            PinLayer.Children.Add(dot);
            _pending.Add(dot);

            var label = new TextBlock
            {
                Text = number.ToString(),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 18
            };
            // Two-digit labels are shifted further left so they stay roughly centred in the dot.
            Canvas.SetLeft(label, pos.X - (number > 9 ? 11 : 6));
            Canvas.SetTop(label, pos.Y - 12);
            PinLayer.Children.Add(label);
            _pending.Add(label);
        }

        /// <summary>
        /// Resets every field. Defaults are the first category if any exists, Normal priority, Open
        /// status and a due date of tomorrow.
        /// </summary>
        private void OpenPanel(int number)
        {
            _editing = true;
            PanelTitle.Text = $"Pin {number} — details";
            TitleBox.Text = "";
            OwnerBox.Text = "";
            EmailBox.Text = "";
            CompanyBox.Text = "";
            CategoryBox.SelectedIndex = Lists.Categories.Count > 0 ? 0 : -1;
            PriorityBox.SelectedItem = "Normal";
            StatusBox.SelectedItem = "Open";
            DuePicker.SelectedDate = DateTime.Today.AddDays(1);
            NoteBox.Text = "";
            Hint.Visibility = Visibility.Collapsed;
            Panel.Visibility = Visibility.Visible;
            TitleBox.Focus();
        }

        private void ClosePanel()
        {
            _editing = false;
            Panel.Visibility = Visibility.Collapsed;
            Hint.Visibility = Visibility.Visible;
        }

        private void PinCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only the pending pin's elements are removed; earlier saved markers stay.
            foreach (var el in _pending) PinLayer.Children.Remove(el);
            _pending.Clear();
            ClosePanel();
        }

        private void PinSave_Click(object sender, RoutedEventArgs e)
        {
            SavePin(false);
        }

        private void PinSaveEmail_Click(object sender, RoutedEventArgs e)
        {
            SavePin(true);
        }

        /// <summary>
        /// Without a title, SavePin returns early, leaving the panel open and the marker in place.
        /// </summary>
        private void SavePin(bool email)
        {
            string title = (TitleBox.Text ?? "").Trim();
            if (title.Length == 0)
            {
                MessageBox.Show("A title is required.", "Action Clipper");
                TitleBox.Focus();
                return;
            }

            // Number comes from the store and is separate from the pin's on-screen number.
            // Category falls back to the first list category, then "Other"; an unparsable priority
            // becomes Normal; any other status text becomes Open.
            var item = new ActionItem
            {
                Number = Store.NextNumber(),
                Title = title,
                Owner = (OwnerBox.Text ?? "").Trim(),
                OwnerEmail = (EmailBox.Text ?? "").Trim(),
                Company = (CompanyBox.Text ?? "").Trim(),
                Category = (CategoryBox.SelectedItem as string) ?? Lists.Categories.FirstOrDefault() ?? "Other",
                Priority = Enum.TryParse<ActionPriority>(PriorityBox.SelectedItem as string, out var pr)
                               ? pr : ActionPriority.Normal,
                Status = (StatusBox.SelectedItem as string) switch
                {
                    "In progress" => ActionStatus.InProgress,
                    "Done" => ActionStatus.Done,
                    _ => ActionStatus.Open
                },
                DueDate = DuePicker.SelectedDate?.Date,
                Note = (NoteBox.Text ?? "").Trim()
            };

            // bake the marker into the screenshot
            using (var marked = ImageInterop.BakePin(_grab, _px, _py, _saved + 1))
            {
                // The image is saved first, so ImageFile is already set when the item is stored
                // and its card is written.
                item.ImageFile = Store.SaveImage(marked, item);
            }

            // The lists are updated with the same trimmed values stored on the item.
            Lists.EnsureOwner(item.Owner);
            Lists.EnsureCompany(item.Company);
            Lists.SetContact(item.Owner, item.OwnerEmail);

            Store.Items.Add(item);
            Store.Save();
            Store.WriteCard(item);

            if (email)
            {
                // The email is sent only after the item has been saved and its card written.
                MapiMail.SendActions(new[] { item });
            }

            // Incremented last, so the number baked into the image (_saved + 1) matches the label
            // shown on screen.
            _saved++;
            _pending.Clear();
            ClosePanel();
        }

        private void Today_Click(object s, RoutedEventArgs e) => DuePicker.SelectedDate = DateTime.Today;
        private void Tom_Click(object s, RoutedEventArgs e) => DuePicker.SelectedDate = DateTime.Today.AddDays(1);
        private void Week_Click(object s, RoutedEventArgs e) => DuePicker.SelectedDate = DateTime.Today.AddDays(7);

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // True only when at least one pin was saved, whatever happened to a pin still pending.
            DialogResult = _saved > 0;
            Close();
        }
    }

    // small System.Drawing <-> WPF bridge (no WinForms reference needed)
    internal static class ImageInterop
    {
        /// <summary>
        /// Round-trips through an in-memory PNG. OnLoad decodes the whole stream during EndInit, so
        /// the stream can be disposed on return, and Freeze makes the result read-only.
        /// </summary>
        public static BitmapSource ToSource(Bitmap bmp)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }

        // Draw a numbered red dot on the bitmap at (x,y) and return a copy.
        public static Bitmap BakePin(Bitmap src, float x, float y, int number)
        {
            // Caller owns and disposes the returned copy; src is left unchanged.
            var copy = new Bitmap(src);
            using (var g = System.Drawing.Graphics.FromImage(copy))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Radius is 1.2% of the width with a 16 px floor: 1920 wide gives 23.04 px, while
                // 1000 wide would give 12 and is raised to 16.
                float r = WMath.Max(16f, copy.Width * 0.012f);
                using (var brush = new System.Drawing.SolidBrush(DColor.FromArgb(235, 220, 30, 30)))
                using (var outline = new System.Drawing.Pen(DColor.White, WMath.Max(2f, r * 0.18f)))
                {
                    g.FillEllipse(brush, x - r, y - r, 2 * r, 2 * r);
                    g.DrawEllipse(outline, x - r, y - r, 2 * r, 2 * r);

                    using (var font = new System.Drawing.Font("Segoe UI", r * 0.95f,
                               System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
                    {
                        string text = number.ToString();
                        var size = g.MeasureString(text, font);
                        // The text is measured first so it is drawn centred on (x, y).
                        g.DrawString(text, font, System.Drawing.Brushes.White,
                            x - size.Width / 2f, y - size.Height / 2f);
                    }
                }
            }
            return copy;
        }
    }
}
