using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // A button painted as a gradient between two colours, sized to its text when made, so
    // callers place it by its Width. Disabled, it is drawn dimmed.
    internal sealed class GlowButton : Button
    {
        // Shared by every button, so buttons made and disposed with a list leave no fonts behind.
        static readonly Font ButtonFont = new Font("Segoe UI Semibold", Theme.D(12), GraphicsUnit.Pixel);
        Color from, to;

        public GlowButton(string text, Color from, Color to)
        {
            this.from = from;
            this.to = to;
            Text = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
            Font = ButtonFont;
            Cursor = Cursors.Hand;
            Size = new Size(TextRenderer.MeasureText(text, Font).Width + Theme.D(28), Theme.D(32));
        }

        public void SetColors(Color from, Color to)
        {
            this.from = from;
            this.to = to;
            Invalidate();
        }

        protected override void OnEnabledChanged(System.EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var r = ClientRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            Color a = Enabled ? from : Theme.Darken(from, 0.6f);
            Color b = Enabled ? to : Theme.Darken(to, 0.6f);
            using (var g = new LinearGradientBrush(r, a, b, 0f))
                e.Graphics.FillRectangle(g, r);
            if (Focused && Enabled)
                using (var pen = new Pen(Color.FromArgb(160, 255, 255, 255)))
                    e.Graphics.DrawRectangle(pen, 1, 1, r.Width - 3, r.Height - 3);
            TextRenderer.DrawText(e.Graphics, Text, Font, r, Enabled ? Color.White : Theme.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
