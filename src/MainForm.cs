using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // The program's window: a header, the map, and the Clean up view in its place when asked.
    internal sealed class MainForm : Form
    {
        public static readonly string AppVersion = typeof(MainForm).Assembly.GetName().Version.ToString(3);
        /// <summary>How many of the biggest files a scan keeps for the Clean up view.</summary>
        const int MaxTop = 100;

        internal readonly TreemapView Map = new TreemapView { Dock = DockStyle.Fill };
        internal readonly CleanupPanel Cleanup = new CleanupPanel { Dock = DockStyle.Fill, Visible = false };
        readonly FlowLayoutPanel header;
        readonly ComboBox pathBox;
        readonly GlowButton scanBtn, upBtn, viewBtn;
        readonly Label status;
        readonly CleanupJobs jobs;
        volatile bool scanning, stop;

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

            // What to scan starts on the system drive; any path can be typed.
            pathBox = new ComboBox
            {
                Width = D(260), FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel2, ForeColor = Theme.Text,
                Margin = new Padding(D(24), D(5), 0, 0),
            };
            pathBox.Items.AddRange(OldBins.FixedRoots().ToArray());
            pathBox.Text = SystemDrive();
            header.Controls.Add(pathBox);
            scanBtn = HeaderButton("▶ Scan", Theme.Accent1, Theme.Accent2);
            scanBtn.Click += delegate { if (scanning) stop = true; else StartScan(pathBox.Text.Trim()); };
            upBtn = HeaderButton("Up", Theme.Panel2, Theme.Select);
            upBtn.Enabled = false;
            upBtn.Click += delegate { ShowFolder(Map.Folder.Parent); };   // on only while a folder with a parent is shown
            // Switches the body between the map and the Clean up view; opening the view looks
            // again, unless a look or an action is running.
            viewBtn = HeaderButton("Clean up", Theme.Accent3, Theme.Accent2);
            viewBtn.Click += delegate
            {
                Cleanup.Visible = !Cleanup.Visible;
                Map.Visible = !Cleanup.Visible;
                viewBtn.Text = Cleanup.Visible ? "Map" : "Clean up";
                jobs.LookIfOpen();
            };
            jobs = new CleanupJobs(this, Cleanup, delegate { if (!scanning) StartScan(Cleanup.Root.FullPath); });

            status = new Label
            {
                Dock = DockStyle.Bottom, Height = D(26), BackColor = Theme.Panel, ForeColor = Theme.Dim, AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(D(12), 0, D(12), 0), UseMnemonic = false,
            };

            Map.FileProvider = FileScanner.FilesIn;
            Map.FolderClicked += ShowFolder;
            Map.FileActivated += ShowInExplorer;
            // Windows' folders can't be named everywhere (not under Mono); the map then has no
            // known-folder band.
            try
            {
                var places = KnownPlaces.ForThisPC();
                Map.Known = path => KnownItems.Match(path, places);
            }
            catch (ArgumentException) { }

            Controls.Add(Map);
            Controls.Add(Cleanup);
            Controls.Add(status);
            Controls.Add(header);
        }

        Label HeaderLink(string text, Color color)
        {
            var l = new Label { Text = text, AutoSize = true, ForeColor = color, Cursor = Cursors.Hand, Margin = new Padding(D(10), D(9), 0, 0) };
            header.Controls.Add(l);
            return l;
        }

        GlowButton HeaderButton(string text, Color from, Color to)
        {
            var b = new GlowButton(text, from, to) { Margin = new Padding(D(8), D(2), 0, 0) };
            header.Controls.Add(b);
            return b;
        }

        /// <summary>Runs the action on the control's UI thread; dropped once the control is gone.</summary>
        public static void PostTo(Control c, Action a)
        {
            try { if (!c.IsDisposed) c.BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        /// <summary>The drive of the Windows folder, or the first fixed drive where there is none.</summary>
        internal static string SystemDrive()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return windows.Length > 0 ? Path.GetPathRoot(windows) : OldBins.FixedRoots().FirstOrDefault() ?? "";
        }

        /// <summary>
        /// The fast route first; when it can't be used, and wasn't stopped, the file-by-file scan.
        /// 'why' says why fast mode wasn't used, or why there is no result.
        /// </summary>
        internal static MftScanner.Result Scan(Node root, Func<bool> cancelled, MftScanner.Progress progress, out string why)
        {
            var result = MftScanner.Scan(root, MaxTop, cancelled, progress, out why);
            if (result != null || why == "cancelled") return result;
            string failed;
            result = FileScanner.Scan(root, MaxTop, cancelled, progress, out failed);
            if (result == null) why = failed;
            return result;
        }

        void StartScan(string path)
        {
            var root = new Node { Name = path, FullPath = path };
            scanning = true;
            stop = false;
            scanBtn.Text = "■ Stop";
            upBtn.Enabled = false;
            Map.SetMessage("Scanning " + path + "…");
            new Thread(() =>
            {
                string why;
                var result = Scan(root, () => stop, (files, bytes, text) => PostTo(this, () =>
                    status.Text = text + "   " + files.ToString("N0") + " files" + (bytes > 0 ? ", " + Theme.Fmt(bytes) : "")), out why);
                PostTo(this, () => ScanDone(root, result, why));
            }) { IsBackground = true }.Start();
        }

        void ScanDone(Node root, MftScanner.Result result, string why)
        {
            scanning = false;
            scanBtn.Text = "▶ Scan";
            if (result == null)
            {
                status.Text = why == "cancelled" ? "Scan stopped." : "Couldn't scan " + root.FullPath + ": " + why + ".";
                Map.SetMessage(why == "cancelled" ? "Scan stopped" : "Can't scan " + root.FullPath + ":\n" + why);
                return;
            }
            jobs.BigFiles = result.Top;
            Cleanup.Root = root;
            ShowFolder(root);
            status.Text = root.FullPath + ":  " + Theme.Fmt(root.Size) + " in " + root.FileCount.ToString("N0") + " files"
                + (result.CloudBytes > 0 ? ",  " + Theme.Fmt(result.CloudBytes) + " online-only (not on this PC)" : "")
                + (why != null ? "   ·   fast mode not used: " + why : "");
            // The look reads the last scan, so an open Clean up view looks again.
            jobs.LookIfOpen();
        }

        void ShowFolder(Node n)
        {
            Map.SetFolder(n, FileScanner.FilesIn(n));
            upBtn.Enabled = n.Parent != null;
            status.Text = n.FullPath + "   " + Theme.Fmt(n.Size);
        }

        void ShowInExplorer(MapItem file)
        {
            try { using (Process.Start("explorer.exe", "/select,\"" + file.Path + "\"")) { } }
            catch (Exception ex)
            {
                ThemedDialog.Info(this, "Show in Explorer", "Couldn't open Explorer", file.Path + "\n\n" + ex.Message, "warning");
            }
        }
    }
}
