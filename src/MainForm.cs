using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // The program's window: a header, the map, and the Clean up view in its place when asked.
    internal sealed class MainForm : Form
    {
        public static readonly string AppVersion = typeof(MainForm).Assembly.GetName().Version.ToString(3);

        internal readonly TreemapView Map = new TreemapView { Dock = DockStyle.Fill };
        internal readonly CleanupPanel Cleanup = new CleanupPanel { Dock = DockStyle.Fill, Visible = false };
        readonly FlowLayoutPanel header;

        static int D(int px) { return Theme.D(px); }

        public MainForm()
        {
            Text = "Disk Space Viewer";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", D(13), GraphicsUnit.Pixel);
            ClientSize = new Size(D(1100), D(720));
            StartPosition = FormStartPosition.CenterScreen;

            header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = D(52), BackColor = Theme.Panel, WrapContents = false,
                Padding = new Padding(D(12), D(10), D(12), 0),
            };
            header.Controls.Add(new Label
            {
                Text = "Disk Space Viewer", AutoSize = true, ForeColor = Theme.Text,
                Font = new Font("Segoe UI Semibold", D(18), GraphicsUnit.Pixel),
            });
            // License's own messages send users to the version label.
            var version = HeaderLink("v" + AppVersion, Theme.Dim);
            version.Click += delegate { License.ShowInfo(this); };
            if (License.TrialDaysLeft >= 0)
            {
                var trial = HeaderLink("Free trial: " + TrialRules.DaysText(License.TrialDaysLeft) + " left", Theme.CarefulColor);
                trial.Click += delegate { if (License.ShowActivate(this, false)) trial.Visible = false; };
            }

            Controls.Add(Map);
            Controls.Add(Cleanup);
            Controls.Add(header);
        }

        Label HeaderLink(string text, Color color)
        {
            var l = new Label { Text = text, AutoSize = true, ForeColor = color, Cursor = Cursors.Hand, Margin = new Padding(D(10), D(9), 0, 0) };
            header.Controls.Add(l);
            return l;
        }

        /// <summary>Runs the action on the control's UI thread; dropped once the control is gone.</summary>
        public static void PostTo(Control c, Action a)
        {
            try { if (!c.IsDisposed) c.BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }
    }
}
