using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    /// <summary>
    /// Shared colours and dialog styling. Rise, Fall and Ink are AppSettings' default colours; the
    /// chart and top bar use a dark green with light text.
    /// </summary>
    public static class DesktopTheme
    {
        public static readonly Color Background = Color.FromArgb(244, 241, 235);
        public static readonly Color Surface = Color.FromArgb(253, 251, 247);
        public static readonly Color Ink = Color.FromArgb(48, 40, 33);
        public static readonly Color Secondary = Color.FromArgb(117, 108, 98);
        public static readonly Color PaleBlue = Color.FromArgb(226, 236, 242);
        public static readonly Color Border = Color.FromArgb(221, 212, 200);
        public static readonly Color ActionInk = Color.FromArgb(43, 83, 97);
        public static readonly Color Blue = Color.FromArgb(52, 112, 150);
        public static readonly Color Rise = Color.FromArgb(230, 118, 85);
        public static readonly Color Fall = Color.FromArgb(59, 166, 138);
        public static readonly Color ChartSurface = Color.FromArgb(31, 50, 41);
        public static readonly Color ChartBorder = Color.FromArgb(60, 87, 73);
        public static readonly Color ChartMuted = Color.FromArgb(170, 187, 179);
        public static readonly Color TopSurface = Color.FromArgb(38, 60, 50);
        public static readonly Color TopInk = Color.FromArgb(236, 242, 238);
        public static readonly Color WatchRow = Color.FromArgb(250, 248, 243);
        public static readonly Color WatchRowBorder = Color.FromArgb(233, 226, 216);
        /// <summary>
        /// Height of the title strip that ApplyDialogChrome puts over a dialog.
        /// </summary>
        private const int ChromeHeight = 46;

        /// <summary>
        /// Returns the colour itself when it stands out enough from the background (contrast 3:1),
        /// otherwise the same hue moved towards black or white until it does.
        /// </summary>
        public static Color ReadableText(Color color, Color background)
        {
            bool darken = Luminance(background) > 0.4;
            Color result = color;
            for (int step = 1; step <= 10 && Contrast(result, background) < 3.0; step++)
            {
                Color target = darken ? Color.Black : Color.White;
                result = Color.FromArgb(color.A, Mix(color.R, target.R, step), Mix(color.G, target.G, step), Mix(color.B, target.B, step));
            }
            return result;
        }

        public static void Apply(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Ink;
            ApplyTo(form.Controls);
        }

        private static void ApplyTo(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control is Button button)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = Border;
                    button.BackColor = Surface;
                    button.ForeColor = Ink;
                }
                else if (control is TextBoxBase || control is ListView)
                {
                    control.BackColor = Surface;
                    control.ForeColor = Ink;
                }
                ApplyTo(control.Controls);
            }
        }

        public static void Primary(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Blue;
            button.ForeColor = Color.White;
            if (button is RoundedButton rounded) rounded.BorderColor = Blue;
        }

        /// <summary>
        /// Replaces the system frame with a title strip that drags the dialog and a close button.
        /// Unless contentPlaced says the dialog already left room for the strip, every control moves
        /// down by its height and the dialog grows by the same amount.
        /// </summary>
        public static void ApplyDialogChrome(Form form, string title, bool contentPlaced = false)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            if (!contentPlaced)
            {
                foreach (Control control in form.Controls) control.Top += ChromeHeight;
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + ChromeHeight);
            }
            var strip = new Panel { Bounds = new Rectangle(0, 0, form.ClientSize.Width, ChromeHeight), BackColor = Surface, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var caption = new Label { Text = title, AutoSize = false, Bounds = new Rectangle(20, 0, form.ClientSize.Width - 80, ChromeHeight), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), ForeColor = Ink, BackColor = Color.Transparent };
            var close = new RoundedButton { Text = "×", Bounds = new Rectangle(form.ClientSize.Width - 46, 9, 30, 28), CornerRadius = 8, BackColor = Surface, ForeColor = Secondary, BorderColor = Border, TabStop = false };
            close.Click += delegate { if (form.Modal) form.DialogResult = DialogResult.Cancel; form.Close(); };
            Point drag = Point.Empty;
            foreach (Control zone in new Control[] { strip, caption })
            {
                zone.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) drag = Cursor.Position; };
                zone.MouseMove += (s, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    Point now = Cursor.Position;
                    form.Location = new Point(form.Left + now.X - drag.X, form.Top + now.Y - drag.Y);
                    drag = now;
                };
            }
            strip.Controls.Add(caption);
            strip.Controls.Add(close);
            close.BringToFront();
            form.Controls.Add(strip);
            using (GraphicsPath shape = RoundedPanel.RoundedShape(new Rectangle(0, 0, form.Width, form.Height), 18)) form.Region = new Region(shape);
        }

        public static void DrawFrostedBackground(Graphics graphics, Rectangle bounds)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            using (var wash = new LinearGradientBrush(bounds, Surface, Background, 90f)) graphics.FillRectangle(wash, bounds);
            using (var pen = new Pen(Border)) graphics.DrawLine(pen, bounds.Left, bounds.Top + ChromeHeight - 1, bounds.Right, bounds.Top + ChromeHeight - 1);
        }

        public static void DrawCard(Graphics graphics, Rectangle bounds, int radius)
        {
            SmoothingMode previous = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedPanel.RoundedShape(bounds, radius))
            using (var fill = new SolidBrush(Surface))
            using (var pen = new Pen(Border))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(pen, path);
            }
            graphics.SmoothingMode = previous;
        }

        private static int Mix(int from, int to, int step) { return from + (to - from) * step / 10; }

        private static double Contrast(Color a, Color b)
        {
            double x = Luminance(a), y = Luminance(b);
            return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
        }

        private static double Luminance(Color color)
        {
            Func<int, double> channel = value => { double c = value / 255.0; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); };
            return 0.2126 * channel(color.R) + 0.7152 * channel(color.G) + 0.0722 * channel(color.B);
        }
    }
}
