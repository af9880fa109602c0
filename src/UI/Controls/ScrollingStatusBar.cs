/*
 * A one-line status strip for the bottom of the main window. It paints StatusText with the
 * control's own colors; text that fits is drawn still at the left, and text wider than the control
 * scrolls right to left in a loop, driven by a 40 ms timer that runs only while it is needed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixteVia.UI.Controls
{
    /// <summary>
    /// Status bar whose text scrolls when it does not fit
    /// </summary>
    public class ScrollingStatusBar : Control
    {
        private const int ScrollStepPx = 2;
        private const int LoopGapPx = 40;   // gap between the end of the text and its next pass

        private readonly Timer _scrollTimer = new Timer { Interval = 40 };
        private string _statusText = string.Empty;
        private int _offset;

        public ScrollingStatusBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _scrollTimer.Tick += (s, e) =>
            {
                _offset += ScrollStepPx;
                Invalidate();
            };
        }

        /// <summary>
        /// Text shown in the bar. Setting it restarts the scroll from the left edge.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value ?? string.Empty;
                _offset = 0;
                UpdateScrolling();
                Invalidate();
            }
        }

        private int TextWidth()
        {
            return TextRenderer.MeasureText(_statusText, Font).Width;
        }

        private void UpdateScrolling()
        {
            // Scrolls only while the text is wider than the bar.
            if (!IsDisposed && TextWidth() > ClientSize.Width && ClientSize.Width > 0)
                _scrollTimer.Start();
            else
                _scrollTimer.Stop();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrolling();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateScrolling();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            if (!_scrollTimer.Enabled)
            {
                TextRenderer.DrawText(e.Graphics, _statusText, Font, ClientRectangle, ForeColor, flags | TextFormatFlags.EndEllipsis);
                return;
            }

            // Two copies one loop apart, so the start of the text follows its end.
            int loop = TextWidth() + LoopGapPx;
            int x = -(_offset % loop);
            for (int i = 0; i < 2; i++, x += loop)
            {
                var rect = new Rectangle(x, 0, loop, ClientSize.Height);
                TextRenderer.DrawText(e.Graphics, _statusText, Font, rect, ForeColor, flags);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _scrollTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
