/*
 * A small borderless, topmost notice shown above the taskbar at the bottom-right of the primary
 * screen. It takes the current theme's colors, with a border colored by priority, and closes
 * itself after its duration; closing disposes it. While open it may play one attract animation,
 * moved or recolored by a 40 ms frame timer. Toasts already open push a new one upward so they
 * do not cover each other. ToastNotification keeps a single hotkey-style toast at a time.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ixteVia.Services;

namespace ixteVia.UI
{
    public class ToastForm : Form
    {
        /// <summary>
        /// Animation played while the toast is open
        /// </summary>
        public enum AttractMode
        {
            None,       // stands still
            FunMode,    // border cycles through the rainbow while the toast hops
            Bounce,     // hops up and down during its first second
            Police,     // border flashes red and blue
            Wave        // sways left and right
        }

        private const int EdgeGap = 12;
        private const int BorderPx = 3;

        private readonly AttractMode _attractMode;
        private readonly Timer _closeTimer;
        private readonly Timer _frameTimer = new Timer { Interval = 40 };
        private readonly DateTime _shownAt = DateTime.Now;
        private Point _home;

        public ToastPriority Priority { get; }

        public ToastForm(string message, int durationMs, AttractMode attractMode, ToastPriority priority = ToastPriority.Normal)
        {
            _attractMode = attractMode;
            Priority = priority;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;

            var colors = ThemeManager.CurrentColors;
            BackColor = priority switch
            {
                ToastPriority.Info => colors.MutedColor,
                ToastPriority.Warning => colors.WarningColor,
                ToastPriority.Error => colors.ErrorColor,
                _ => colors.AccentColor
            };
            var label = new Label
            {
                Text = message,
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Padding = new Padding(12, 10, 12, 10),
                Font = new Font("Segoe UI", 10f),
                BackColor = colors.PanelColor,
                ForeColor = colors.ForegroundColor,
                Location = new Point(BorderPx, BorderPx)
            };
            Controls.Add(label);
            // The form's own color shows as a border around the message.
            ClientSize = label.PreferredSize + new Size(2 * BorderPx, 2 * BorderPx);

            _closeTimer = new Timer { Interval = Math.Max(1, durationMs) };
            _closeTimer.Tick += (s, e) => Close();
            _frameTimer.Tick += OnFrame;
        }

        // Shown without taking focus from the window the user is working in.
        protected override bool ShowWithoutActivation => true;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var area = Screen.PrimaryScreen.WorkingArea;
            // Sits above the toasts already open, so each stays readable.
            int above = Application.OpenForms.OfType<ToastForm>()
                .Where(t => t != this && t.Visible)
                .Sum(t => t.Height + EdgeGap / 2);
            _home = new Point(area.Right - Width - EdgeGap, area.Bottom - Height - EdgeGap - above);
            Location = _home;

            _closeTimer.Start();
            if (_attractMode != AttractMode.None)
                _frameTimer.Start();
        }

        private void OnFrame(object? sender, EventArgs e)
        {
            double t = (DateTime.Now - _shownAt).TotalSeconds;
            switch (_attractMode)
            {
                case AttractMode.Bounce:
                    Location = new Point(_home.X, _home.Y - Hop(t));
                    if (t > 1) { Location = _home; _frameTimer.Stop(); }
                    break;
                case AttractMode.Wave:
                    Location = new Point(_home.X + (int)(6 * Math.Sin(t * 8)), _home.Y);
                    break;
                case AttractMode.Police:
                    BackColor = ((int)(t * 4)) % 2 == 0 ? Color.Red : Color.Blue;
                    break;
                case AttractMode.FunMode:
                    BackColor = FromHue(t * 180 % 360);
                    Location = new Point(_home.X, _home.Y - (t < 1 ? Hop(t) : 0));
                    break;
            }
        }

        // Height of a hop: three decaying bounces over one second.
        private static int Hop(double t)
        {
            return t >= 1 ? 0 : (int)(16 * (1 - t) * Math.Abs(Math.Sin(t * Math.PI * 3)));
        }

        private static Color FromHue(double hue)
        {
            double x = 1 - Math.Abs(hue / 60 % 2 - 1);
            var (r, g, b) = (int)(hue / 60) switch
            {
                0 => (1d, x, 0d),
                1 => (x, 1d, 0d),
                2 => (0d, 1d, x),
                3 => (0d, x, 1d),
                4 => (x, 0d, 1d),
                _ => (1d, 0d, x)
            };
            return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _closeTimer.Dispose();
                _frameTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Shows toasts one at a time: a new toast replaces the open one unless that one has a
    /// higher priority, in which case the new one is dropped.
    /// </summary>
    public static class ToastNotification
    {
        private static ToastForm? _current;

        public static void Show(string message, int durationMs, ToastForm.AttractMode attractMode, ToastPriority priority = ToastPriority.Normal)
        {
            if (_current != null && !_current.IsDisposed)
            {
                if (_current.Priority > priority)
                    return;
                _current.Close();
            }

            _current = new ToastForm(message, durationMs, attractMode, priority);
            _current.Show();
        }
    }
}
