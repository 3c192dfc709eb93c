/*
 * Builds a dark modal dialog by stacking a heading, its text and an optional caller control down
 * one fixed-width column to the right of a painted icon, then lining the buttons up beneath them
 * from the right edge. Ask and Info build it, show it modally and dispose it once Result is read,
 * while Create returns one not yet shown. A click, Enter and Escape all go through Choose, which
 * checks the index and the button's state and asks Clicking before it records Result and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // A dark modal dialog: an icon, a heading, its text, an optional control under the text, and
    // a row of buttons. Result is the index of the button that closed it; closing it any other
    // way gives the cancel button's index.
    internal sealed class ThemedDialog : Form
    {
        public readonly GlowButton[] Buttons;
        /// <summary>Given a button's index; true lets the dialog close, false keeps it open.</summary>
        public Func<int, bool> Clicking;
        public int Result;
        readonly int defaultButton, cancelButton;
        readonly Color iconColor;
        readonly string glyph;

        static int D(int px) { return Theme.D(px); }

        ThemedDialog(IWin32Window owner, string title, string heading, string text, string icon,
                     string[] buttons, int defaultButton, int cancelButton, Control form)
        {
            this.defaultButton = defaultButton;
            this.cancelButton = cancelButton;
            // Choose is the only place that overwrites this, so a close not made through it keeps
            // the cancel index.
            Result = cancelButton;
            // Only "success" and "warning" are recognised; any other value, null included, gets
            // the accent colour and the "i" glyph.
            iconColor = icon == "success" ? Theme.SafeColor : icon == "warning" ? Theme.CarefulColor : Theme.Accent2;
            glyph = icon == "success" ? "✓" : icon == "warning" ? "!" : "i";

            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = owner == null;
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", D(13), GraphicsUnit.Pixel);

            // The column starts at D(74), clear of the icon circle OnPaint draws from D(22) to
            // D(58); y is the running top of the next piece.
            int left = D(74), width = D(440), y = D(20);
            var head = new Label { Text = heading, UseMnemonic = false, ForeColor = Theme.Text, Location = new Point(left, y),
                                   Font = new Font("Segoe UI Semibold", D(17), GraphicsUnit.Pixel) };
            // The height is that of the word-wrapped text at the column width, so a long heading
            // grows downward and pushes everything below it.
            head.Size = new Size(width, Measure(heading, head.Font, width));
            y = head.Bottom + D(8);
            var body = new Label { Text = text, UseMnemonic = false, ForeColor = Theme.Dim, Location = new Point(left, y) };
            body.Size = new Size(width, Measure(text, Font, width));
            y = body.Bottom + D(14);
            Controls.Add(head);
            Controls.Add(body);
            if (form != null)
            {
                // The caller's control keeps its own height but is forced to the column width, and
                // the buttons go below it.
                form.Location = new Point(left, y);
                form.Width = width;
                Controls.Add(form);
                y = form.Bottom + D(8);
            }

            // Laid out from the right edge, so the last button stands rightmost.
            Buttons = new GlowButton[buttons.Length];
            // Starts at the column's right edge; each button subtracts its width and then an 8px
            // gap. With D as identity and two 100px buttons, the last sits at 414 and the first at
            // 306.
            int x = left + width;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                int index = i;
                var b = new GlowButton(buttons[i], Theme.Accent1, Theme.Accent2);
                if (i != defaultButton) b.SetColors(Theme.Panel2, Theme.Select);
                x -= b.Width;
                b.Location = new Point(x, y);
                x -= D(8);
                // The copy in index gives each handler its own value; the loop variable is shared
                // across iterations and would be -1 by the time any click arrives.
                b.Click += delegate { Choose(index); };
                Buttons[i] = b;
                Controls.Add(b);
            }
            ClientSize = new Size(left + width + D(24), y + D(32) + D(20));
            ActiveControl = Buttons[defaultButton];
        }

        static int Measure(string text, Font font, int width)
        {
            return TextRenderer.MeasureText(text ?? "", font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
        }

        public static ThemedDialog Create(IWin32Window owner, string title, string heading, string text, string icon,
                                          string[] buttons, int defaultButton, int cancelButton, Control form = null)
        {
            return new ThemedDialog(owner, title, heading, text, icon, buttons, defaultButton, cancelButton, form);
        }

        /// <summary>The index of the button chosen.</summary>
        public static int Ask(IWin32Window owner, string title, string heading, string text, Control form, string icon,
                              string[] buttons, int defaultButton, int cancelButton)
        {
            using (var d = Create(owner, title, heading, text, icon, buttons, defaultButton, cancelButton, form))
            {
                d.ShowDialog(owner);
                return d.Result;
            }
        }

        public static void Info(IWin32Window owner, string title, string heading, string text, string icon)
        {
            // With one button as both default and cancel, every way of closing gives 0, and the
            // result is dropped.
            Ask(owner, title, heading, text, null, icon, new[] { "OK" }, 0, 0);
        }

        // A disabled button can't be chosen, by a click or by a key.
        void Choose(int i)
        {
            // Array.IndexOf's -1 and an index past the end are ignored too, and the dialog stays
            // open.
            if (i < 0 || i >= Buttons.Length || !Buttons[i].Enabled) return;
            // A false from Clicking keeps the dialog open and leaves Result unchanged.
            if (Clicking != null && !Clicking(i)) return;
            Result = i;
            Close();
        }

        // Enter presses the focused button, or the default one when no button has the focus;
        // Escape presses the cancel button.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape) { Choose(cancelButton); return true; }
            if (keyData == Keys.Enter)
            {
                var focused = ActiveControl as GlowButton;
                Choose(focused != null ? Array.IndexOf(Buttons, focused) : defaultButton);
                // Returning true swallows the key even when Choose ignored it, so Enter on a
                // disabled button does nothing.
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var r = new Rectangle(D(22), D(20), D(36), D(36));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(iconColor)) e.Graphics.FillEllipse(b, r);
            using (var f = new Font("Segoe UI Semibold", D(18), GraphicsUnit.Pixel))
                TextRenderer.DrawText(e.Graphics, glyph, f, r, Theme.Bg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
