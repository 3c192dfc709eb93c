/*
 * A strip that stays hidden until Run(true) shows it and starts a 30 ms timer. Each tick moves a
 * position forward, repaints and raises Ticked. OnPaint draws a gradient segment a quarter of the
 * width that sweeps left to right and wraps. Run(false) hides the strip and stops the timer.
 */
namespace DiskSpaceViewer
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    // The moving segment shown while the Clean up view is looking.
    sealed class BusyBar : Control
    {
        public event Action Ticked;   // raised on each step
        public bool Running { get { return anim.Enabled; } }
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 30 };
        int at;

        public BusyBar()
        {
            DoubleBuffered = true;
            Visible = false;
            anim.Tick += delegate { at += Theme.D(8); Invalidate(); if (Ticked != null) Ticked(); };
        }

        public void Run(bool on)
        {
            at = 0;
            Visible = on;
            anim.Enabled = on;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int seg = Math.Max(1, Width / 4);
            // Width 200 gives seg 50 and a 250-step cycle. At 0, left is -50, just off the left
            // edge. At 240, left is 190, mostly past the right edge.
            int left = at % (Width + seg) - seg;
            using (var back = new SolidBrush(Theme.Panel2))
                e.Graphics.FillRectangle(back, ClientRectangle);
            var mark = new Rectangle(left, 0, seg, Height);
            if (Height <= 0) return;
            using (var g = new System.Drawing.Drawing2D.LinearGradientBrush(mark, Theme.Accent1, Theme.Accent2, 0f))
                e.Graphics.FillRectangle(g, mark);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) anim.Dispose();
            base.Dispose(disposing);
        }
    }
}
